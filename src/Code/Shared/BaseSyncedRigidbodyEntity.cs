/*
 * Base for networked rigidbodies that the server simulates and clients replay as kinematic bodies.
 * Four synced values are the state of record: position, rotation, linear velocity and angular
 * velocity. PreSimulate pushes them into the Unity Rigidbody, and PostSimulate reads the results
 * back, with server-only hooks around each step. OnConstructed builds the object, adds the
 * Rigidbody and CollisionLink, and registers the body with the physics manager only at the end.
 * Collisions on the server pick an impact sound from the body's material and broadcast it to all
 * peers by RPC, throttled per entity.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public abstract class BaseSyncedRigidbodyEntity : EntityLogic, ISyncedPhysicsBody, ICollisionListener, ISyncedPosition, ISyncedRotation
    {
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated)]
        protected SyncVar<Vector3> _position;

        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated)]
        protected SyncVar<Quaternion> _rotation;

        [SyncVarFlags(SyncFlags.Interpolated)]
        protected SyncVar<Vector3> _velocity;

        [SyncVarFlags(SyncFlags.Interpolated)]
        protected SyncVar<Vector3> _angularVelocity;

        protected Rigidbody _rb;
        protected UnityPhysicsManager _physicsManager;
        protected GameObject _unityObject;

        /// <summary>
        /// Time.time of the last impact sound that was sent. With the 0.5 s cooldown, collisions
        /// 0.1 s or 0.4 s after a sound are ignored, while one 0.6 s after can play.
        /// </summary>
        private float _lastImpactSoundTime;
        private const float ImpactSoundCooldown = 0.5f;

        protected abstract GameObject BuildUnityObject();

        public GameObject UnityObject => _unityObject;
        protected BaseSyncedRigidbodyEntity(EntityParams entityParams) : base(entityParams)
        {
        }
        protected virtual void ConfigureRigidbody(Rigidbody rb)
        {
        }

        protected virtual void LoadRepresentation()
        {
        }
        protected virtual void OnServerPreSimulate()
        {
        }
        protected virtual void OnServerPostSimulate(Vector3 previousPosition)
        {
        }
        protected virtual void OnDestroyExtra()
        {
        }
        public virtual PhysicsMaterial PhysicsMaterial => Shared.PhysicsMaterial.Generic;

        /// <summary>
        /// Static, so one handle is shared by every instance; RegisterRPC fills it and ExecuteRPC
        /// sends through it on behalf of this entity.
        /// </summary>
        private static RemoteCall<NetworkedAudio.PlaySoundData> _collisionSoundRPC;

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            r.CreateRPCAction(this, OnReceiveCollisionSound, ref _collisionSoundRPC, ExecuteFlags.SendToAll);
        }

        private void OnReceiveCollisionSound(NetworkedAudio.PlaySoundData data)
        {
            NetworkedAudio.OnReceive(this, data);
        }

        public Vector3 Position
        {
            get => _position.Value;
            set => _position.Value = value;
        }

        public Vector3 InterpolatedPosition => _position.InterpolatedValue;

        public Vector3 Velocity => _velocity.Value;

        public Quaternion Rotation
        {
            // An all-zero quaternion, the struct default before any write, is not a valid
            // rotation, so it reads as identity instead.
            get => _rotation.Value.Equals(default) ? Quaternion.identity : _rotation.Value;
            set => _rotation.Value = value;
        }

        public Quaternion InterpolatedRotation => _rotation.InterpolatedValue;

        protected override void OnConstructed()
        {
            _physicsManager = EntityManager.GetSingleton<UnityPhysicsManager>();
            _unityObject = BuildUnityObject();
            _unityObject.transform.SetParent(_physicsManager.Root);
            this.ApplyRaw(_unityObject.transform);
            _rb = _unityObject.AddComponent<Rigidbody>();
            _rb.interpolation = RigidbodyInterpolation.None;
            // Seeds the body from the synced state, converted into the physics manager's world
            // space, before subclasses configure it.
            _rb.position = _physicsManager.ToWorld(_position.Value);
            _rb.rotation = Rotation;
            ConfigureRigidbody(_rb);
            // Set after ConfigureRigidbody, so a subclass cannot change it: clients keep the body
            // kinematic and only the server lets physics move it.
            _rb.isKinematic = !EntityManager.IsServer;
            _unityObject.AddComponent<CollisionLink>().Listener = this;
            LoadRepresentation();
            _physicsManager.RegisterSyncedBody(this);
        }

        public void PreSimulate()
        {
            // Overwrites the body with the synced state before each step, so on clients it starts
            // from the latest received values.
            _rb.position = _physicsManager.ToWorld(_position.Value);
            _rb.rotation = Rotation;
            _rb.linearVelocity = _velocity.Value;
            _rb.angularVelocity = _angularVelocity.Value;
            if (EntityManager.IsServer)
            {
                OnServerPreSimulate();
            }
        }

        public void PostSimulate()
        {
            // Captured before the overwrite so the server hook can compare the old position with
            // the new one.
            Vector3 previous = _position.Value;
            _position.Value = _physicsManager.ToLocal(_rb.position);
            _rotation.Value = _rb.rotation;
            _velocity.Value = _rb.linearVelocity;
            _angularVelocity.Value = _rb.angularVelocity;
            if (EntityManager.IsServer)
            {
                OnServerPostSimulate(previous);
            }
        }

        protected override void VisualUpdate()
        {
            // Visuals use interpolated values, while the rigidbody always works from the raw ones.
            this.ApplyInterpolated(_unityObject.transform);
        }

        void ICollisionListener.OnEntityCollision(Collision collision)
        {
            // Only the server classifies and sends sounds; clients hear them through the RPC
            // handler.
            if (!EntityManager.IsServer)
            {
                return;
            }
            if (Time.time - _lastImpactSoundTime < ImpactSoundCooldown)
            {
                return;
            }
            float impactVelocity = ComputeImpactVelocity(collision, out Vector3 contactPoint);
            ImpactSoundProfile profile = ImpactSoundRegistry.Get(PhysicsMaterial);
            SoundEffect effect = profile.Classify(impactVelocity, out float volume);
            // No sound was chosen, so the cooldown is not restarted.
            if (effect == SoundEffect.None)
            {
                return;
            }
            _lastImpactSoundTime = Time.time;
            ExecuteRPC(ref _collisionSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)effect,
                position = _physicsManager.ToLocal(contactPoint),
                volume = volume
            });
        }

        /// <summary>
        /// Real impact speed = max relative velocity between this body and a
        /// contact on the other body. Works for static surfaces (world / platform
        /// rigidbody), dynamic things (boxes) and pawns. <c>collision.relativeVelocity</c>
        /// is unreliable past one contact and blind to a static body, so we
        /// compute it per ContactPoint via the point-velocity formula.
        /// </summary>
        private float ComputeImpactVelocity(Collision collision, out Vector3 contactPoint)
        {
            int count = collision.contactCount;
            // Without contact points, the sound falls back to the body's own position and Unity's
            // relative velocity.
            if (count == 0)
            {
                contactPoint = _physicsManager.ToWorld(_position.Value);
                return collision.relativeVelocity.magnitude;
            }
            Rigidbody otherBody = collision.rigidbody;
            if (otherBody == _rb)
            {
                otherBody = null; // self as the contact's body → static/world.
            }
            Vector3 selfCom = _rb.worldCenterOfMass;
            // These stay zero when there is no other body, so the relative speed becomes this
            // body's own point speed.
            Vector3 otherLinear = Vector3.zero, otherAngular = Vector3.zero, otherCom = Vector3.zero;
            if (otherBody != null)
            {
                otherLinear = otherBody.linearVelocity;
                otherAngular = otherBody.angularVelocity;
                otherCom = otherBody.worldCenterOfMass;
            }
            float max = 0f;
            // Starts at the first contact, which is kept if every relative speed is zero.
            contactPoint = collision.GetContact(0).point;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = collision.GetContact(i).point;
                // Point velocity is v + ω × r. For example, with v zero, ω = (0,2,0) rad/s and r =
                // (1,0,0), the result is (0,0,-2), a speed of 2.
                Vector3 selfV = _rb.linearVelocity + Vector3.Cross(_rb.angularVelocity, p - selfCom);
                Vector3 otherV = otherBody != null ? otherLinear + Vector3.Cross(otherAngular, p - otherCom) : Vector3.zero;
                float rel = (selfV - otherV).magnitude;
                if (rel > max)
                {
                    max = rel;
                    contactPoint = p;
                }
            }
            return max;
        }

        protected override void OnDestroy()
        {
            // Unregistered first so the manager no longer holds the body while the object is torn
            // down.
            _physicsManager.UnregisterSyncedBody(this);
            OnDestroyExtra();
            if (_unityObject != null)
            {
                Object.Destroy(_unityObject);
            }
        }
    }
}
