/*
 * A physics-driven world item that carries one item stack (type, count, durability) as synced
 * values. The server counts its lifetime down each tick and destroys it at zero, while clients
 * show a despawn flash from the interpolated countdown. Its look is loaded from the item's
 * definition into a CoreVisual under the Unity object. Interact moves what fits into the player's
 * inventory and shrinks or removes the rest. After each server physics step it checks for a portal
 * crossing and raises ServerCrossed. Initialize must set the synced values first: with lifetime
 * still 0, the first server Update destroys the item.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public class DroppedItemEntity : BaseSyncedRigidbodyEntity, IInteractable, IHasGameType
    {
        /// <summary>
        /// Seconds before despawn. Update subtracts one tick's length per server tick, and
        /// Initialize resets the countdown to this value.
        /// </summary>
        public const float LifetimeSeconds = 120f;

        private readonly CoreVisual _representation = new();

        private SyncVar<ItemType> _itemType;
        private SyncVar<ushort> _stackSize;
        private SyncVar<ushort> _durability;

        /// <summary>
        /// Interpolated so clients see a smooth countdown in VisualUpdate rather than per-tick
        /// steps.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<float> _remainingLifetime;

        /// <summary>
        /// Static, so one subscriber list serves every dropped item. It is raised only from the
        /// server's post-simulation step.
        /// </summary>
        public static System.Action<DroppedItemEntity, PortalEntity> ServerCrossed;

        public DroppedItemEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        public ItemType ItemType => _itemType.Value;
        public ushort StackSize => _stackSize.Value;
        public ushort Durability => _durability.Value;
        public ItemStack Stack => new(_itemType.Value, _stackSize.Value, _durability.Value);

        /// <summary>
        /// Falls back to Koth when the item type is not in the registry.
        /// </summary>
        public GameType Game =>
            ItemRegistry.Items.TryGetValue(_itemType.Value, out var def) ? def.Game : GameType.Koth;

        public Vector3 WorldPosition => _position.Value;
        /// <summary>
        /// Unregistered item types fall back to the Generic material.
        /// </summary>
        public override PhysicsMaterial PhysicsMaterial =>
            ItemRegistry.Items.TryGetValue(_itemType.Value, out var def) ? def.PhysicsMaterial : PhysicsMaterial.Generic;

        public void Initialize(Vector3 position, ItemStack stack, Vector3 velocity = default)
        {
            _position.Value = position;
            _rotation.Value = Quaternion.identity;
            // Lets a thrown or spilled item start moving at once. The default leaves it at rest.
            _velocity.Value = velocity;
            _itemType.Value = stack.itemType;
            _stackSize.Value = stack.stackSize;
            _durability.Value = stack.durability;
            _remainingLifetime.Value = LifetimeSeconds;
        }

        protected override void Update()
        {
            if (!EntityManager.IsServer)
                return;
            // Only the server counts down; clients just receive the synced value.
            _remainingLifetime.Value -= NetworkGeneral.SecondsPerTick;
            // Once the sum of ticks reaches the lifetime, for example 120 seconds' worth, the
            // value hits zero or below and the entity removes itself.
            if (_remainingLifetime.Value <= 0)
                Destroy();
        }

        protected override void VisualUpdate()
        {
            base.VisualUpdate();
            // Uses the interpolated value so the flash timing matches the smoothed countdown.
            DespawnFlash.Track(_unityObject, _remainingLifetime.InterpolatedValue);
        }

        protected override GameObject BuildUnityObject()
        {
            var go = new GameObject($"DroppedItem_{Id}") { layer = LayerMask.NameToLayer("Interactable") };
            go.AddComponent<InteractableLink>().Interactable = this;
            return go;
        }

        protected override void ConfigureRigidbody(Rigidbody rb)
        {
            // Continuous dynamic detection keeps a fast-moving item from passing through thin
            // colliders between physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        protected override void LoadRepresentation()
        {
            // Indexes the registry directly, with no fallback, unlike Game and PhysicsMaterial.
            var def = ItemRegistry.Items[_itemType.Value];
            AddressableName core;
            AddressableName visual;
            // Assets are picked in order: the definition's own dropped core, then the assets of
            // its held-item behaviour, then the generic bag.
            if (def.DroppedCore.HasValue)
            {
                core = def.DroppedCore.Value;
                // Without a dropped visual, the default AddressableName is passed.
                visual = def.DroppedVisual ?? default;
            }
            else if (def.HeldItemType.HasValue)
            {
                var behavior = HeldItemBehaviorRegistry.Get(def.HeldItemType.Value);
                core = behavior.CoreAsset;
                visual = behavior.VisualAsset;
            }
            else
            {
                core = AddressableName.Koth__Items__Bag_Core;
                visual = AddressableName.Koth__Items__Bag_Visual;
            }

            _representation.Load(EntityManager, core, visual, _unityObject.transform, Game);
        }

        protected override void OnServerPostSimulate(Vector3 previousPosition)
        {
            // Tests the segment moved during this step, from the previous to the current position,
            // so a fast item cannot skip over a portal.
            if (PortalEntity.TryFindCrossing(EntityManager, previousPosition, _position.Value,
                    out var portal, out _))
            {
                ServerCrossed?.Invoke(this, portal);
            }
        }

        protected override void OnDestroyExtra()
        {
            _representation.Destroy();
        }

        public void Interact(BasePlayablePawnLogic interactor)
        {
            var inventory = interactor.OwnInventory;
            if (inventory == null) return;
            // The return value is subtracted from the ground stack to get the amount taken, so it
            // is treated as what did not fit. With 10 on the ground and a return of 3, 7 is taken
            // and 3 stay.
            var added = inventory.TryAddItem(Stack);
            var taken = (ushort)(_stackSize.Value - added);
            if (taken > 0) ReduceStack(taken);
        }

        public void ReduceStack(ushort taken)
        {
            // Taking the whole stack, or more, zeroes the count and destroys the entity instead of
            // subtracting.
            if (taken >= _stackSize.Value)
            {
                _stackSize.Value = 0;
                Destroy();
            }
            else
            {
                _stackSize.Value -= taken;
            }
        }
    }
}
