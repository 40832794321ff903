/*
 * Base for networked props whose position, rotation and scale are synced but never simulated. On
 * construction it creates a root GameObject under the physics manager's root and copies the synced
 * transform onto it. It then lets a subclass configure that root and loads the core and visual
 * assets beneath it. Subclasses supply the two asset names and the game type, and can add
 * server-only setup in OnServerConstructed, which runs after the assets are loaded. OnDestroy
 * releases the loaded assets before the root object.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public abstract class BaseStaticPropEntity : EntityLogic, IWorldPositioned, ISyncedPosition, ISyncedRotation, ISyncedScale, IHasGameType
    {
        private readonly CoreVisual _representation = new CoreVisual();
        private SyncVar<Vector3> _position;
        private SyncVar<Quaternion> _rotation;
        private SyncVar<Vector3> _scale;
        protected GameObject _unityObject;
        protected UnityPhysicsManager _physicsManager;

        protected GameObject CoreObject => _representation.CoreObject;

        public Vector3 Position
        {
            get => _position.Value;
            set => _position.Value = value;
        }

        public Vector3 InterpolatedPosition => _position.InterpolatedValue;

        public Quaternion Rotation
        {
            get => _rotation.Value;
            set => _rotation.Value = value;
        }

        public Quaternion InterpolatedRotation => _rotation.InterpolatedValue;

        public Vector3 Scale
        {
            get => _scale.Value;
            set => _scale.Value = value;
        }

        /// <summary>
        /// Returns the raw synced position with no space conversion and no interpolation, the same
        /// value as Position.
        /// </summary>
        public Vector3 WorldPosition => _position.Value;
        protected abstract AddressableName CoreAsset { get; }

        protected abstract AddressableName VisualAsset { get; }

        public abstract GameType Game { get; }
        protected BaseStaticPropEntity(EntityParams entityParams) : base(entityParams)
        {
        }
        protected virtual void ConfigureRoot(GameObject root)
        {
        }

        protected virtual void OnServerConstructed()
        {
        }
        /// <summary>
        /// Writes straight into the SyncVars; values set here before OnConstructed runs are what
        /// ApplyRaw copies onto the new root.
        /// </summary>
        public void Initialize(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            _position.Value = position;
            _rotation.Value = rotation;
            _scale.Value = scale;
        }

        protected override void OnConstructed()
        {
            _physicsManager = EntityManager.GetSingleton<UnityPhysicsManager>();
            // Named from the runtime type and entity id, so a subclass CrateProp with id 12 yields
            // "CrateProp_12".
            _unityObject = new GameObject($"{GetType().Name}_{Id}");
            _unityObject.transform.SetParent(_physicsManager.Root);
            this.ApplyRaw(_unityObject.transform);
            ConfigureRoot(_unityObject);
            // The assets are parented to the root after ConfigureRoot has run, so anything that
            // hook adds is already in place.
            _representation.Load(EntityManager, CoreAsset, VisualAsset, _unityObject.transform, Game);
            // Runs only on the server, after the representation has loaded.
            if (EntityManager.IsServer)
            {
                OnServerConstructed();
            }
        }

        protected override void OnDestroy()
        {
            _representation.Destroy();
            if (_unityObject != null)
            {
                Object.Destroy(_unityObject);
            }
        }
    }
}
