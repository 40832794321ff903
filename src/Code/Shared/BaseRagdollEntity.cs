using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public abstract class BaseRagdollEntity : EntityLogic, ISyncedPhysicsBody, IInteractable, IWorldPositioned, IExternalInventoryProvider, IHurtboxParent, ISyncedPosition, IHasGameType
    {
        protected SyncVar<GameType> _gameType;
        private SyncVar<EntitySharedReference> _inventoryRef;
        [SyncVarFlags(SyncFlags.Interpolated)]
        protected SyncVar<Vector3> _rootPosition;
        
        protected UnityPhysicsManager _physicsManager;
        protected Rigidbody[] _boneRigidbodies;

        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<float> _remainingLifetime;
        private bool _expiring;

        protected abstract void BuildBody();
        protected abstract void DestroyBody();
        public abstract void SyncFromPhysics();

        private static RemoteCall<NetworkedAudio.PlaySoundData> _serverSoundRPC;
        private static RemoteCall<SurfaceMarks.MarkData> _serverMarkRPC;

        /// <summary>Overshoot (newton-seconds) a limb takes before it tears from the body.</summary>
        private const float TearImpulse = 112f;

        /// <summary>Seconds for a limb to relax calm again once the pulling stops.</summary>
        private const float RecoverSeconds = 5f;

        /// <summary>How badly each attached limb has been pulled out of shape. Server only.</summary>
        private float[] _pull;

        /// <summary>The tick each limb last felt a pull, so it can be seen to have stopped.</summary>
        private ushort[] _pulledTick;

        public abstract bool TryResolvePart(Collider collider, out byte part, out bool torso);
        public abstract bool PartAttached(byte part);
        public abstract Transform PartTransform(byte part);
        protected abstract Rigidbody PartBody(byte part);
        protected abstract int AppendageCount { get; }

        protected abstract int AppendageOf(byte part);
        protected abstract void TearAppendage(int appendage);
        protected readonly Health _health = new();

        public BaseRagdollEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        /// <summary>How long a corpse lingers before fading away; non-positive means forever.</summary>
        protected virtual float LifetimeSeconds => 60f;
        protected virtual ushort DefaultMaxHealth => 100;
        public EntitySharedReference InventoryRef => _inventoryRef.Value;
        public GameType Game => _gameType.Value;
        public Vector3 Position 
        { 
            get => _rootPosition.Value;
            set => _rootPosition.Value = value;
        }
        public Vector3 InterpolatedPosition => _rootPosition.InterpolatedValue;
        public Vector3 WorldPosition => _rootPosition.Value;
        protected float RemainingLifetime => _remainingLifetime.Value;

        public void Interact(BasePlayablePawnLogic interactor)
        {
            if (_inventoryRef.Value.IsValid)
                interactor.OpenExternalInventory(_inventoryRef.Value, InventoryAccess.ReadWrite);
        }

        protected void SetInventory(EntitySharedReference inventory) => _inventoryRef.Value = inventory;

        protected bool TryGetInventory(out InventoryEntity inventory)
            => EntityManager.TryGetEntityById(_inventoryRef.Value, out inventory);
        
        public SoundEffect GetHurtSoundEffect() => SoundEffect.ImpactFlesh;

        /// <summary>How heavy the body is – heavier bodies are knocked back less.</summary>
        protected virtual float Weight => 3.25f;

        public virtual void ModifyHealth(ushort damage, DamageType damageType, PredictableEntityLogic damageSource, Vector3 hitDirection = default, Vector3 hitPoint = default, Collider hitCollider = null)
        {
            // Only melee projectiles lower health, and that happens on client and server alike.
            // Every other source still knocks the body back and makes it bleed.
            if (damageSource is BaseProjectileEntity { IsMelee: true })
                _health.ApplyDamage(damage, damageType);

            if (!EntityManager.IsServer)
                return;

            // The velocity change is damage / Weight. For example, 13 damage at the default weight
            // of 3.25 gives 4 units/s.
            if (hitDirection != Vector3.zero)
                AddKnockback(hitDirection.normalized * (damage / Weight), hitPoint);

            // A default hit point means the hit location is unknown, so there is no bleed. The
            // scale is damage / 25, so 50 damage gives 2.
            if (damage >= SurfaceMarks.BloodDamage && hitPoint != default)
                Bleed(hitPoint, hitDirection, damage / 25f);
        }

        /// <summary>Knocks the body back with a velocity change, targeting the part hit when known.</summary>
        public void AddKnockback(Vector3 velocityChange, Vector3 hitPoint = default)
        {
            if (!EntityManager.IsServer || _boneRigidbodies == null)
                return;

            // With a known hit point, the whole change goes to the nearest free bone. Otherwise
            // every free bone receives it.
            if (hitPoint != default)
            {
                var bone = NearestBone(hitPoint);
                if (bone != null)
                {
                    bone.linearVelocity += velocityChange;
                    return;
                }
            }

            foreach (var rigidbody in _boneRigidbodies)
            {
                if (rigidbody != null && !rigidbody.isKinematic)
                    rigidbody.linearVelocity += velocityChange;
            }
        }

        /// <summary>The free bone whose centre of mass lies nearest the point, or null if none is free.</summary>
        protected Rigidbody NearestBone(Vector3 point)
        {
            Rigidbody nearest = null;
            float best = float.MaxValue;

            foreach (var rigidbody in _boneRigidbodies)
            {
                if (rigidbody == null || rigidbody.isKinematic)
                    continue;

                // Squared distance gives the same ordering without a square root.
                float distance = (rigidbody.worldCenterOfMass - point).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = rigidbody;
                }
            }
            return nearest;
        }

        /// <summary>Yanks a part by a force applied at a world point. The cause is decided by the caller.</summary>
        public virtual void Pull(byte part, Vector3 force, Vector3 worldPoint)
        {
            if (!EntityManager.IsServer)
                return;

            var bone = PartBody(part);
            // Kinematic bones, whether torn or client-side, are left alone.
            if (bone != null && !bone.isKinematic)
                bone.AddForceAtPosition(force, worldPoint);
        }

        /// <summary>Adds strain to a limb and tears it off once it has been pulled far enough out of shape.</summary>
        /// <remarks>The caller supplies the overshoot: how far the limb is beyond comfortable.</remarks>
        public void Strain(byte part, float impulse)
        {
            if (!EntityManager.IsServer || !PartAttached(part))
                return;

            int appendage = AppendageOf(part);
            if (appendage < 0)
                return;

            // Pull accumulates per appendage. Reaching TearImpulse tears the appendage off and
            // resets its pull to 0.
            _pull[appendage] += impulse;
            _pulledTick[appendage] = EntityManager.Tick;

            if (_pull[appendage] < TearImpulse)
                return;

            _pull[appendage] = 0f;

            // The position is taken before tearing, because tearing can turn the bone kinematic or
            // destroy the whole entity.
            var bone = PartTransform(part);
            var localPosition = _physicsManager.ToLocal(bone != null ? bone.position : _physicsManager.ToWorld(WorldPosition));
            TearAppendage(appendage);
            PlayHurtSound(localPosition);
        }

        protected void ExpireIn(float seconds)
        {
            _remainingLifetime.Value = seconds;
            _expiring = true;
        }

        /// <summary>Eases calm back into every limb that has gone a tick without feeling a pull.</summary>
        private void RecoverPull()
        {
            // The step is 1.12 per tick, so a limb at 112 relaxes fully in 100 ticks.
            const float Step = TearImpulse * 0.01f;

            for (int i = 0; i < _pull.Length; i++)
            {
                if (_pull[i] <= 0f)
                    continue;

                // A pull arrives from several bones at once – recover only when none of them has been struck.
                if ((ushort)(EntityManager.Tick - _pulledTick[i]) > 1)
                    _pull[i] = Mathf.Max(0f, _pull[i] - Step);
            }
        }
        
        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            r.CreateRPCAction<BaseRagdollEntity, NetworkedAudio.PlaySoundData>(this, OnPlaySound, ref _serverSoundRPC);
            r.CreateRPCAction<BaseRagdollEntity, SurfaceMarks.MarkData>(this, OnPlaceMark, ref _serverMarkRPC);
        }

        private void OnPlaySound(NetworkedAudio.PlaySoundData data)
        {
            NetworkedAudio.OnReceive(this, data);
        }

        private void OnPlaceMark(SurfaceMarks.MarkData data)
        {
            SurfaceMarks.OnReceive(this, data);
        }

        /// <summary>Bleeds onto whatever the wound's line reaches.</summary>
        protected void Bleed(Vector3 worldPoint, Vector3 direction, float scale)
        {
            int count = SurfaceMarks.Bleed(_physicsManager, worldPoint, direction, scale);
            for (int i = 0; i < count; i++)
                ExecuteRPC(ref _serverMarkRPC, SurfaceMarks.Buffer[i]);
        }

        protected void PlayHurtSound(Vector3 localPosition)
        {
            ExecuteRPC(ref _serverSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)GetHurtSoundEffect(),
                position = localPosition
            });
        }
        
        protected override void OnConstructed()
        {
            // The countdown runs only on the server. The remaining lifetime is interpolated to
            // clients for the despawn flash.
            if (EntityManager.IsServer && LifetimeSeconds > 0)
                ExpireIn(LifetimeSeconds);
            
            // Must be fetched before BuildBody, which loads bones under its root.
            _physicsManager = EntityManager.GetSingleton<UnityPhysicsManager>();

            _health.OnInjured += () => PlayHurtSound(_rootPosition.Value);
            _health.OnDied += Die;
            _health.SetMaxHealth(DefaultMaxHealth);

            // Sized by AppendageCount before any strain can arrive.
            _pull = new float[AppendageCount];
            _pulledTick = new ushort[AppendageCount];

            BuildBody();

            // Registered only after the body exists, so PostSimulate can read its rigidbodies.
            if (EntityManager.IsServer)
                _physicsManager.RegisterSyncedBody(this);
        }

        public void PreSimulate() { }

        /// <summary>
        /// Copies the physics pose into SyncVars after each simulation step.
        /// </summary>
        public void PostSimulate()
        {
            SyncFromPhysics();
        }
        
        protected override void Update()
        {
            if (!EntityManager.IsServer)
                return;
            
            if (_expiring)
            {
                // Counts down one tick's worth of seconds per server Update.
                _remainingLifetime.Value -= NetworkGeneral.SecondsPerTick;
                if (_remainingLifetime.Value <= 0)
                    Die();
            }

            RecoverPull();
        }

        protected void UpdateDespawnFlash(GameObject root) =>
            DespawnFlash.Track(root, _remainingLifetime.InterpolatedValue);

        protected virtual void Die()
        {
            SpillInventory();
            Destroy();
        }

        /// <summary>Drops every item the body was carrying as dropped items – the body itself stays.</summary>
        protected void SpillInventory()
        {
            if (!TryGetInventory(out var inventory))
                return;

            for (int i = 0; i < inventory.SlotCount; i++)
            {
                // Wearable slots hold the body's own armor and clothing – leave that on the body.
                if (!InventoryPresetRegistry.IsBodySlot(inventory.Preset, i))
                    SpillSlot(inventory, i);
            }
        }

        /// <summary>Drops the stack in a slot as a dropped item and empties the slot.</summary>
        protected void SpillSlot(InventoryEntity inventory, int slot)
        {
            var stack = inventory.GetSlot(slot);
            if (stack.IsEmpty)
                return;

            // Items land up to 0.3 horizontally from the root, 0.5 above it, with zero velocity.
            var offset = Random.insideUnitCircle * 0.3f;
            var dropPosition = WorldPosition + Vector3.up * 0.5f + new Vector3(offset.x, 0f, offset.y);
            ServerManager.AddEntity<DroppedItemEntity>(e => e.Initialize(dropPosition, stack, default));
            // The slot is emptied only after the item has been spawned from its stack.
            inventory.SetSlot(slot, default);
        }

        protected override void OnDestroy()
        {
            // Unregistered before the body is destroyed.
            if (EntityManager.IsServer)
                _physicsManager.UnregisterSyncedBody(this);

            DestroyBody();
        }
    }
}
