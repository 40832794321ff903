/*
 * A Koth playable pawn kind that only chooses its TestDummy core and visual addressable assets and
 * borrows the XBot climber part model; all other behaviour comes from KothPlayablePawnLogic.
 */
using LiteEntitySystem;
using Code.Shared.Climber;

namespace Code.Shared.Koth
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class TestDummyPawn : KothPlayablePawnLogic
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__TestDummy_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__TestDummy_Visual;
        protected override ClimberPartModel PartModel => ClimberPartModel.XBot;

        public TestDummyPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
