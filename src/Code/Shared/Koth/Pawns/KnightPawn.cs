/*
 * The Koth knight pawn: knight core and visual assets with the Knight climber part model.
 */
using LiteEntitySystem;
using Code.Shared.Climber;

namespace Code.Shared.Koth
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class KnightPawn : KothPlayablePawnLogic
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Knight_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Knight_Visual;
        /// <summary>
        /// The ClimberPartModel value selects the knight's climber parts.
        /// </summary>
        protected override ClimberPartModel PartModel => ClimberPartModel.Knight;

        public KnightPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
