// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering, UnityEngine.Rendering.Universal): they hold the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Rendering types keep whatever is set on them, in fields or in per-object dictionaries keyed
    /// by shader property id, and draw nothing. The only results worked out on the CPU are mesh and
    /// renderer bounds, camera projection and view matrices, oblique clipping and frustum culling.
    /// </summary>
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum FilterMode { Point, Bilinear }

    public struct RenderingLayerMask
    {
        public uint value;
        public static explicit operator RenderingLayerMask(uint mask) => new RenderingLayerMask { value = mask };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> _globals = new Dictionary<int, object>();

        /// <summary>
        /// Any name gives a new Shader here, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => _globals[nameID] = value;
    }

    public class Material : Object
    {
        Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<int, object>(source._values);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        protected override Object CloneObject() => new Material(this);

        T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;
        /// <summary>
        /// True only once a value has been set for that id, whereas Unity answers from the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureOffset(int nameID, Vector2 value) => _values[-nameID] = value;
        public Vector2 GetTextureOffset(int nameID) => Get<Vector2>(-nameID);
        public void SetTextureScale(int nameID, Vector2 value) => _values[nameID << 16] = value;
        public Vector2 GetTextureScale(int nameID) => _values.TryGetValue(nameID << 16, out var v) ? (Vector2)v : new Vector2(1f, 1f);
        /// <summary>
        /// Both methods do nothing here; in Unity they set the tag and turn on the shader keyword.
        /// </summary>
        public void SetOverrideTag(string tag, string val) { }
        public void EnableKeyword(string keyword) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void Clear() => _values.Clear();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other._values) _values[kv.Key] = kv.Value; }
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing here, where Unity uploads the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Does nothing, where Unity frees the texture's GPU memory; the constructor also ignores
        /// depth and format.
        /// </summary>
        public void Release() { }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        /// <summary>
        /// These getters hand out the stored arrays themselves, while Unity's return copies, so
        /// changing a returned array here changes the mesh; setting triangles also leaves bounds as
        /// they were, where Unity recalculates them.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Vector2[] uv2 { get; set; } = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }

        protected override Object CloneObject()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.vertices = (Vector3[])vertices.Clone();
            copy.triangles = (int[])triangles.Clone();
            copy.uv = (Vector2[])uv.Clone();
            copy.uv2 = (Vector2[])uv2.Clone();
            copy.boneWeights = (BoneWeight[])boneWeights.Clone();
            return copy;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh counts, so a SkinnedMeshRenderer or a renderer with no
                // MeshFilter gets a zero-size box at its transform's position, unlike Unity, which
                // bounds whatever the renderer draws.
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                var m = transform.localToWorldMatrix;
                var center = m.MultiplyPoint3x4(local.center);
                var e = local.extents;
                var extents = new Vector3(
                    Mathf.Abs(m[0, 0] * e.x) + Mathf.Abs(m[0, 1] * e.y) + Mathf.Abs(m[0, 2] * e.z),
                    Mathf.Abs(m[1, 0] * e.x) + Mathf.Abs(m[1, 1] * e.y) + Mathf.Abs(m[1, 2] * e.z),
                    Mathf.Abs(m[2, 0] * e.x) + Mathf.Abs(m[2, 1] * e.y) + Mathf.Abs(m[2, 2] * e.z));
                return new Bounds(center, extents * 2f);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => _blocks[materialIndex] = properties?.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var block) && block != null) properties.CopyFrom(block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Positions change only through the calls below; unlike Unity, moving the object adds no
        /// points and emitting is never consulted.
        /// </summary>
        readonly List<Vector3> _positions = new List<Vector3>();

        public bool emitting { get; set; } = true;
        public int positionCount => _positions.Count;
        public void Clear() => _positions.Clear();
        public void AddPositions(Vector3[] positions) => _positions.AddRange(positions);

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Count);
            _positions.CopyTo(0, positions, 0, n);
            return n;
        }

        public void SetPositions(Vector3[] positions)
        {
            _positions.Clear();
            _positions.AddRange(positions);
        }
    }

    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { }
    public class Terrain : Behaviour
    {
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        float? _aspect;
        Matrix4x4? _projection;

        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        public void ResetProjectionMatrix() => _projection = null;

        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            var m = projectionMatrix;
            var inv = m.inverse;
            float[] corner = { Mathf.Sign(clipPlane.x), Mathf.Sign(clipPlane.y), 1f, 1f }, q = new float[4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) q[r] += inv[r, c] * corner[c];
            float scale = 2f / (clipPlane.x * q[0] + clipPlane.y * q[1] + clipPlane.z * q[2] + clipPlane.w * q[3]);
            m[2] = clipPlane.x * scale - m[3];
            m[6] = clipPlane.y * scale - m[7];
            m[10] = clipPlane.z * scale - m[11];
            m[14] = clipPlane.w * scale - m[15];
            return m;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
                float d = m[3, 3] + sign * m[row, 3];
                float len = n.magnitude;
                planes[i] = new Plane { normal = n / len, distance = d / len };
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var e = bounds.extents;
                float r = e.x * Mathf.Abs(p.normal.x) + e.y * Mathf.Abs(p.normal.y) + e.z * Mathf.Abs(p.normal.z);
                if (Vector3.Dot(p.normal, bounds.center) + p.distance < -r) return false;
            }
            return true;
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Handlers are dropped on add, so they never run, while Unity calls them before each
        /// camera renders in a scriptable pipeline.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering { add { } remove { } }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; }
        public float fadeFactor { get; set; } = 1f;
        public float drawDistance { get; set; } = 1000f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 uvBias { get; set; }
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public RenderingLayerMask renderingLayers { get; set; }
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light) =>
            light.GetComponent<UniversalAdditionalLightData>() ?? light.gameObject.AddComponent<UniversalAdditionalLightData>();
    }
}
