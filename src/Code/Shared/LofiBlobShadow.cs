/*
 * Draws a cheap fake shadow: each instance owns a hidden flat quad that, every late update, is
 * dropped onto the ground below the object, tilted to the surface normal and faded with height.
 * All instances share one quad mesh and one material, which EnsureShared creates lazily from a
 * hidden shader; if that shader is not found, Awake disables the component. Per-instance fade goes
 * through a MaterialPropertyBlock, so the shared material itself is never edited. AttachTo adds or
 * reuses the component and sets its peak opacity, which works even after Awake because LateUpdate
 * reads the field every frame.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Code.Shared
{
    public sealed class LofiBlobShadow : MonoBehaviour
    {
        [SerializeField] private float _radius = 0.6f;
        [SerializeField] private float _maxAlpha = 0.75f;
        [SerializeField] private float _maxRayDistance = 5f;
        [SerializeField] private LayerMask _groundMask;
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// Static, so one mesh and one material serve every shadow instance; EnsureShared fills
        /// them once.
        /// </summary>
        private static Mesh _quad;
        private static Material _material;

        private Transform _blob;
        private MeshRenderer _renderer;
        private MaterialPropertyBlock _mpb;

        public static void AttachTo(GameObject root, float maxAlpha)
        {
            if (root == null)
                return;
            var shadow = root.GetComponent<LofiBlobShadow>();
            if (shadow == null)
                shadow = root.AddComponent<LofiBlobShadow>();
            // A reused component keeps its radius, ray length and mask; only the opacity is
            // overwritten.
            shadow._maxAlpha = maxAlpha;
        }

        private void Awake()
        {
            // A mask of zero, the serialized default, would make the raycast hit nothing, so it
            // falls back to the shared ground layers.
            if (_groundMask.value == 0)
                _groundMask = (LayerMask)GameGeneral.ALL_GROUND_LAYER_MASK;
            EnsureShared();
            if (_material == null)
            {
                enabled = false;
                return;
            }

            // The blob is a separate root object, not a child, so the owner's scale and rotation
            // do not distort it; with HideAndDontSave it is not cleaned up with the scene, which
            // is why OnDestroy destroys it.
            var blob = new GameObject("LofiBlobShadow") { hideFlags = HideFlags.HideAndDontSave };
            _blob = blob.transform;
            var mf = blob.AddComponent<MeshFilter>();
            mf.sharedMesh = _quad;
            _renderer = blob.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _mpb = new MaterialPropertyBlock();
        }

        private void OnDisable()
        {
            if (_renderer != null)
                _renderer.enabled = false;
        }

        private void OnDestroy()
        {
            if (_blob != null)
                Destroy(_blob.gameObject);
        }

        private void LateUpdate()
        {
            float maxAlpha = _maxAlpha;
            // Near-zero opacity hides the blob and skips the raycast entirely.
            if (maxAlpha <= 0.001f)
            {
                _renderer.enabled = false;
                return;
            }

            // The ray starts 0.1 above the pivot, so a pivot resting on or slightly inside the
            // ground still finds it.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out var hit,
                    _maxRayDistance, _groundMask, QueryTriggerInteraction.Ignore))
            {
                _renderer.enabled = false;
                return;
            }

            _renderer.enabled = true;
            // Lifted 0.02 along the normal so the quad does not z-fight with the ground it lies
            // on.
            _blob.position = hit.point + hit.normal * 0.02f;
            _blob.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
            // The mesh is one unit wide, so an X and Z scale of 2r gives a diameter of 2r; Y scale
            // has no effect on a flat quad.
            _blob.localScale = new Vector3(_radius * 2f, 1f, _radius * 2f);

            // The fade is linear in ray length, and that length includes the 0.1 start offset:
            // with a max distance of 5 and a hit 2 away, falloff is 0.6, so a max alpha of 0.75
            // becomes 0.45.
            float falloff = 1f - hit.distance / _maxRayDistance;
            _mpb.SetFloat(AlphaId, maxAlpha * falloff);
            _renderer.SetPropertyBlock(_mpb);
        }

        private static void EnsureShared()
        {
            if (_material == null)
            {
                var shader = Shader.Find("Hidden/LofiBlobShadow");
                if (shader != null)
                    _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }

            if (_quad == null)
            {
                _quad = new Mesh { name = "LofiBlobQuad" };
                // A unit quad in the XZ plane centred on the origin; triangles 0,1,2 and 0,2,3 are
                // clockwise seen from above, which Unity treats as front-facing, so the quad faces
                // +Y.
                _quad.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f),
                    new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, -0.5f),
                };
                _quad.uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f),
                    new Vector2(1f, 0f),
                };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.RecalculateBounds();
            }
        }
    }
}
