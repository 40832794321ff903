using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// One per visible portal. Renders the live portal camera into its surface through an oblique near-clip
    /// plane, and reports which side of the surface something is on.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class PortalRenderer : MonoBehaviour
    {
        /// <summary>
        /// Beyond this distance from the main camera the portal camera is switched off and nothing
        /// is rendered into the surface.
        /// </summary>
        const float MaxRenderDistance = 60f;
        const float FarClip = 2000f;
        /// <summary>
        /// The surface is this much larger than the portal in both width and height, so its edges
        /// overlap the opening.
        /// </summary>
        const float EdgeTuck = 0.1f;
        /// <summary>
        /// Instances join this list in Build and leave it in OnDestroy.
        /// </summary>
        public static readonly List<PortalRenderer> All = new List<PortalRenderer>();
        static readonly int PortalRTId = Shader.PropertyToID("_PortalRT");
        /// <summary>
        /// One buffer is shared by every instance, so the frustum test in LateUpdate allocates
        /// nothing.
        /// </summary>
        static readonly Plane[] _frustumPlanes = new Plane[6];

        public PortalEntity Portal { get; private set; }
        public Transform SourceRoot { get; private set; }
        public Transform DestRoot => ClientLogic.GetWorld(Portal.DestServerId)?.Root;
        public Renderer SurfaceRenderer { get; private set; }
        public bool RenderedThisFrame { get; private set; }

        bool DestReady => ClientLogic.GetWorld(Portal.DestServerId)?.Manager != null;
        public bool LinkAlive => Portal.IsActive && DestReady && DestRoot != null;

        Camera _portalCamera;
        PortalCameraTag _cameraTag;
        RenderTexture _rt;
        Material _surfaceMaterial;

        public static PortalRenderer Create(PortalEntity portal, Transform sourceRoot)
        {
            var go = new GameObject($"Portal_{portal.Id}");
            go.transform.SetParent(sourceRoot);
            go.transform.localPosition = portal.Position;
            go.transform.localRotation = Quaternion.Euler(0f, portal.Yaw, 0f);
            var pr = go.AddComponent<PortalRenderer>();
            pr.Portal = portal;
            pr.SourceRoot = sourceRoot;
            pr.Build();
            return pr;
        }

        void Build()
        {
            var size = Portal.Size;

            var surface = GameObject.CreatePrimitive(PrimitiveType.Cube);
            surface.name = "Surface";
            // Portal cameras cull this layer, so they never see a portal surface.
            surface.layer = LayerMask.NameToLayer("Portal");
            surface.transform.SetParent(transform, false);
            surface.transform.localScale = new Vector3(size.x + EdgeTuck, size.y + EdgeTuck, 0.02f);
            SurfaceRenderer = surface.GetComponent<Renderer>();
            SurfaceRenderer.sharedMaterial = new Material(Shader.Find("Hidden/PortalSurface"));
            SurfaceRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _surfaceMaterial = SurfaceRenderer.sharedMaterial;
            // The detector is a trigger.
            surface.GetComponent<Collider>().isTrigger = true;
            surface.AddComponent<PortalSurfaceLink>().Owner = this;

            var camGo = new GameObject("PortalCamera");
            camGo.transform.SetParent(transform, false);
            _portalCamera = camGo.AddComponent<Camera>();

            _portalCamera.enabled = false;
            // Renders before the main camera, which then shows the result on the surface.
            _portalCamera.depth = -10;
            var destGame = ClientLogic.GetWorld(Portal.DestServerId).Game;
            // Climber destinations get a far clip of 110 instead of FarClip.
            _portalCamera.farClipPlane = destGame == GameType.Climber ? 110f : FarClip;
            // A portal camera doesn't render other portals, so its surface is never in its own view.
            _portalCamera.cullingMask &= ~LayerMask.GetMask("Portal");
            _cameraTag = camGo.AddComponent<PortalCameraTag>();
            _cameraTag.StyleId = (byte)destGame;
            camGo.AddComponent<Skybox>().material = ClientLogic.GetWorld(Portal.DestServerId)?.SkyboxMaterial;

            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
            if (_surfaceMaterial != null)
                Destroy(_surfaceMaterial);
            // The camera is unparented in PositionCamera, so destroying this object would not take
            // it along; it has to be destroyed explicitly.
            if (_portalCamera != null)
                Destroy(_portalCamera.gameObject);
        }

        // LateUpdate: the main camera's transform is final by now.
        void LateUpdate()
        {
            var main = PersistentCameraController.Camera;
            // Cleared before every early return, so it is true only on frames that reach the end.
            RenderedThisFrame = false;

            var alive = LinkAlive;
            // A dead link hides the surface entirely rather than showing a stale texture.
            SurfaceRenderer.enabled = alive;
            if (!alive || main == null)
            {
                _portalCamera.enabled = false;
                return;
            }

            // The distance check comes first because it is cheaper than building the frustum
            // planes.
            if (Vector3.Distance(main.transform.position, transform.position) > MaxRenderDistance)
            {
                _portalCamera.enabled = false;
                return;
            }

            GeometryUtility.CalculateFrustumPlanes(main, _frustumPlanes);
            // These bounds include the thickness set by the previous frame's FitSurfaceToCamera.
            if (!GeometryUtility.TestPlanesAABB(_frustumPlanes, SurfaceRenderer.bounds))
            {
                _portalCamera.enabled = false;
                return;
            }

            FitSurfaceToCamera(main);
            EnsureRenderTexture();
            PositionCamera(main);
            _portalCamera.enabled = true;
            RenderedThisFrame = true;
        }

        void EnsureRenderTexture()
        {
            // The texture is rebuilt only when the screen size changes. Every rebuild must rebind
            // both the camera target and the material property.
            if (_rt != null && _rt.width == Screen.width && _rt.height == Screen.height)
                return;
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
            _rt = new RenderTexture(Screen.width, Screen.height, 32, RenderTextureFormat.Default);
            _portalCamera.targetTexture = _rt;
            _surfaceMaterial.SetTexture(PortalRTId, _rt);
        }

        // Thickens the surface toward the camera's side by the near-plane corner distance, so the near plane
        // never cuts into it while the camera passes through.
        void FitSurfaceToCamera(Camera mainCamera)
        {
            var halfV = mainCamera.nearClipPlane * Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // This is the distance to a near-plane corner. For example, near 0.3, fov 60 and
            // aspect 16/9 give halfV ≈ 0.173 and a corner at (0.308, 0.173, 0.3), so near ≈ 0.46.
            var near = new Vector3(halfV * mainCamera.aspect, halfV, mainCamera.nearClipPlane).magnitude;
            var side = Portal.SideOf(mainCamera.transform.position - SourceRoot.position);
            var t = SurfaceRenderer.transform;
            t.localScale = new Vector3(Portal.Size.x + EdgeTuck, Portal.Size.y + EdgeTuck, near);
            // Shifting by half the thickness keeps one face on the portal plane. The slab extends
            // to one side, picked by the sign of side, and Mathf.Sign(0) counts as positive.
            t.localPosition = new Vector3(0f, 0f, -Mathf.Sign(side) * near / 2f);
        }

        public float SideOfSource(Vector3 world) => Portal.SideOf(world - SourceRoot.position);

        public Vector3 MapPointToDest(Vector3 world) =>
            DestRoot.position + Portal.MapPoint(world - SourceRoot.position);

        /// Maps a source-world direction into the destination world.
        public Vector3 MapDirectionToDest(Vector3 direction) => Portal.MapDirection(direction);

        /// Does the segment cross the portal surface? `crossPoint` is where, in source-world space.
        public bool TrySegmentCross(Vector3 from, Vector3 to, out Vector3 crossPoint)
        {
            crossPoint = default;
            if (DestRoot == null)
                return false;
            var a = from - SourceRoot.position;
            var b = to - SourceRoot.position;
            if (!Portal.SegmentCrosses(a, b, out var t, 0.3f))
                return false;
            // The crossing is interpolated in root-relative space, then moved back to world space.
            crossPoint = SourceRoot.position + Vector3.Lerp(a, b, t);
            return true;
        }

        void PositionCamera(Camera mainCamera)
        {
            // The camera is detached so that its world pose is set directly, independent of the
            // portal's transform.
            _portalCamera.transform.SetParent(null, false);
            _portalCamera.transform.SetPositionAndRotation(
                MapPointToDest(mainCamera.transform.position),
                Portal.RotationDelta * mainCamera.transform.rotation);

            _portalCamera.fieldOfView = mainCamera.fieldOfView;
            _portalCamera.aspect = mainCamera.aspect;

            var enterNormal = Portal.DestFrontNormal;
            var enterPoint = DestRoot.position + Portal.DestPosition;
            if (Vector3.Dot(enterNormal, _portalCamera.transform.position - enterPoint) > 0)
                enterNormal = -enterNormal;
            // The camera's distance from the destination surface plane.
            var bias = Mathf.Abs(Vector3.Dot(_portalCamera.transform.position - enterPoint, enterNormal));

            // Clears any oblique matrix left from the previous frame before the branch decides
            // whether to set a new one.
            _portalCamera.ResetProjectionMatrix();
            // Restored on every path, not just the oblique one.
            _portalCamera.nearClipPlane = mainCamera.nearClipPlane;
            // Too close to the surface the oblique projection degenerates, so it's only used once the camera
            // is clear of it.
            if (bias > 0.06f)
            {
                // The plane is pulled 5 mm toward the camera so geometry lying exactly on the
                // surface isn't clipped.
                var point = enterPoint + enterNormal * -0.005f;
                var worldToCam = _portalCamera.worldToCameraMatrix;
                var cameraSpacePos = worldToCam.MultiplyPoint(point);
                var cameraSpaceNormal = worldToCam.MultiplyVector(enterNormal).normalized;
                // The w component places the camera-space plane through point.
                var clipPlaneVec = new Vector4(
                    cameraSpaceNormal.x,
                    cameraSpaceNormal.y,
                    cameraSpaceNormal.z,
                    -Vector3.Dot(cameraSpacePos, cameraSpaceNormal)
                );
                _portalCamera.projectionMatrix = _portalCamera.CalculateObliqueMatrix(clipPlaneVec);
            }
            else
            {
                // Clip at the surface with a plain near plane instead.
                _portalCamera.nearClipPlane = Mathf.Max(0.02f, bias);
            }
        }
    }

    /// <summary>
    /// Resolves a hit on a portal surface back to its PortalRenderer.
    /// </summary>
    public class PortalSurfaceLink : MonoBehaviour
    {
        public PortalRenderer Owner;
    }
}
