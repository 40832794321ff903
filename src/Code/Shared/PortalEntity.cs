/*
 * Models one side of a linked portal pair. On construction it looks up the portal definition,
 * takes the other server of the pair as the destination, and reads the pose of the matching
 * PortalAnchor both in this world and in the destination world asset. From the two poses it
 * derives the mapping that carries points, directions and yaw through the portal. It also offers
 * the signed-side and segment-crossing tests that projectiles use. The synced active flag drives
 * the anchor's blocker on every peer; clients also style the frame and create a PortalRenderer,
 * which is destroyed with the entity.
 */
using System;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public class PortalEntity : EntityLogic, IHasGameType
    {
        private SyncVar<byte> _portalId;
        private SyncVar<bool> _active;

        private PortalAnchor _anchor;
        private GameType _game;

        /// <summary>
        /// Pose fields are relative to the world root: position in the root's local space, yaw in
        /// degrees about Y.
        /// </summary>
        private Vector3 _position;
        private float _yaw;
        private Vector2 _size;

        private byte _destServerId;
        private Vector3 _destPosition;
        private float _destYaw;

        private PortalRenderer _renderer;

        public PortalEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        public byte PortalId => _portalId.Value;
        public GameType Game => _game;
        public Vector3 Position => _position;
        public float Yaw => _yaw;
        public Vector2 Size => _size;
        public byte DestServerId => _destServerId;
        public Vector3 DestPosition => _destPosition;
        public float DestYaw => _destYaw;
        public bool IsActive => _active.Value;

        private static Material _beamMaterial;

        private Vector3 _frontNormal;
        private Vector3 _destFrontNormal;
        private Quaternion _rotationDelta;
        private Quaternion _inverseYaw;
        private float _mapYawDelta;
        private Vector2 _halfSize;

        public Vector3 FrontNormal => _frontNormal;
        public Vector3 DestFrontNormal => _destFrontNormal;
        public Quaternion RotationDelta => _rotationDelta;
        public float MapYawDelta => _mapYawDelta;

        /// <summary>
        /// Offset from this portal, turned by RotationDelta, then placed relative to the
        /// destination position.
        /// </summary>
        public Vector3 MapPoint(Vector3 serverLocal)
        {
            return _rotationDelta * (serverLocal - _position) + _destPosition;
        }

        public Vector3 MapDirection(Vector3 direction)
        {
            return _rotationDelta * direction;
        }

        public float MapYaw(float yaw)
        {
            return yaw + _mapYawDelta;
        }

        /// <summary>
        /// Signed distance along the front normal: positive in front, negative behind, zero on the
        /// plane.
        /// </summary>
        public float SideOf(Vector3 serverLocal)
        {
            return Vector3.Dot(serverLocal - _position, _frontNormal);
        }

        /// <summary>
        /// The offset is turned into the portal's own frame, so x runs across it and y up it. For
        /// example, size 4 by 3 with slack 0.5 accepts |x| up to 2.5 and |y| up to 2.
        /// </summary>
        public bool WithinExtents(Vector3 serverLocal, float slack = 0.5f)
        {
            Vector3 offset = _inverseYaw * (serverLocal - _position);
            return Mathf.Abs(offset.x) <= _halfSize.x + slack &&
                   Mathf.Abs(offset.y) <= _halfSize.y + slack;
        }

        /// <summary>
        /// Needs both poses to be read first. The extra 180 degrees makes entering one front mean
        /// leaving the other front: with yaw 0 and destination yaw 90 the delta is 270, which turns
        /// the entering direction (0,0,-1) into (1,0,0), the destination's front normal.
        /// </summary>
        private void RecomputeGeometry()
        {
            _frontNormal = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            _destFrontNormal = Quaternion.Euler(0f, _destYaw, 0f) * Vector3.forward;
            _mapYawDelta = _destYaw + 180f - _yaw;
            _rotationDelta = Quaternion.Euler(0f, _mapYawDelta, 0f);
            _inverseYaw = Quaternion.Euler(0f, -_yaw, 0f);
            _halfSize = _size * 0.5f;
        }

        public bool SegmentCrosses(Vector3 from, Vector3 to, float slack = 0.5f)
        {
            return SegmentCrosses(from, to, out _, slack);
        }

        /// <summary>Earliest crossing along one segment.</summary>
        public static bool TryFindCrossing(EntityManager manager, Vector3 from, Vector3 to, out PortalEntity crossed, out float t)
        {
            crossed = null;
            t = float.MaxValue;

            foreach (PortalEntity portal in manager.GetEntities<PortalEntity>())
            {
                if (!portal.IsActive) continue;

                // Inactive portals are ignored. Strict less-than keeps the first portal found when
                // two crossings share the same t.
                if (portal.SegmentCrosses(from, to, out float segmentT) && segmentT < t)
                {
                    t = segmentT;
                    crossed = portal;
                }
            }

            return crossed != null;
        }

        public bool SegmentCrosses(Vector3 from, Vector3 to, out float t, float slack = 0.5f)
        {
            t = 0f;
            float sideFrom = SideOf(from);
            float sideTo = SideOf(to);
            // There is no crossing when the start lies on the plane or both ends are on the same
            // side. An end exactly on the plane counts as behind, so sideFrom 3 and sideTo 0
            // crosses at t of 1.
            if (sideFrom == 0f || sideFrom > 0f == sideTo > 0f)
                return false;

            // Interpolates the signed distances to where the segment meets the plane; for example,
            // 3 and -1 give t of 0.75.
            t = sideFrom / (sideFrom - sideTo);
            return WithinExtents(Vector3.Lerp(from, to, t), slack);
        }

        public void Initialize(byte portalId)
        {
            _portalId.Value = portalId;
            _active.Value = true;
        }

        public void SetActive(bool active)
        {
            _active.Value = active;
            ApplyBlocker();
        }

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            // ExecuteOnSync reapplies the blocker whenever the active flag arrives by sync,
            // keeping clients in step with SetActive on the server.
            r.BindOnChange(this, ref _active, OnActiveSynced, BindOnChangeFlags.ExecuteOnSync);
        }

        private void OnActiveSynced(bool wasActive)
        {
            ApplyBlocker();
        }

        private void ApplyBlocker()
        {
            if (_anchor != null)
            {
                // The blocker is enabled while the portal is inactive. Until the anchor has been
                // found this does nothing.
                _anchor.Blocker.enabled = !_active.Value;
            }
        }

        protected override void OnConstructed()
        {
            UnityPhysicsManager physics = EntityManager.GetSingleton<UnityPhysicsManager>();

            ServerDirectory.PortalDef portalDef = ServerDirectory.GetPortal(_portalId.Value);
            // The destination is whichever server of the pair this one is not.
            _destServerId = portalDef.ServerA == physics.ServerId ? portalDef.ServerB : portalDef.ServerA;
            _game = ServerDirectory.Get(physics.ServerId).Game;

            _anchor = FindAnchor(physics.Root, _portalId.Value);
            // If either anchor is missing, construction stops here, leaving the geometry, blocker
            // and renderer unset.
            if (_anchor == null) return;

            ReadPose(physics.Root, _anchor.transform, out _position, out _yaw);
            _size = _anchor.Size;

            GameObject destWorldRoot = AddressableCache.GetAssetSync(AddressableNames.WorldOf(ServerDirectory.Get(_destServerId).Game));
            PortalAnchor destAnchor = FindAnchor(destWorldRoot.transform, _portalId.Value);
            if (destAnchor == null) return;

            ReadPose(destWorldRoot.transform, destAnchor.transform, out _destPosition, out _destYaw);

            RecomputeGeometry();

            ApplyBlocker();

            // Rendering is set up only on clients, so _renderer stays null on the server.
            if (!EntityManager.IsServer)
            {
                StyleFrame(_anchor.Frame);
                _renderer = PortalRenderer.Create(this, physics.Root);
            }
        }

        private static PortalAnchor FindAnchor(Transform root, byte id)
        {
            PortalAnchor[] anchors = root.GetComponentsInChildren<PortalAnchor>(true);
            for (int i = 0; i < anchors.Length; i++)
            {
                if (anchors[i].Id == id)
                    return anchors[i];
            }

            Debug.LogError($"No PortalAnchor {id} under {root.name}");
            return null;
        }

        private static void ReadPose(Transform root, Transform anchor, out Vector3 position, out float yaw)
        {
            position = root.InverseTransformPoint(anchor.position);
            yaw = (Quaternion.Inverse(root.rotation) * anchor.rotation).eulerAngles.y;
        }

        private static void StyleFrame(GameObject frame)
        {
            // One material is created on first use and shared by every portal frame.
            if (_beamMaterial == null)
            {
                _beamMaterial = new Material(Shader.Find("Lofi/UnlitFog"));
                _beamMaterial.SetColor("_BaseColor", new Color(0.25f, 0.24f, 0.28f, 1f));
            }

            Renderer[] renderers = frame.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sharedMaterial = _beamMaterial;
                renderers[i].enabled = true;
            }
        }

        protected override void OnDestroy()
        {
            if (_renderer != null)
            {
                UnityEngine.Object.Destroy(_renderer.gameObject);
            }

        }
    }
}
