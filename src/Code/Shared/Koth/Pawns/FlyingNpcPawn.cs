/*
 * Base of flying Koth NPCs. MovementUpdate runs only on the server or the controlling client: it
 * accelerates toward a wish direction built from input and look, moves the character controller,
 * reads the position back, and plays ambient and collision sounds on the server. Subclasses supply
 * the sound effects; dying plays the death sound before the base Die.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Koth
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public abstract class FlyingNpcPawn : BasePlayablePawnLogic
    {
        private const float FlySpeed = 4f;
        private const float FlyAccelerationPerSecond = 12f;
        private const float CollideMinSpeed = 2f;
        private const float AmbientChancePerTick = 0.005f;

        public override GameType GameType => GameType.Koth;
        protected override InventoryPresetType InventoryPreset => InventoryPresetType.KothPlayerDefault;

        protected abstract SoundEffect GetAmbientSoundEffect();
        protected abstract SoundEffect GetDeathSoundEffect();
        protected virtual SoundEffect GetCollideSoundEffect() => SoundEffect.None;

        protected FlyingNpcPawn(EntityParams entityParams) : base(entityParams)
        {
        }

        protected override void MovementUpdate()
        {
            // Other clients skip this and only show the synced values.
            if (!EntityManager.IsServer && !IsLocalControlled)
                return;

            var dt = EntityManager.DeltaTimeF;
            var move = _currentInput.GetMovementVector();
            var look = _look.Value;
            // Forward input follows the look pitch, so looking up climbs; strafing uses yaw only
            // and stays level.
            var wish = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward * move.y +
                       Quaternion.Euler(0f, look.x, 0f) * Vector3.right * move.x;
            // Jump and Crouch add straight up and down; ClampMagnitude caps combined input at 1,
            // so diagonals are not faster.
            if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Jump)) wish += Vector3.up;
            if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Crouch)) wish += Vector3.down;
            // With a 1/60 s tick, speed changes by at most 0.2 per tick, so reaching 4 from rest
            // takes 20 ticks.
            _velocity.Value = Vector3.MoveTowards(_velocity.Value, Vector3.ClampMagnitude(wish, 1f) * FlySpeed,
                FlyAccelerationPerSecond * dt);

            var intended = _velocity.Value * dt;
            var before = _position.Value;
            _cc.Move(intended);
            // The position is read back from the moved Unity transform, so it reflects what the
            // controller actually allowed.
            _position.Value = _unityPhys.ToLocal(UnityObject.transform.position);
            var moved = _position.Value - before;
            // A shortfall of more than 0.01 units (squared 0.0001) counts as a collision.
            if ((intended - moved).sqrMagnitude > 0.0001f)
            {
                if (EntityManager.IsServer && _velocity.Value.magnitude > CollideMinSpeed)
                    PlayServerSound(GetCollideSoundEffect(), _position.Value);
                // Velocity becomes the actual movement, so the NPC stops pushing into the
                // obstacle.
                _velocity.Value = moved / dt;
            }

            // Fliers are never grounded.
            _isGrounded.Value = false;
            // With 0.005 per tick, an ambient sound plays about once every 200 ticks on average.
            if (EntityManager.IsServer && Random.value < AmbientChancePerTick)
                PlayServerSound(GetAmbientSoundEffect(), _position.Value);
        }

        // Motion drives the NPC's own animator (BeholderAnimator flaps faster when it flies fast).
        protected override void SetAnimation()
        {
            NpcAnimator animator = CoreAddressable.GameObject.GetComponentInChildren<NpcAnimator>();
            if (animator != null)
                animator.Drive(_velocity.InterpolatedValue, _look.InterpolatedValue, Time.deltaTime);
        }

        protected override void Die()
        {
            // The death sound is sent before the base Die runs.
            PlayNetworkedSound(GetDeathSoundEffect(), _position.Value);
            base.Die();
        }
    }
}
