/*
 * The Koth shotgun's projectile, which leaves bullet-hole surface marks.
 */
using LiteEntitySystem;

namespace Code.Shared.Koth
{
    public class ShotgunProjectileEntity : BaseProjectileEntity
    {
        public override GameType Game => GameType.Koth;
        protected override SurfaceMark ImpactMark => SurfaceMark.BulletHole;

        public ShotgunProjectileEntity(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
