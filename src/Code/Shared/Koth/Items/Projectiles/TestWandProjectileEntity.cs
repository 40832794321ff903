/*
 * The Koth test wand's projectile, which loads the test spell asset, flies straight, and plays
 * TestWandHit on both surface and hurtbox hits.
 */
using LiteEntitySystem;

namespace Code.Shared.Koth
{
    public class TestWandProjectileEntity : BaseProjectileEntity
    {
        public override GameType Game => GameType.Koth;
        protected override AddressableName AssetName => AddressableName.Koth__Projectiles__TestSpell;
        /// <summary>
        /// Turning gravity off keeps the projectile on a straight line.
        /// </summary>
        protected override bool IsGravityAffected => false;
        protected override SoundEffect OnImpactSoundEffect => SoundEffect.TestWandHit;
        protected override SoundEffect OnHurtboxSoundEffect => SoundEffect.TestWandHit;
        protected override SurfaceMark ImpactMark => SurfaceMark.Scorch;

        public TestWandProjectileEntity(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
