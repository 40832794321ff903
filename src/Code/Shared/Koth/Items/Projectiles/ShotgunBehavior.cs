/*
 * Shotgun held-item behavior: asset names, sound, recoil, two-handed use and a one-second
 * cooldown. Each shot is fired as a cone of pellets, and each pellet is spawned as an entity
 * predicted by the firing player.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Koth
{
    public class ShotgunBehavior : HeldItemBehavior
    {
        private const int PelletCount = 8;
        private const float SpreadAngleDegrees = 5f;

        public override AddressableName CoreAsset => AddressableName.Koth__Items__Shotgun_Core;
        public override AddressableName VisualAsset => AddressableName.Koth__Items__Shotgun_Visual;
        public override SoundEffect FireSound => SoundEffect.ShotgunFire;
        public override float RecoilKickDegrees => 5f;
        public override float RecoilConeDegrees => 5f;
        public override float RecoilSeconds => 0.1f;
        public override float FireCooldownSeconds => 1f;
        public override bool TwoHanded => true;

        /// <summary>
        /// Eight pellets are scattered within a 5 degree cone, and the shot's seed is handed on to
        /// the inherited spread routine.
        /// </summary>
        protected override void Fire(BasePlayablePawnLogic player, Vector3 origin, Vector3 direction, uint seed)
        {
            SpawnConeSpread(player, origin, direction, PelletCount, SpreadAngleDegrees, seed);
        }

        /// <summary>
        /// Each projectile becomes a shotgun projectile entity predicted by the firing player and
        /// set up through initParams.Init.
        /// </summary>
        protected override void SpawnProjectile(BasePlayablePawnLogic player, ProjectileInitParams initParams)
        {
            player.AddPredictedEntity<ShotgunProjectileEntity>(initParams.Init);
        }
    }
}
