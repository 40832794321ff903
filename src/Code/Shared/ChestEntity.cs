/*
 * A treasure chest prop that opens its own inventory for the player who interacts with it. When
 * the server constructs it, it creates a child inventory entity from the chest preset and stores a
 * shared reference to it in a synced variable, so clients reach the same inventory the server
 * made.
 */
using LiteEntitySystem.Internal;
using UnityEngine;

namespace Code.Shared
{
    public class ChestEntity : BaseStaticPropEntity, IInteractable, IExternalInventoryProvider
    {
        private LiteEntitySystem.SyncVar<LiteEntitySystem.EntitySharedReference> _inventoryRef;

        public LiteEntitySystem.EntitySharedReference InventoryRef => _inventoryRef.Value;

        public ChestEntity(LiteEntitySystem.EntityParams entityParams) : base(entityParams)
        {
        }

        protected override AddressableName CoreAsset => AddressableName.Koth__Items__TreasureChest_Core;
        protected override AddressableName VisualAsset => AddressableName.Koth__Items__TreasureChest_Visual;
        public override GameType Game => GameType.Koth;

        protected override void ConfigureRoot(GameObject root)
        {
            // The root goes on the Interactable layer and links back to this entity, so
            // interaction lookups that start from the GameObject can reach Interact.
            root.layer = LayerMask.NameToLayer(GameObjectLayers.Interactable);
            root.AddComponent<InteractableLink>().Interactable = this;
        }

        protected override void OnServerConstructed()
        {
            InventoryEntity inventory = ServerManager.AddEntity<InventoryEntity>(this,
                e => e.Initialize(InventoryPresetType.KothChest));

            _inventoryRef.Value = inventory;
            
            // Keep the chest's inventory private when an access manager exists.
            if (EntityManager.TryGetSingleton<InventoryAccessManager>(out InventoryAccessManager manager)) manager.MakePrivate(inventory);
        }

        public void Interact(BasePlayablePawnLogic interactor)
        {
            interactor.OpenExternalInventory(_inventoryRef.Value, InventoryAccess.ReadWrite);
        }
    }
}
