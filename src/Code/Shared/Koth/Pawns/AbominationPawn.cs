/*
 * Playable Koth pawn that differs from its base only in its core and visual assets and its climber
 * part model.
 */
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using Code.Shared.Climber;

namespace Code.Shared.Koth
{
    /// <summary>
    /// Marks the entity to run its update on clients as well.
    /// </summary>
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class AbominationPawn : KothPlayablePawnLogic
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Abomination_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Abomination_Visual;
        protected override ClimberPartModel PartModel => ClimberPartModel.Abomination;

        public AbominationPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
