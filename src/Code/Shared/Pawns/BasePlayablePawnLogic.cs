using System;
using System.Collections.Generic;
using LiteEntitySystem;
using LiteEntitySystem.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Code.Shared
{
    /// <summary>
    /// Base playable pawn — a networked character with transform, movement, and animation.
    /// Contains all shared pawn logic. Server authoritative, client predicts.
    /// </summary>
    public abstract class BasePlayablePawnLogic : PawnLogic, IHurtboxParent, IHasGameType
    {
        /// <summary>Server-side hook raised when a pawn's movement this tick passes through a portal.</summary>
        public static Action<BasePlayablePawnLogic, PortalEntity, Vector3> ServerPortalCrossed;

        // Game Definitions
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<EntitySharedReference> _heldItem;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<HeldItemType> _heldItemType;
        /// <summary>
        /// The inventory slot the item in hand comes from, or -1 when empty-handed.
        /// </summary>
        [SyncVarFlags(SyncFlags.OnlyForOtherPlayers | SyncFlags.LagCompensated)] protected SyncVar<int> _heldSlot;
        public Faction Faction;

        /// <summary> The pawn's own grid. </summary>
        protected SyncVar<EntitySharedReference> _inventoryRef;
        private readonly PawnInventoryAccess _inventories;

        // Core Properties
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated | SyncFlags.Interpolated)] protected SyncVar<Vector3> _position;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated | SyncFlags.Interpolated)] protected SyncVar<Vector2> _look;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated | SyncFlags.Interpolated)] protected SyncVar<Vector2> _headLookOffset;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated | SyncFlags.Interpolated)] protected SyncVar<Vector3> _velocity;

        // Movement State
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<bool> _isGrounded;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<bool> _isJumping;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<int> _ticksSinceGrounded;
        
        [SyncVarFlags(SyncFlags.SyncGroup1)] private readonly Health _health = new();
        /// <summary>
        /// Server-side knockback waits here until the next Update adds it to velocity. A lethal hit
        /// applies it at once.
        /// </summary>
        private Vector3 _pendingKnockback;

        // World-space offset applied to the rendered body (not pawn.Position) so a step easing out never
        // feeds velocity. Decays toward zero in VisualUpdate, so it is local and self-clearing.
        private Vector3 _visualSmoothOffset;
        private const float VisualSmoothSeconds = 0.15f;

        /// <summary>
        /// Counts Update ticks. It is a float so it can be interpolated. _firedAtTick stores its
        /// value at the last shot.
        /// </summary>
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated | SyncFlags.Interpolated)] protected SyncVar<float> _tickClock;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<float> _firedAtTick;
        /// <summary>
        /// Feeds FireSeed. As a byte it wraps after 255 shots.
        /// </summary>
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<byte> _fireCount;
        [SyncVarFlags(SyncFlags.SyncGroup1 | SyncFlags.LagCompensated)] protected SyncVar<byte> _fireCooldownTicksRemaining;

        /// <summary>
        /// Synced only to the owner. The own grid is added on the server at construction.
        /// </summary>
        [SyncVarFlags(SyncFlags.OnlyForOwner)] private readonly SyncList<InventoryGrant> _accessibleInventories = new();

        // Set while the pawn is crossing a portal; the body stays hidden until it is cleared.
        private SyncVar<bool> _migrating;
        public AddressableGameObject CoreAddressable { get; private set; } = new();
        public AddressableGameObject VisualAddressable { get; private set; } = new();
        protected PlayerInputPacket _currentInput;
        protected UnityPhysicsManager _unityPhys;
        protected ProjectileLagCompensationBatcher _lagCompBatcher;
        /// <summary>
        /// Local only, not synced.
        /// </summary>
        private bool _phantomHidden;

        // Messaging
        static RemoteCall<NetworkedAudio.PlaySoundData> _playSoundRPC;
        static RemoteCall<SurfaceMarks.MarkData> _serverMarkRPC;
        static RemoteCall<NetworkedAudio.PlaySoundData> _serverSoundRPC;
        static RemoteCall<EquipSlot> _equipSlotRemoteCall;
        static RemoteCall<FireAction> _fireRemoteCall;
        private BasePawnView _view;
        protected CharacterController _cc;
        private HurtboxLink _hurtboxLink;

        /// <summary>
        /// Alt-look may pan at most 90 degrees either side of where the hold began.
        /// </summary>
        public const float AltLookYawDegrees = 90f;
        public const GameKeys MovementKeys = GameKeys.Left | GameKeys.Forward | GameKeys.Right | GameKeys.Back;

        protected abstract AddressableName CoreAssetPath { get; }
        protected abstract AddressableName VisualAssetPath { get; }
        protected abstract InventoryPresetType InventoryPreset { get; }
        public abstract GameType GameType { get; }
        protected abstract void MovementUpdate();

        /// <summary>
        /// Multiplication binds tighter than ^, so this is (count × 73856093) XOR (Id × 19349663),
        /// wrapping in uint. With a count of 1 and an Id of 0 it is 73856093.
        /// </summary>
        public uint FireSeed => _fireCount.Value * 73856093u ^ (uint)Id * 19349663u;

        /// <summary> Head position used as aim ray origin. Defaults to near the body top. </summary>
        protected virtual Vector3 AimHead =>
            _position.Value + Vector3.up * (CurrentColliderHeight - ColliderRadius);

        /// <summary>
        /// Aim-ray origin (head position + muzzle offset).
        /// </summary>
        public Vector3 GetFireOrigin(Vector2 look, Vector3 muzzleOffset) =>
            PawnAimResolver.GetFireOrigin(EntityManager, _unityPhys, AimHead, look, AdjustMuzzleOffset(muzzleOffset));

        /// <summary>
        /// Aim point along the look ray from the head, up to the claimed distance.
        /// </summary>
        public Vector3 ResolveAimPoint(Vector2 look, float claimedDistance) =>
            PawnAimResolver.ResolveAimPoint(
                EntityManager,
                _unityPhys,
                AimHead,
                look,
                claimedDistance,
                overShoulder: !FirstPerson);

        private void OnFire(FireAction action)
        {
            // A fire is ignored when the held item entity cannot be resolved.
            if (!EntityManager.TryGetEntityById(_heldItem.Value, out HeldItemEntity heldItem))
                return;

            heldItem.Use(action);
        }

        private void SetTargetReachable()
        {
            var look = _look.InterpolatedValue;
            // Empty-handed, the ray starts at the head with no muzzle offset.
            var muzzle = _heldItemType.Value != HeldItemType.None
                ? HeldItemBehaviorRegistry.Get(_heldItemType.Value).MuzzleOffset
                : Vector3.zero;
            var target = _unityPhys.ToWorld(ResolveAimPoint(look, PersistentCameraController.GetAimDistance(this)));
            var origin = _unityPhys.ToWorld(GetFireOrigin(look, muzzle));
            var delta = target - origin;
            var distance = delta.magnitude;
            // A portal along the line lets the round bend through, so the link is only broken by a wall.
            var hit = CameraUtils.PortalRaycast(origin, delta.normalized, this, distance);
            // Reachable when nothing is hit, when the ray hops through a portal, or when the hit
            // lies within 0.01 units of the target.
            LocalPawnEventDispatcher.NotifyTargetReachable(!hit.HitGeometry || hit.Hopped || distance - hit.Distance < 0.01f);
        }

        public EntitySharedReference PendingExternalInventory { get; private set; }

        /// <summary>
        /// Stored locally only; this is not a SyncVar.
        /// </summary>
        public void SetPendingExternalInventory(EntitySharedReference inventory)
        {
            PendingExternalInventory = inventory;
        }

        public void ClearPendingExternalInventory()
        {
            PendingExternalInventory = default;
        }

        /// <summary>
        /// Whether the interact key triggers a server-side interaction.
        /// </summary>
        public virtual bool InteractsByKey => true;

        /// <summary>
        /// Looks from the camera height along the given look for an interactable under the crosshair.
        /// </summary>
        protected virtual bool TryFindInteractableUnderCrosshair(
            Vector2 look,
            out IInteractable interactable,
            out GameObject root)
        {
            var cameraWorldPos = _unityPhys.ToWorld(_position.Value + Vector3.up * CameraHeight);
            return PawnInteractionResolver.TryFindUnderCrosshair(
                _unityPhys.PhysicsScene,
                cameraWorldPos,
                look,
                out interactable,
                out root);
        }

        /// <summary>
        /// Predicted: which container this pawn is currently looking into, if any.
        /// </summary>
        public bool TryGetAimedExternalInventory(out EntitySharedReference inventory)
        {
            // Uses the camera look rather than the synced look, so the result matches what the
            // player sees.
            var look = PollCurrentCameraLook();
            if (TryFindInteractableUnderCrosshair(look, out var interactable, out _) &&
                interactable is IExternalInventoryProvider provider && provider.InventoryRef.IsValid)
            {
                inventory = provider.InventoryRef;
                return true;
            }

            inventory = default;
            return false;
        }

        /// <summary>
        /// Whether the camera look currently lands on a container.
        /// </summary>
        public bool IsAimingAtExternalInventory() => TryGetAimedExternalInventory(out _);

        private void TryServerInteract()
        {
            // The server only has the look carried in the input packet, so it uses that.
            if (TryFindInteractableUnderCrosshair(_currentInput.GetSafeLook(), out var interactable, out _))
                interactable.Interact(this);
        }

        private void DetectInteractTarget()
        {
            GameObject root = null;
            if (TryFindInteractableUnderCrosshair(PollCurrentCameraLook(), out _, out var hit))
                root = hit;

            InteractableHighlighter.SetTarget(root);
        }

        /// <summary>The pawn's own grid.</summary>
        public InventoryEntity OwnInventory =>
            EntityManager.TryGetEntityById(_inventoryRef.Value, out InventoryEntity inventory) ? inventory : null;

        public IReadOnlyList<InventoryGrant> AccessibleInventories => _accessibleInventories;

        public event Action OnAccessibleInventoriesChanged
        {
            add => _accessibleInventories.OnChanged += value;
            remove => _accessibleInventories.OnChanged -= value;
        }

        public void OpenExternalInventory(EntitySharedReference inventory, InventoryAccess level)
        {
            _inventories.OpenExternalInventory(inventory, level);
        }
        
        /// <summary>
        /// Server-only. Explicit item move, validated here: both grants and both inventories must still
        /// exist before the stacks are transferred.
        /// </summary>
        public void ServerApplyTransfer(TransferRequest request)
        {
            // Access is checked on both inventories before either is resolved. A missing grant or
            // a missing entity drops the request silently.
            if (!_inventories.HasAccess(request.srcInventory, InventoryAccess.ReadWrite))
                return;
            if (!_inventories.HasAccess(request.dstInventory, InventoryAccess.ReadWrite))
                return;
            if (!EntityManager.TryGetEntityById(request.srcInventory, out InventoryEntity source))
                return;
            if (!EntityManager.TryGetEntityById(request.dstInventory, out InventoryEntity destination))
                return;
            
            InventoryEntity.Transfer(
                source,
                request.srcSlot,
                destination,
                request.dstSlot,
                request.count);

            // The transfer may have moved or emptied the slot the hand draws from.
            RefreshHeldItem();
        }

        /// <summary>
        /// Sends the request through the pawn's controller, if it has one.
        /// </summary>
        public void RequestTransfer(TransferRequest request)
        {
            if (Controller is BasePawnController pc)
                pc.RequestTransfer(request);
        }

        public void RequestDrop(DropItemRequest request)
        {
            if (Controller is BasePawnController pc)
                pc.RequestDrop(request);
        }

        /// <summary>
        /// Server-only: detaches the stack from the source slot and hands it to a dropped-item
        /// entity at the position the shooter is aiming at.
        /// </summary>
        public void ServerApplyDrop(DropItemRequest request)
        {
            if (!_inventories.HasAccess(request.srcInventory, InventoryAccess.ReadWrite))
                return;
            if (!EntityManager.TryGetEntityById(request.srcInventory, out InventoryEntity src))
                return;
            if (request.srcSlot >= src.SlotCount)
                return;
            // Slots the preset keeps filled cannot be dropped.
            if (InventoryPresetRegistry.KeepsFilledAt(src.Preset, request.srcSlot))
                return;

            ItemStack stack = src.GetSlot(request.srcSlot);
            if (stack.IsEmpty)
                return;
            // ItemStack is a struct, so the local copy keeps its contents after the slot is
            // cleared.
            src.SetSlot(request.srcSlot, default);
            RefreshHeldItem();

            Vector3 spawn = GetAimedDropPoint();
            ServerManager.AddEntity<DroppedItemEntity>(e => e.Initialize(spawn, stack, default));
        }
        
        private void WearHeldItem(ushort wear)
        {
            // Wear needs a resolvable held slot in the own inventory. Items whose max durability
            // is 0 never wear.
            InventoryEntity inv = OwnInventory;
            if (inv == null || _heldSlot.Value < 0 || _heldSlot.Value >= inv.SlotCount)
                return;

            ItemStack stack = inv.GetSlot(_heldSlot.Value);
            if (stack.IsEmpty || ItemDurability.Max(in stack) == 0)
                return;

            inv.SetSlot(_heldSlot.Value, ItemDurability.Wear(in stack, wear));
        }

        /// <summary> Whether the equipped stack still works. </summary>
        private bool HeldItemUsable
        {
            get
            {
                // An empty hand counts as usable, and so does a slot that cannot be resolved.
                if (_heldItemType.Value == HeldItemType.None) return true;
                
                InventoryEntity inv = OwnInventory;
                if (inv == null || _heldSlot.Value < 0 || _heldSlot.Value >= inv.SlotCount)
                    return true;

                ItemStack stack = inv.GetSlot(_heldSlot.Value);
                return ItemDurability.Usable(in stack);
            }
        }

        /// <summary>
        /// How far ahead of the head a dropped stack lands when no surface is closer.
        /// </summary>
        private const float DropRange = 1.5f;

        /// <summary>
        /// Where a thrown stack lands, in the pawn's local frame: the point the shooter's aim ray meets
        /// <see cref="DropRange"/> ahead — or the nearest surface, when a wall is closer. The world point
        /// is mapped back to the local frame.
        /// </summary>
        private Vector3 GetAimedDropPoint()
        {
            Vector3 originLocal = _position.Value + Vector3.up * CameraHeight;
            Vector3 originWorld = _unityPhys.ToWorld(originLocal);

            Quaternion rot = Quaternion.Euler(-_look.Value.y, _look.Value.x, 0);
            Vector3 dir = rot * Vector3.forward;
            Vector3 camOrigin = CameraUtils.GetCameraPositionFromHead(originWorld, rot, CameraUtils.CameraCollisionLayers);

            Vector3 dropPoint = originWorld + dir * DropRange;
            // The ray starts at the camera position, so ShoulderOffsetMagnitude is added to its
            // length. A hit is used only if it lies within DropRange of the head.
            if (_unityPhys.PhysicsScene.Raycast(
                    camOrigin,
                    dir,
                    out RaycastHit hit,
                    CameraUtils.ShoulderOffsetMagnitude + DropRange,
                    CameraUtils.FireGeometryLayers) &&
                Vector3.Distance(originWorld, hit.point) <= DropRange)
            {
                dropPoint = hit.point;
            }

            // Subtracting the head's world-minus-local offset maps the point back to the local
            // frame. That only holds while ToWorld is a pure translation.
            return dropPoint - (originWorld - originLocal);
        }

        protected void OnEquipSlot(EquipSlot equipSlot)
        {
            InventoryEntity inv = OwnInventory;
            if (inv == null) return;
            
            // slotIndex is 1-based. ProcessInput only sends values above 0, and 0 means no equip.
            int localSlot = InventoryPresetRegistry.HotbarSlot(inv.Preset, equipSlot.slotIndex - 1);
            // The uint cast rejects negative slots in the same compare.
            if ((uint) localSlot >= (uint) inv.SlotCount) return;
            
            ItemStack selected = inv.GetSlot(localSlot);
            if (selected.IsEmpty) return;
            if (!ItemRegistry.Items.TryGetValue(selected.itemType, out ItemDefinition definition)) return;
            if (definition.HeldItemType == null) return;

            // Pressing the slot already in hand unequips it. Unequipping skips the CanHold check.
            bool unequip =
                _heldItemType.Value != HeldItemType.None &&
                _heldSlot.Value == localSlot;
            if (!unequip && !CanHold(definition.HeldItemType.Value)) return;

            PlayNetworkedSound(SoundEffect.UiSelect, UnityObject.transform);

            if (unequip)
            {
                _heldItemType.Value = HeldItemType.None;
                _heldSlot.Value = -1;
            }
            else
            {
                _heldItemType.Value = definition.HeldItemType.Value;
                _heldSlot.Value = localSlot;
            }
            ApplyHeldItemVisual();
        }

        /// <summary>
        /// Re-derives the displayed weapon from its source slot without a click — for changes that arrive
        /// out of band, such as a craft rewriting the stack in that very slot.
        /// </summary>
        public void RefreshHeldItem()
        {
            InventoryEntity inv = OwnInventory;
            HeldItemType desired = HeldItemType.None;
            // The uint cast turns -1 into a huge value, so an empty hand skips the slot lookup.
            if (inv != null && (uint)_heldSlot.Value < (uint)inv.SlotCount)
            {
                ItemStack stack = inv.GetSlot(_heldSlot.Value);
                if (!stack.IsEmpty &&
                    ItemRegistry.Items.TryGetValue(stack.itemType, out ItemDefinition definition) &&
                    definition.HeldItemType != null)
                    desired = definition.HeldItemType.Value;
            }

            // No holdable stack left, or one this pawn type may not hold, leaves the hand empty.
            if (desired == HeldItemType.None || !CanHold(desired))
            {
                desired = HeldItemType.None;
                _heldSlot.Value = -1;
            }

            // No sound and no visual change when the type is unchanged. _heldSlot may still have
            // been cleared above.
            if (desired == _heldItemType.Value)
                return;

            PlayServerSound(SoundEffect.ItemSwitch, _position.Value);
            _heldItemType.Value = desired;
            ApplyHeldItemVisual();
        }

        /// <summary>
        /// Re-applies the held item visual, if an item is equipped.
        /// </summary>
        public void RecreateHeldItem()
        {
            if (_heldItemType.Value != HeldItemType.None)
                ApplyHeldItemVisual();
        }

        protected void UnequipHeldItem()
        {
            if (_heldItemType.Value == HeldItemType.None) return;

            _heldItemType.Value = HeldItemType.None;
            _heldSlot.Value = -1;
            ApplyHeldItemVisual();
        }

        private void ApplyHeldItemVisual()
        {
            // Only the server and the owning client create or update the predicted held-item
            // entity.
            if (!EntityManager.IsServer && !IsLocalControlled)
                return;
            
            if (!EntityManager.TryGetEntityById(_heldItem.Value, out HeldItemEntity heldItemEntity))
            {
                HeldItemType heldItemType = _heldItemType.Value;
                // The type is copied into a local first, so the initializer uses the value from
                // this call.
                AddPredictedEntity<HeldItemEntity>(ref _heldItem, item => item.SetInitialHeldItemType(heldItemType));
            }
            else heldItemEntity.SetHeldItemType(_heldItemType.Value);
        }

        /// <summary>
        /// Whether this pawn type supports the alternate (peek) look.
        /// </summary>
        public virtual bool SupportsAltLook => false;

        /// <summary>
        /// The extra "peek" look overlaid on the head (the body and hips keep <see cref="_look"/>).
        /// Zero whenever not peeking.
        /// </summary>
        public Vector2 HeadLookOffset => _headLookOffset.Value;

        /// <summary>
        /// Head pivot position, the origin of the aim ray.
        /// </summary>
        public Vector3 HeadPosition => AimHead;

        /// <summary>
        /// World-space direction the head is facing: <see cref="Rotation"/> plus <see cref="HeadLookOffset"/>.
        /// </summary>
        public Vector3 HeadLookDirection
        {
            get
            {
                // Body look plus peek offset, so this points where the head looks during alt-look.
                var look = _look.Value + _headLookOffset.Value;
                return Quaternion.Euler(-look.y, look.x, 0) * Vector3.forward;
            }
        }

        public virtual GameKeys RebindableKeys => GameKeys.None;

        /// <summary> Whether this entity is rendered through a first-person camera view. </summary>
        public virtual bool FirstPerson => false;

        /// <summary>
        /// Rig the held item attaches to; null when this pawn provides none.
        /// </summary>
        public virtual IHeldItemRig HeldItemRig => null;

        /// <summary> Whether this pawn type may use a given held-item behavior. </summary>
        protected virtual bool CanHold(HeldItemType type) => true;
        protected virtual Vector3 AdjustMuzzleOffset(Vector3 muzzleOffset) => muzzleOffset;

        /// <summary>Unsmoothed shared position — the collision truth the visual smoothing never feeds back into.</summary>
        public Vector3 RawPosition => _position.Value;
        public Vector3 RawVelocity => _velocity.Value;
        public Vector2 RawLook => _look.Value;
        public BasePawnView View => _view;

        protected virtual void SetAnimation() { }

        #region Public API

        /// <summary> Full hit points. </summary>
        public ushort MaxHealth => _health.MaxHealth;

        public bool IsDead => _health.IsDead;
        public bool IsMigrating => _migrating.Value;

        public ushort NormalInjury => _health.NormalInjury;
        public ushort BurnInjury => _health.BurnInjury;
        public ushort FreezeInjury => _health.FreezeInjury;
        public ushort TotalInjury => _health.TotalInjury;
        public ushort RemainingHealth => _health.RemainingHealth;

        public HeldItemType HeldItemType => _heldItemType.Value;

        /// <summary>
        /// Slot of the inventory the equipped item came from, or -1.
        /// </summary>
        public int HeldSlot => _heldSlot.Value;

        public EntitySharedReference InventoryRef => _inventoryRef.Value;

        protected bool InventoryOpen => _currentInput.stickyHeldKeys.HasFlag(GameKeys.InventoryOpen);

        #endregion

        #region Cached Properties

        public Vector3 Position => _position.InterpolatedValue;
        public Vector3 Rotation => _look.InterpolatedValue;

        public GameObject UnityObject { get; private set; }
        protected Vector3 PlayerBaseOffset => Vector3.up * (ColliderHeight / 2f);

        protected Vector3 ColliderDimensions => new(ColliderRadius, ColliderHeight, ColliderRadius);
        protected virtual float ColliderRadius => 0.5f;
        protected virtual float ColliderHeight => 2f;
        protected virtual float HeightScale => 1f;
        protected float CurrentColliderHeight => ColliderHeight * HeightScale;
        /// <summary>
        /// With the defaults this is 2 × 0.75 = 1.5 above the pawn position.
        /// </summary>
        protected virtual float CameraHeight => CurrentColliderHeight * 0.75f;
        protected Vector3 CameraOffset => Vector3.up * CameraHeight;
        protected virtual float JumpForce => 8f;
        public virtual SoundEffect GetHurtSoundEffect() => SoundEffect.ImpactFlesh;
        protected virtual ushort DefaultMaxHealth => 100;
        protected virtual float Weight => 3.25f;
        GameType IHasGameType.Game => GameType;

        #endregion

        protected BasePlayablePawnLogic(EntityParams entityParams) : base(entityParams) 
        { 
            _inventories = new PawnInventoryAccess(this, _accessibleInventories);
        }

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            // _playSoundRPC goes to other clients and runs on the server, because
            // PlayNetworkedSound already played it locally. _serverSoundRPC also reaches the
            // owner.
            r.CreateRPCAction<BasePlayablePawnLogic, NetworkedAudio.PlaySoundData>(this, OnPlaySound, ref _playSoundRPC, ExecuteFlags.SendToOther | ExecuteFlags.ExecuteOnServer);
            r.CreateRPCAction<BasePlayablePawnLogic, NetworkedAudio.PlaySoundData>(this, OnPlaySound, ref _serverSoundRPC, ExecuteFlags.SendToOwner | ExecuteFlags.SendToOther);
            r.CreateRPCAction<BasePlayablePawnLogic, SurfaceMarks.MarkData>(this, OnPlaceMark, ref _serverMarkRPC, ExecuteFlags.SendToOwner | ExecuteFlags.SendToOther);
            
            // ExecuteOnSync makes clients re-evaluate visibility as soon as the migrating flag
            // arrives.
            r.BindOnChange(this, ref _migrating, OnMigratingSynced, BindOnChangeFlags.ExecuteOnSync);
            r.CreateRPCAction<BasePlayablePawnLogic, EquipSlot>(this, OnEquipSlot, ref _equipSlotRemoteCall,
                ExecuteFlags.SendToOther | ExecuteFlags.ExecuteOnPrediction | ExecuteFlags.ExecuteOnServer | (ExecuteFlags)(1 << 4));
            r.CreateRPCAction<BasePlayablePawnLogic, FireAction>(this, OnFire, ref _fireRemoteCall,
                ExecuteFlags.SendToOther | ExecuteFlags.ExecuteOnPrediction | ExecuteFlags.ExecuteOnServer | (ExecuteFlags)(1 << 4));
        }

        private void OnMaxHealthChanged(ushort value)
        {
            if (EntityManager.IsClient && IsLocalControlled)
                LocalPawnEventDispatcher.NotifyMaxHealthChanged(value);
        }

        private void OnInjuryChanged(DamageType damageType, ushort value)
        {
            if (EntityManager.IsClient && IsLocalControlled)
                LocalPawnEventDispatcher.NotifyInjuryChanged(damageType, value);
        }

        protected override void OnConstructed()
        {
            _health.OnMaxHealthChanged += OnMaxHealthChanged;
            _health.OnInjuryChanged += OnInjuryChanged;
            _health.OnInjured += () => PlayServerSound(GetHurtSoundEffect(), _position.Value + PlayerBaseOffset);
            _health.OnDied += Die;
            // Set after the handlers are attached, so the initial maximum goes through
            // OnMaxHealthChanged.
            _health.SetMaxHealth(DefaultMaxHealth);

            // start negatively to allow firing if you just spawn in
            _firedAtTick.Value = -1000000f;

            _unityPhys = EntityManager.GetSingleton<UnityPhysicsManager>();
            _lagCompBatcher = EntityManager.GetSingleton<ProjectileLagCompensationBatcher>();

            UnityObject = new GameObject($"Pawn_{Id}");
            UnityObject.layer = LayerMask.NameToLayer("CharacterController");
            // Parented under the physics root. Pawn positions are in that root's local frame, and
            // ToWorld and ToLocal convert between the frames.
            UnityObject.transform.SetParent(_unityPhys.Root);
            UnityObject.transform.localPosition = _position.Value;
            UnityObject.transform.localRotation = Quaternion.Euler(0, CurrentFacingYaw(_look.Value.x), 0);

            CreateBody();

            GameObject viewObj = new("Player View");
            _view = viewObj.AddComponent<BasePawnView>();
            _view.PlayerPawnLogic = this;
            _view.transform.parent = UnityObject.transform;
            _view.transform.localPosition = Vector3.up * CameraHeight;
            
            // Only a client that owns this pawn binds the camera.
            if (IsLocalControlled && !EntityManager.IsServer)
            {
                ClientLogic.PromoteFor(EntityManager);

                // Seed the independent camera look synchronously so the deferred controller
                // binding does not render this frame with a default rotation.
                _view.CurrentLook = _look.Value;
                if (!IsLocal && PhantomPawn.TryAdopt(this, out Vector2 adoptedLook, out Vector3 adoptedOffset))
                {
                    _view.CurrentLook = adoptedLook;
                    _visualSmoothOffset = adoptedOffset;
                }
                _view.ApplyLookNow();
                PersistentCameraController.SetTarget(_view.transform, !FirstPerson);
                PersistentCameraController.SetNearClipPlane(0.05f);
            }
            
            // The core loads synchronously because the hurtbox link is attached right after. The
            // visual loads asynchronously and only on clients.
            CoreAddressable.LoadSync(CoreAssetPath, UnityObject.transform);
            _hurtboxLink = CoreAddressable.GameObject.AddComponent<HurtboxLink>();
            _hurtboxLink.Owner = this;

            if (!EntityManager.IsServer)
            {
                VisualAddressable.Load(VisualAssetPath, CoreAddressable.GameObject.transform);
                VisualAddressable.OnLoaded(OnVisualLoaded);
                VisualAddressable.OnLoaded(_ => EntityStyle.ApplyTo(
                    CoreAddressable.GameObject,
                    GameType,
                    _unityPhys.ServerId,
                    true));
            }
            
            // Initialize Dependent Logics
            if (EntityManager.IsServer)
            {
                // The server creates the pawn's own inventory and grants itself ReadWrite access
                // to it.
                var inv = ServerManager.AddEntity<InventoryEntity>(this, e => e.Initialize(InventoryPreset));
                _inventoryRef.Value = inv;
                _accessibleInventories.Add(new InventoryGrant { inventory = inv, access = InventoryAccess.ReadWrite });

                if (EntityManager.TryGetSingleton<InventoryAccessManager>(out var access))
                    access.MakePrivate(inv);
            }
        }

        public virtual GameObject CreatePortraitRig(Vector3 position) =>
            Object.Instantiate(CoreAddressable.GameObject, position, Quaternion.identity);

        protected virtual void OnVisualLoaded(GameObject visualObject)
        {

            // SkinnedMeshRenderers wherever is in visual object will be rebound to the skeleton bones in core object
            SkinnedMeshRebinder.RebindToSkeleton(visualObject, CoreAddressable.GameObject.transform);

            if (IsLocalControlled && !EntityManager.IsServer)
            {
                // Self render for portrait
                int playerPortraitLayer = LayerMask.NameToLayer("PlayerPortrait");
                if (playerPortraitLayer >= 0)
                {
                    GameObjectLayers.SetRecursive(visualObject, playerPortraitLayer);
                }
            }
        }

        protected virtual void ProcessInput()
        {
            // 0 means no slot was selected this tick.
            byte itemEquippedIndex = _currentInput.GetItemEquippedIndex();
            if (itemEquippedIndex > 0)
            {
                ExecuteRPC(ref _equipSlotRemoteCall, new EquipSlot
                {
                    slotIndex = itemEquippedIndex
                });
            }

            // A fire needs the inventory closed, no peek, a click, an expired cooldown, and a
            // usable held item.
            bool peeking = _currentInput.stickyHeldKeys.HasFlag(GameKeys.AltLook);

            // No firing while the inventory is open or while peeking.
            if (!InventoryOpen && !peeking && _currentInput.clickedKeys.HasFlag(GameKeys.Fire) &&
                _fireCooldownTicksRemaining.Value == 0 && HeldItemUsable)
            {
                // Fire
                _firedAtTick.Value = _tickClock.Value;
                _fireCount.Value++;
                if (_heldItemType.Value != HeldItemType.None)
                {
                    float fireCooldownSeconds = HeldItemBehaviorRegistry.Get(_heldItemType.Value).FireCooldownSeconds;
                    // Example: 0.5 s at 30 ticks per second is 15 ticks. The result must fit in a
                    // byte (255 ticks).
                    _fireCooldownTicksRemaining.Value = (byte)Mathf.RoundToInt(fireCooldownSeconds * NetworkGeneral.TicksPerSecond);

                    // Wear is applied only on the server and only for controller-driven pawns.
                    if (EntityManager.IsServer && Controller is BasePawnController)
                        WearHeldItem(1);
                }
                ExecuteRPC(ref _fireRemoteCall, new FireAction
                {
                    look = _currentInput.GetSafeLook(),
                    aimDistance = _currentInput.GetSafeAimDistance()
                });
            }

            if (EntityManager.IsServer && InteractsByKey &&
                _currentInput.clickedKeys.HasFlag(GameKeys.Interact))
            {
                TryServerInteract();
            }
        }

        protected override void Update()
        {
            // The local pawn feeds its input to any phantom mirroring it before the base update.
            if (IsLocal)
                PhantomPawn.FeedInput(this);

            // The phantom gets this tick's input before the base update runs.
            base.Update();
            
            // Pawns that are disabled, migrating or hidden as a phantom skip the whole simulation
            // step.
            if (!IsSyncGroupEnabled(SyncGroup.SyncGroup1)) return;
            if (_migrating.Value) return;
            if (_phantomHidden) return;

            // The controller is placed at the synced position before moving, so each tick starts
            // from the replicated state.
            SnapBodyToState();
            UnityObject.transform.rotation = Quaternion.Euler(0, CurrentFacingYaw(_look.InterpolatedValue.x), 0);
            // The clock advances before ProcessInput, so a shot records the current tick.
            _tickClock.Value++;
            if (_fireCooldownTicksRemaining.Value > 0)
                _fireCooldownTicksRemaining.Value--;
            ProcessInput();
            if (EntityManager.IsServer)
                _inventories.EnforceExternalLifetime(InventoryOpen);

            // Knockback is added before movement so it takes effect this tick.
            if (_pendingKnockback != Vector3.zero)
            {
                _velocity.Value += _pendingKnockback;
                _pendingKnockback = Vector3.zero;
            }

            // The start point is taken after knockback and before movement, so the portal check
            // covers exactly this tick's motion.
            Vector3 tickStartPosition = TakeTickStartPosition();

            MovementUpdate();

            CheckPortalCrossing(tickStartPosition);

            SetAnimation();
        }

        /// <summary>
        /// Position this tick's movement is measured from for the portal crossing check.
        /// </summary>
        protected virtual Vector3 TakeTickStartPosition() => _position.Value;

        /// <summary>
        /// Detects a portal passed through by this tick's movement: the server reports it through
        /// <see cref="ServerPortalCrossed"/>, the locally controlled client predicts it.
        /// </summary>
        private void CheckPortalCrossing(Vector3 previousPosition)
        {
            if (IsDead || _migrating.Value)
                return;
            if (!(Controller is BasePawnController))
                return;

            // Clients predict only outside rollback, so resimulated ticks do not report the
            // crossing again.
            bool predicting = !EntityManager.IsServer && IsLocalControlled && !EntityManager.InRollBackState;
            if (!EntityManager.IsServer && !predicting)
                return;

            if (!PortalEntity.TryFindCrossing(EntityManager, previousPosition, _position.Value, out PortalEntity portal, out _))
                return;

            if (EntityManager.IsServer)
            {
                ServerPortalCrossed?.Invoke(this, portal, previousPosition);
                return;
            }

            PhantomPawn.OnPredictedCrossing(this, portal);
        }

        #region Unity Body Logistics

        protected virtual void CreateBody()
        {
            _cc = UnityObject.AddComponent<CharacterController>();
            _cc.radius = ColliderRadius;
            _cc.height = ColliderHeight;
            // Centering at half the height puts the capsule's bottom at the pawn position.
            _cc.center = PlayerBaseOffset;
        }

        protected virtual void SnapBodyToState()
        {
            _cc.SetPosition(_unityPhys.ToWorld(_position.Value));
        }

        protected void Jump(float groundClearance)
        {
            _velocity.Value += Vector3.up * JumpForce;
            // Lifting the pawn by groundClearance and starting the airborne count at 1 marks the
            // jump as a leave from the ground.
            _position.Value += Vector3.up * groundClearance;
            _isJumping.Value = true;
            _isGrounded.Value = false;
            _ticksSinceGrounded.Value = 1;
        }

        #endregion

        protected override void VisualUpdate()
        {
            if (!IsSyncGroupEnabled(SyncGroup.SyncGroup1)) return;

            // The step is |offset| / 0.15 + 1 units per second, so it reaches zero in a little
            // under 0.15 s. An offset of 0.3 moves at 3 units per second at first.
            if (_visualSmoothOffset != Vector3.zero)
                _visualSmoothOffset = Vector3.MoveTowards(
                    _visualSmoothOffset,
                    Vector3.zero,
                    Time.deltaTime * _visualSmoothOffset.magnitude / VisualSmoothSeconds + Time.deltaTime);

            Vector3 originPosition = _position.InterpolatedValue + _visualSmoothOffset;
            Vector2 originRotation = _look.InterpolatedValue;
            UnityObject.transform.localPosition = originPosition;
            CoreAddressable.GameObject.transform.rotation = CurrentVisualRotation(originRotation);

            if (EntityManager.IsClient && IsLocalControlled)
            {
                SetTargetReachable();
                DetectInteractTarget();
            }
            else
            {
                // Pawns not under local control point their view along the synced look.
                _view.CurrentLook = originRotation;
                _view.ApplyLookNow();
            }

            if (EntityManager.IsClient)
                SetAnimation();
        }

        /// <summary>
        /// Applies the derived active state once construction is complete.
        /// </summary>
        protected override void OnLateConstructed() => RefreshActive();

        protected override void OnSyncGroupsChanged(SyncGroup enabledGroups)
        {
            base.OnSyncGroupsChanged(enabledGroups);
            RefreshActive();
        }
        
        protected override void OnLagCompensationStart()
        {
            // Puts the body at the state of the tick being checked before any hit tests.
            SnapBodyToState();
        }

        protected override void OnLagCompensationEnd()
        {
            SnapBodyToState();
            SetAnimation();
        }

        /// <summary>
        /// Re-poses the animation for the current tick on clients.
        /// </summary>
        public void PoseNow()
        {
            if (EntityManager.IsClient)
                SetAnimation();
        }

        protected override void OnDestroy()
        {
            CoreAddressable.Destroy();
            VisualAddressable.Destroy();
            if (UnityObject != null) Object.Destroy(UnityObject);
        }

        public void Spawn(Vector2 coordinates)
        {
            UnityPhysicsManager unityPhys = EntityManager.GetSingleton<UnityPhysicsManager>();

            float maxHeight = 10000f;
            // The box is cast down 10000 units from height 10000. A miss means no ground anywhere
            // below the coordinates.
            if (!unityPhys.PhysicsScene.BoxCast(
                unityPhys.ToWorld(new Vector3(coordinates.x, maxHeight, coordinates.y)),
                ColliderDimensions / 2,
                Vector3.down,
                out var hit,
                Quaternion.identity,
                maxHeight
            ))
            {
                // No ground under the coordinates: start there at the world's base height and fall.
                Spawn(new Vector3(coordinates.x, 0f, coordinates.y));
                return;
            }

            _position.Value = unityPhys.ToLocal(hit.point);
            // Random yaw in [0, 359.9] and pitch in [-90, 90].
            _look.Value = new Vector2(Random.Range(0, 359.9f), Random.Range(-90, 90f));
            _isGrounded.Value = true;
            _ticksSinceGrounded.Value = 0;
            _isJumping.Value = false;
        }

        public void Spawn(Vector3 position)
        {
            _position.Value = position;
            _look.Value = new Vector2(Random.Range(0, 359.9f), Random.Range(-90, 90f));
            _isGrounded.Value = false;
            _ticksSinceGrounded.Value = 0;
            _isJumping.Value = false;
        }

        /// <summary>
        /// Yaw the visual transform should face given the shared (replicated) look yaw. Defaults to the
        /// look direction.
        /// </summary>
        protected virtual float CurrentFacingYaw(float lookYaw) => lookYaw;

        /// <summary>
        /// Rotation of the rendered body for the shown look; defaults to <see cref="CurrentFacingYaw"/>.
        /// </summary>
        protected virtual Quaternion CurrentVisualRotation(Vector2 shownLook) =>
            Quaternion.Euler(0, CurrentFacingYaw(shownLook.x), 0);

        public virtual void SetInput(PlayerInputPacket inputPacket)
        {
            _currentInput = inputPacket;

            // While the inventory is open the look is frozen and any peek offset is cleared.
            if (inputPacket.stickyHeldKeys.HasFlag(GameKeys.InventoryOpen))
            {
                _headLookOffset.Value = Vector2.zero;
                return;
            }

            Vector2 newLook = inputPacket.GetSafeLook();

            // Alternate peek (Alt): the extra rotation goes onto the head only.
            if (inputPacket.stickyHeldKeys.HasFlag(GameKeys.AltLook))
            {
                // DeltaAngle keeps the yaw offset in [-180, 180] across the wrap. A body at 350
                // with a look at 10 gives 20.
                _headLookOffset.Value = new Vector2(
                    Mathf.DeltaAngle(_look.Value.x, newLook.x),
                    newLook.y - _look.Value.y);
                return;
            }

            // Normal look drives the body; zero the head offset so releasing the peek restores the
            // normal aim.
            _look.Value = newLook;
            _headLookOffset.Value = Vector2.zero;
        }

        public Vector2 PollCurrentCameraLook() => _view.CurrentLook;

        #region Networked Sounds

        /// <summary>Networks a sound to every client.</summary>
        public void PlayServerSound(SoundEffect sound, Vector3 position)
        {
            // None is skipped, so overrides can return it to mean "no sound".
            if (sound == SoundEffect.None) return;

            ExecuteRPC(ref _serverSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)sound, position = position
            });
        }

        private void OnPlaySound(NetworkedAudio.PlaySoundData data) => NetworkedAudio.OnReceive(this, data);
        private void OnPlaceMark(SurfaceMarks.MarkData data) => SurfaceMarks.OnReceive(this, data);
        
        /// <summary>
        /// Server-only: paints bleed spots around a hit so every viewing client sees the pawn bleed.
        /// </summary>
        protected void Bleed(Vector3 worldPoint, Vector3 direction, float scale)
        {
            int count = SurfaceMarks.Bleed(_unityPhys, worldPoint, direction, scale);
            // One mark RPC per bleed spot written to SurfaceMarks.Buffer.
            for (int i = 0; i < count; i++)
                ExecuteRPC(ref _serverMarkRPC, SurfaceMarks.Buffer[i]);
        }

        /// <summary>
        /// Plays the sound locally at once and networks it to the other clients.
        /// </summary>
        public void PlayNetworkedSound(SoundEffect sound, Vector3 position)
        {
            if (sound == SoundEffect.None) return;

            NetworkedAudio.PlayLocal(this, sound, position);
            ExecuteRPC(ref _playSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)sound, position = position
            });
        }

        /// <summary>
        /// Plays a sound locally that follows the given transform, and networks it at the transform's
        /// current position.
        /// </summary>
        public void PlayNetworkedSound(SoundEffect sound, Transform followTarget)
        {
            if (sound == SoundEffect.None) return;

            NetworkedAudio.PlayLocal(this, sound, followTarget);
            ExecuteRPC(ref _playSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)sound,
                position = EntityManager.GetSingleton<UnityPhysicsManager>().ToLocal(followTarget.position)
            });
        }

        #endregion
        
        private const float ArrivalLift = 0.05f;

        /// <summary>
        /// Puts the pawn back where it stood before a portal transfer that did not go through.
        /// </summary>
        public void RestoreAfterFailedTransfer(Vector3 preCrossPosition)
        {
            // Velocity is zeroed and the body snapped so the pawn does not carry crossing momentum
            // back.
            _position.Value = preCrossPosition;
            _velocity.Value = Vector3.zero;
            SetMigrating(false);
            SnapBodyToState();
        }

        /// <summary>
        /// Server-side: applies the input and runs one update tick for it.
        /// </summary>
        public void ServerCatchUp(PlayerInputPacket input)
        {
            // Applies the input and runs one full tick, phantom feed and portal check included.
            SetInput(input);
            Update();
        }

        public void InitPhantom(PawnCrossSnapshot snapshot)
        {
            RestoreCrossedState(snapshot);
        }

        /// <summary>
        /// Captures the synced state and maps the pose through the portal to its exit side.
        /// </summary>
        public PawnCrossSnapshot CaptureCrossSnapshot(PortalEntity portal, Vector2 look)
        {
            // Holds the full SyncVar state, which RestoreCrossedState reads back on the exit side.
            byte[] state = new byte[EntityManager.GetSyncVarSnapshotSize(this)];
            EntityManager.WriteSyncVarSnapshot(this, state);
            return new PawnCrossSnapshot
            {
                Position = portal.MapPoint(RawPosition),
                Velocity = portal.MapDirection(RawVelocity),
                Look = new Vector2(portal.MapYaw(look.x), look.y),
                YawDelta = portal.MapYawDelta,
                State = state
            };
        }

        /// <summary>
        /// Restores the captured synced state onto the exit side and places the pawn at the mapped pose.
        /// </summary>
        private void RestoreCrossedState(PawnCrossSnapshot s)
        {
            EntityManager.ReadSyncVarSnapshot(this, s.State);

            // Built after the snapshot is read, so its source is the captured pre-crossing
            // position.
            var map = new PortalMap(_position.Value, s.Position, s.YawDelta);

            // Cleared after the read because the captured state may have migrating set.
            _migrating.Value = false;

            // Lifted slightly so the arrival does not start inside the floor.
            _position.Value = s.Position + Vector3.up * ArrivalLift;
            _velocity.Value = s.Velocity;
            _look.Value = s.Look;
            MapCrossedState(in map);
            _isGrounded.Value = false;
        }

        /// <summary>
        /// Folds a subclass's position-derived state into the exit polarity after restore; the base
        /// state holds no positions.
        /// </summary>
        protected virtual void MapCrossedState(in PortalMap map) { }

        public void ApplyTransfer(EntityTransferPacket t)
        {
            RestoreCrossedState(new PawnCrossSnapshot
            {
                Position = t.Position,
                Velocity = t.Velocity,
                Look = t.Look,
                YawDelta = t.YawDelta,
                State = t.State
            });

            var inv = OwnInventory;
            if (inv != null)
            {
                // Only slots present in both the packet and the inventory are copied.
                for (int i = 0; i < t.Slots.Length && i < inv.SlotCount; i++)
                    inv.SetSlot(i, t.Slots[i]);
            }

            RecreateHeldItem();
        }

        public void SetPhantomHidden(bool hidden)
        {
            _phantomHidden = hidden;
            RefreshActive();
        }

        /// <summary>The derived active state every owner of the GameObject agrees on.</summary>
        private bool ShouldBeActive =>
            IsSyncGroupEnabled(SyncGroup.SyncGroup1) &&
            !_migrating.Value &&
            !_phantomHidden;

        private void RefreshActive() => SetActive(ShouldBeActive);

        /// <summary>
        /// Marks the pawn as crossing a portal (or done crossing) and hides or shows its body accordingly.
        /// </summary>
        public void SetMigrating(bool migrating)
        {
            _migrating.Value = migrating;
            RefreshActive();
        }

        private void OnMigratingSynced(bool migrating) => RefreshActive();

        private void SetActive(bool active)
        {
            if (UnityObject == null) return;

            // The body is snapped before it is shown, so it never appears at a stale position.
            if (active)
                SnapBodyToState();

            UnityObject.SetActive(active);
        }

        public virtual void ModifyHealth(
            ushort damage,
            DamageType damageType,
            PredictableEntityLogic damageSource,
            Vector3 hitDirection = default,
            Vector3 hitPoint = default,
            Collider hitCollider = null)
        {
            if (_health.IsDead)
            {
                // Once dead, further hits push the ragdoll instead of the pawn.
                if (EntityManager.IsServer && hitDirection != Vector3.zero &&
                    EntityManager.TryGetEntityById(_spawnedRagdollRef, out BaseRagdollEntity ragdoll))
                    ragdoll.AddKnockback(hitDirection.normalized * (damage / Weight), hitPoint);

                return;
            }

            if (EntityManager.IsServer && hitDirection != Vector3.zero)
            {
                // Knockback is damage divided by weight. For example, 13 damage at the default
                // weight of 3.25 gives 4 units/s.
                _pendingKnockback += hitDirection.normalized * (damage / Weight);

                // A lethal hit applies knockback right away, because the next Update will not run
                // for a dead pawn.
                if (_health.RemainingHealth <= damage)
                {
                    _velocity.Value += _pendingKnockback;
                    _pendingKnockback = Vector3.zero;
                }
            }

            _health.ApplyDamage(damage, damageType);
        }

        /// <summary>
        /// Seconds since the held item was fired — drives the fire animations. Interpolated reads smooth
        /// the tick clock between ticks.
        /// </summary>
        public float ItemFireElapsed(bool interpolated)
        {
            // The owner adds LerpFactor to its own clock. Other pawns use the interpolated synced
            // clock.
            float clock = interpolated
                ? (IsLocalControlled ? _tickClock.Value + EntityManager.LerpFactor : _tickClock.InterpolatedValue)
                : _tickClock.Value;
            // Example: 6 ticks since the shot at 0.05 s per tick is 0.3 s.
            return (clock - _firedAtTick.Value) * NetworkGeneral.SecondsPerTick;
        }

        protected virtual void Die()
        {
            EntitySharedReference ragdollRef = default;
            if (this is IRagdollSpawner spawner)
                ragdollRef = spawner.SpawnRagdoll();

            // Stored so hits that arrive after death can push this ragdoll.
            _spawnedRagdollRef = ragdollRef;

            // The ragdoll takes over the pawn's grid, so loot stays where the pawn died.
            InventoryEntity inv = OwnInventory;
            if (EntityManager.IsServer && inv != null &&
                EntityManager.TryGetEntityById(ragdollRef, out BaseRagdollEntity ragdollEntity))
            {
                // The inventory is reparented before Destroy, so it goes with the ragdoll rather
                // than with the pawn.
                inv.SetParent(ragdollEntity);
            }

            Destroy();
        }

        private EntitySharedReference _spawnedRagdollRef;
    }
}
