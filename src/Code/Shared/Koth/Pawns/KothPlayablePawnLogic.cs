/*
 * Base of Koth humanoid player pawns, with the Koth game type, default inventory preset, and
 * ragdoll spawning.
 */
using LiteEntitySystem;

namespace Code.Shared.Koth
{
    public abstract class KothPlayablePawnLogic : HumanoidPlayablePawnLogic, IRagdollSpawner
    {
        public override GameType GameType => GameType.Koth;
        protected override InventoryPresetType InventoryPreset => InventoryPresetType.KothPlayerDefault;

        protected KothPlayablePawnLogic(EntityParams entityParams) : base(entityParams)
        {
        }

        /// <summary>
        /// Spawning a ragdoll is handed to the humanoid base class.
        /// </summary>
        public EntitySharedReference SpawnRagdoll() => SpawnHumanoidRagdoll();
    }
}
