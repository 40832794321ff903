/*
 * Places decal marks under a world root, either at once or, until the shared Addressables material
 * has loaded, by queueing them for Load to project. Each root gets a ring of 256 projector slots;
 * Project writes the next slot, so once a ring is full the oldest mark is reused. Size, atlas UVs
 * and rotation come from the mark's kind, scale and seed, using SurfaceMarks' rect tables. The
 * first ring creates a Driver object that survives scene loads and calls Tick every frame to fade
 * and disable expired marks. All state is static and shared by every root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace Code.Shared
{
    /// <summary>
    /// Decal pool for impact marks: a fixed ring of DecalProjector components per world root, so nothing
    /// is destroyed during gameplay and old marks are reused. Local to each client.
    /// </summary>
    public static class SurfaceMarkPool
    {
        /// <summary>
        /// Per root, so the 257th mark on one root reuses slot 0 and restarts that slot's timer.
        /// </summary>
        const int Capacity = 256;
        const float HoleSize = 0.12f;
        const float BloodSize = 0.8f;
        const float ScorchSize = 0.6f;
        /// <summary>
        /// Projection box depth, also used by Create to set the pivot.
        /// </summary>
        const float Depth = 0.3f;
        const float DrawDistance = 60f;
        const float StartAngleFade = 60f;
        const float EndAngleFade = 85f;
        // Fully opaque for Lifetime seconds, then a FadeSeconds fade before the projector is disabled.
        const float Lifetime = 60f;
        const float FadeSeconds = 5f;

        /// <summary>
        /// Keyed by the root Transform; a destroyed root compares equal to null, which RingOf uses
        /// to prune it.
        /// </summary>
        static readonly Dictionary<Transform, Ring> _rings = new Dictionary<Transform, Ring>();
        static readonly List<Transform> _deadRoots = new List<Transform>();
        /// <summary>
        /// Marks requested before the material has loaded, replayed by Load.
        /// </summary>
        static readonly List<(Transform root, SurfaceMarks.MarkData data, Vector3 point)> _pending
            = new List<(Transform, SurfaceMarks.MarkData, Vector3)>();
        static Material _material;
        static bool _loading;
        static Driver _driver;

        sealed class Ring
        {
            public readonly DecalProjector[] Projectors = new DecalProjector[Capacity];
            public readonly float[] PlacedAt = new float[Capacity];
            /// <summary>
            /// Slot to write next; it wraps at Capacity, so once the ring is full it always points
            /// at the oldest mark.
            /// </summary>
            public int Next;
        }

        sealed class Driver : MonoBehaviour
        {
            void Update() => Tick(Time.time);
        }

        /// Marks live under `root` so switching worlds hides them with it.
        public static void Place(Transform root, in SurfaceMarks.MarkData data, Vector3 worldPoint)
        {
            if (root == null || data.kind == (byte)SurfaceMark.None)
                return;

            if (_material == null)
            {
                // Load returns at once if a load is already under way, so repeated calls only grow
                // the queue.
                _pending.Add((root, data, worldPoint));
                Load();
                return;
            }
            Project(root, data, worldPoint);
        }

        static async void Load()
        {
            if (_loading)
                return;
            _loading = true;
            _material = await UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<Material>(AddressableNames.ToPath(AddressableName.General__Decals__SurfaceMarks)).Task;
            if (_material != null)
            {
                // Roots destroyed while the material was loading are skipped.
                foreach (var (root, data, point) in _pending)
                    if (root != null)
                        Project(root, data, point);
            }
            // Cleared even when the load returns null, so queued marks are then dropped.
            _pending.Clear();
        }

        static void Project(Transform root, in SurfaceMarks.MarkData data, Vector3 worldPoint)
        {
            var ring = RingOf(root);
            var projector = ring.Projectors[ring.Next];
            if (projector == null)
                ring.Projectors[ring.Next] = projector = Create(root);
            // Time.time is the same clock the Driver passes to Tick.
            ring.PlacedAt[ring.Next] = Time.time;
            ring.Next = (ring.Next + 1) % Capacity;
            projector.enabled = true;
            // The slot may have been fading or disabled, so visibility is reset.
            projector.fadeFactor = 1f;

            var kind = data.kind;
            var normal = data.normal;
            // Steep surfaces count as walls and also get the drip variants.
            var wall = Mathf.Abs(normal.y) < 0.6f;
            var variants = Variants((SurfaceMark) kind, wall);
            // For example, seed 200 with the 7 floor blood rects gives 200 % 7 = 4, the fifth
            // rect.
            var rect = variants[data.seed % variants.Length];

            // scale is a percent (50 to 150 from Make) and seed % 7 adds a 0.85 to 1.15 jitter; a
            // bullet hole with scale 100 and seed 10 gives 0.12 * 1 * (0.85 + 3 * 0.05) = 0.12.
            var baseSize = BaseSize((SurfaceMark) kind) * data.scale * 0.01f * (0.85f + (data.seed % 7) * 0.05f);
            projector.size = new Vector3(baseSize, baseSize * rect.height / rect.width, Depth);
            projector.uvScale = new Vector2(rect.width, rect.height) / SurfaceMarks.AtlasSize;
            // The V bias is flipped because atlas rect y counts from the top; rect y 384, height
            // 16 gives (512 - 384 - 16) / 512.
            projector.uvBias = new Vector2(rect.x, SurfaceMarks.AtlasSize - rect.y - rect.height)
                / SurfaceMarks.AtlasSize;

            // Walls keep world up so drips run downward; floors turn by seed * 137 degrees around
            // the normal.
            var up = wall ? Vector3.up : Quaternion.AngleAxis(data.seed * 137f, normal) * Tangent(normal);
            // The projector sits 0.15 off the surface looking into it; with the pivot at half of
            // Depth the 0.3 box spans 0.15 on either side of the surface.
            projector.transform.SetPositionAndRotation(
                worldPoint + normal * 0.15f,
                Quaternion.LookRotation(-normal, up));
        }

        /// Fully opaque for `Lifetime` seconds after placement, then fades over `FadeSeconds` before the
        /// projector is disabled.
        static void Tick(float now)
        {
            foreach (var ring in _rings.Values)
            {
                for (var i = 0; i < Capacity; i++)
                {
                    var projector = ring.Projectors[i];
                    if (projector == null || !projector.enabled)
                        continue;
                    // Time past Lifetime; placed at 10 and now 72 gives age 2 and fadeFactor 0.6.
                    var age = now - ring.PlacedAt[i] - Lifetime;
                    if (age < 0f)
                        continue;
                    if (age >= FadeSeconds)
                        projector.enabled = false;
                    else
                        projector.fadeFactor = 1f - age / FadeSeconds;
                }
            }
        }

        static Ring RingOf(Transform root)
        {
            if (!_rings.TryGetValue(root, out var ring))
            {
                if (_driver == null)
                {
                    _driver = new GameObject("SurfaceMarks").AddComponent<Driver>();
                    Object.DontDestroyOnLoad(_driver.gameObject);
                }
                // World roots are destroyed without notice to this pool; drop rings whose root is gone.
                foreach (var key in _rings.Keys)
                {
                    if (key == null)
                        _deadRoots.Add(key);
                }
                // Removal happens after enumeration because changing the dictionary while
                // iterating its keys throws.
                foreach (var key in _deadRoots)
                    _rings.Remove(key);
                _deadRoots.Clear();
                ring = _rings[root] = new Ring();
            }
            return ring;
        }

        static DecalProjector Create(Transform root)
        {
            var go = new GameObject("SurfaceMark");
            go.transform.SetParent(root, false);
            var projector = go.AddComponent<DecalProjector>();
            projector.material = _material;
            // Offset along the box's own +Z by half its depth.
            projector.pivot = new Vector3(0f, 0f, Depth / 2f);
            projector.drawDistance = DrawDistance;
            projector.startAngleFade = StartAngleFade;
            projector.endAngleFade = EndAngleFade;
            return projector;
        }

        static RectInt[] Variants(SurfaceMark kind, bool wall)
        {
            switch (kind)
            {
                // Blood and any kind not listed fall here.
                default:
                    return wall ? SurfaceMarks.BloodOnWalls : SurfaceMarks.Blood;
                case SurfaceMark.BulletHole:
                    return SurfaceMarks.Holes;
                case SurfaceMark.Scorch:
                    return SurfaceMarks.Scorch;
            }
        }

        static float BaseSize(SurfaceMark kind)
        {
            switch (kind)
            {
                default: return BloodSize;
                case SurfaceMark.BulletHole: return HoleSize;
                case SurfaceMark.Scorch: return ScorchSize;
            }
        }

        static Vector3 Tangent(Vector3 normal)
        {
            // The reference axis is chosen away from the normal so the cross product never
            // collapses to zero.
            return Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        }
    }
}
