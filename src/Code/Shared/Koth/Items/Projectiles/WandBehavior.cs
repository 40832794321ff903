/*
 * Test wand held-item behavior that keeps the inherited firing and sets only its assets, sound,
 * half-second cooldown and projectile type.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Koth
{
    public class WandBehavior : HeldItemBehavior
    {
        public override AddressableName CoreAsset => AddressableName.Koth__Items__TestWand_Core;
        public override AddressableName VisualAsset => AddressableName.Koth__Items__TestWand_Visual;
        public override SoundEffect FireSound => SoundEffect.TestWandFire;
        public override float FireCooldownSeconds => 0.5f;

        /// <summary>
        /// Spawns a wand projectile as a player-predicted entity.
        /// </summary>
        protected override void SpawnProjectile(BasePlayablePawnLogic player, ProjectileInitParams initParams)
        {
            player.AddPredictedEntity<TestWandProjectileEntity>(initParams.Init);
        }
    }
}
