/*
 * A Koth playable pawn kind that only chooses its Skeleton core and visual addressable assets and
 * the Skeleton climber part model; all other behaviour comes from KothPlayablePawnLogic.
 */
using LiteEntitySystem;
using Code.Shared.Climber;

namespace Code.Shared.Koth
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class SkeletonPawn : KothPlayablePawnLogic
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Skeleton_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Skeleton_Visual;
        protected override ClimberPartModel PartModel => ClimberPartModel.Skeleton;

        public SkeletonPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
