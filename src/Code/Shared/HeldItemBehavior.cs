using System;
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    // Per-item fire/recoil behavior, one instance per item type. Holds no per-item state.
    public abstract class HeldItemBehavior
    {
        public abstract AddressableName CoreAsset { get; }
        public abstract AddressableName VisualAsset { get; }
        public abstract SoundEffect FireSound { get; }

        protected abstract void SpawnProjectile(BasePlayablePawnLogic player, ProjectileInitParams initParams);

        // Muzzle placement: side/up/forward offset. Default = pistol-in-hand hip.
        public virtual Vector3 MuzzleOffset => new Vector3(0.25f, -0.1f, 0.5f);


        // Per-kind data, not a serialized entity field; zero kick = no recoil.
        public virtual float RecoilKickDegrees => 0f;
        public virtual float RecoilConeDegrees => 0f;
        public virtual float RecoilSeconds => 0f;
        public virtual float FireCooldownSeconds => 0f;
        public virtual bool TwoHanded => false;

        // Muzzle-to-crosshair ray: the projectile travels from the barrel straight at where the
        // camera ray hit, so it always connects with whatever the player aimed at.
        public void OnFire(BasePlayablePawnLogic player, HeldItemEntity item, FireAction fireAction)
        {
            var origin = player.GetFireOrigin(fireAction.look, MuzzleOffset);
            // Pitch is negated because a positive X rotation tilts Unity's forward downward.
            var cameraForward = Quaternion.Euler(-fireAction.look.y, fireAction.look.x, 0f) * Vector3.forward;
            var toAim = player.ResolveAimPoint(fireAction.look, fireAction.aimDistance) - origin;
            // If the aim point is behind or level with the muzzle, such as a wall hit closer than
            // the barrel offset, toAim would point backward or be near zero, so the camera
            // direction is used instead.
            var direction = Vector3.Dot(toAim, cameraForward) > 0.001f ? toAim.normalized : cameraForward;
            item.PlayNetworkedSound(FireSound, origin);
            Fire(player, origin, direction, player.FireSeed);
            // Recoil shake only on the client that controls the player, outside rollback.
            if (RecoilKickDegrees != 0f && player.EntityManager.IsClient && player.IsLocalControlled && !player.EntityManager.InRollBackState)
            {
                // Unseeded randomness is acceptable because recoil is local and visual only. An
                // angle of 0 kicks straight up, and a wider cone adds sideways drift.
                var angle = UnityEngine.Random.Range(-RecoilConeDegrees, RecoilConeDegrees) * Mathf.Deg2Rad;
                player.View.AddRecoil(RecoilKickDegrees * new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)), RecoilSeconds);
            }
        }

        // Override to fire more than one projectile per shot.
        protected virtual void Fire(BasePlayablePawnLogic player, Vector3 origin, Vector3 direction, uint seed)
            => SpawnProjectile(player, new ProjectileInitParams(origin, direction, player));

        // Pattern for count > 1: Fibonacci golden-angle disc distribution, deterministic from the
        // fire seed. `direction` should be the unspread aim center.
        protected void SpawnConeSpread(BasePlayablePawnLogic player, Vector3 origin,
            Vector3 direction, int count, float spreadAngleDegrees, uint seed)
        {
            // Arbitrary axis perpendicular to the aim direction to rotate sample points around.
            var sideAxis = Vector3.Cross(Vector3.up, direction);
            // Aiming straight up or down makes the first cross product near zero, so forward is
            // used instead.
            if (sideAxis.sqrMagnitude < 0.0001f) sideAxis = Vector3.Cross(Vector3.forward, direction);
            sideAxis.Normalize();
            // The low 10 bits of the seed set the roll, so seed 512 gives 180 degrees and equal
            // seeds give equal patterns.
            var roll = (seed & 1023u) / 1024f * 360f;
            for (var i = 0; i < count; i++)
            {
                // The square root spreads samples evenly by area. With count 4 and 10 degrees, the
                // rings are about 3.5, 6.1, 7.9 and 9.4 degrees. A count of 0 spawns nothing.
                var ringAngle = Mathf.Sqrt((i + 0.5f) / count) * spreadAngleDegrees;
                var rollDegrees = i * 137.50776f + roll;   // golden angle
                var toSamplePoint = Quaternion.AngleAxis(ringAngle, sideAxis) * direction;
                var shotDirection = Quaternion.AngleAxis(rollDegrees, direction) * toSamplePoint;
                SpawnProjectile(player, new ProjectileInitParams(origin, shotDirection, player));
            }
        }
    }

    // One shared behavior instance per item type.
    public static class HeldItemBehaviorRegistry
    {
        static readonly Dictionary<HeldItemType, HeldItemBehavior> _behaviors = new();

        /// <summary>
        /// Registering a type again replaces its earlier behavior.
        /// </summary>
        public static void Register(HeldItemType itemType, HeldItemBehavior behavior)
            => _behaviors[itemType] = behavior;

        // A missing entry is a content bug: every spawnable item type must be registered at startup.
        public static HeldItemBehavior Get(HeldItemType itemType)
        {
            if (!_behaviors.TryGetValue(itemType, out var behavior))
                throw new Exception($"No HeldItemBehavior registered for item type {itemType}");
            return behavior;
        }
    }
}
