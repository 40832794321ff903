/*
 * The Halls game's player pawn, a humanoid that reuses the Koth player's default inventory preset
 * and the knight's core and visual assets.
 */
using LiteEntitySystem;

namespace Code.Shared.Halls
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class HallsPlayerPawn : HumanoidPlayablePawnLogic, IRagdollSpawner
    {
        public override GameType GameType => GameType.Halls;
        protected override InventoryPresetType InventoryPreset => InventoryPresetType.KothPlayerDefault;
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Knight_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Knight_Visual;

        public HallsPlayerPawn(EntityParams entityParams) : base(entityParams)
        {
        }

        /// <summary>
        /// Spawning a ragdoll is handed to the humanoid base class.
        /// </summary>
        public EntitySharedReference SpawnRagdoll() => SpawnHumanoidRagdoll();
    }
}
