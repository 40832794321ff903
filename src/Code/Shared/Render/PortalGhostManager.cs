/*
 * Each frame, every active portal whose destination world is loaded checks the pawns, dropped
 * items and ragdolls of all loaded worlds; any entity inside a box around the portal gets its
 * renderers sectioned by the portal plane. It also gets a stripped clone placed at the mapped pose
 * in the destination world and sectioned by the mapped plane. Consider records what it touched in
 * per-frame sets, and the end of LateUpdate compares those against the persistent dictionaries.
 * Ghosts not touched are destroyed, and sectioned roots not touched are reset. Consider must
 * therefore run for every portal before that cleanup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Code.Shared
{
    // Mirror-camera ghosts and portal sectioning.
    // Scratch state is reused across frames to avoid allocating on every LateUpdate.
    public class PortalGhostManager : MonoBehaviour
    {
        /// <summary>
        /// Largest distance from the portal plane, along its local z and on either side, at which
        /// an entity is still considered.
        /// </summary>
        private const float Band = 2f;
        /// <summary>
        /// Added to each half extent, e.g. a portal of Size (2, 3) accepts local |x| up to 2.5 and
        /// |y| up to 3.
        /// </summary>
        private const float ExtentSlack = 1.5f;
        private static readonly int SectionEnabledId = Shader.PropertyToID("_SectionEnabled");
        private static readonly int SectionPlaneId = Shader.PropertyToID("_SectionPlane");
        private MaterialPropertyBlock _mpb;

        // Ghost root cached per (portal, source visual root); torn down when the pair
        // is no longer considered in a frame, and rebuilt when the source's transform
        // hierarchy changes.
        private readonly Dictionary<(PortalRenderer portal, GameObject root), Ghost> _ghosts = new();
        /// <summary>
        /// SourceBones and GhostBones are gathered in the same hierarchy order from a source and
        /// its clone, so index i pairs a transform with its copy and index 0 is the root.
        /// </summary>
        private class Ghost
        {
            public GameObject Root;
            public Transform[] SourceBones;
            public Transform[] GhostBones;
            public Renderer[] Renderers;
        }
        private readonly Dictionary<GameObject, RendererCache> _rendererCache = new();
        /// <summary>
        /// HierarchyCount is the root's transform.hierarchyCount when Renderers was collected, used
        /// to detect a changed hierarchy.
        /// </summary>
        private class RendererCache
        {
            public int HierarchyCount;
            public Renderer[] Renderers;
        }

        /// <summary>
        /// These two sets are cleared at the start of each LateUpdate and filled by Consider; the
        /// scratch lists exist because entries cannot be removed from a dictionary or set while it
        /// is being enumerated.
        /// </summary>
        private readonly HashSet<(PortalRenderer, GameObject)> _touchedThisFrame = new();
        private readonly HashSet<GameObject> _sliced = new();
        private readonly HashSet<GameObject> _slicedThisFrame = new();
        private readonly List<(PortalRenderer, GameObject)> _staleScratch = new();
        private readonly List<GameObject> _unsliceScratch = new();

        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            // With the global section flag off, renderers that carry no section block value are
            // drawn without a plane.
            Shader.SetGlobalFloat(SectionEnabledId, 0);
            Shader.SetGlobalVector(SectionPlaneId, Vector4.zero);
        }

        private void LateUpdate()
        {
            // Every active portal whose destination world is loaded considers the pawns,
            // dropped items and ragdolls of all worlds; ghosts and sections not touched
            // this frame are removed afterwards.
            _touchedThisFrame.Clear();
            _slicedThisFrame.Clear();
            foreach (var portal in PortalRenderer.All)
            {
                if (portal == null || !portal.Portal.IsActive)
                    continue;
                // Portals into an unloaded world touch nothing this frame, so their ghosts are
                // torn down as stale below.
                if (ClientLogic.GetWorld(portal.Portal.DestServerId)?.Manager == null)
                    continue;

                foreach (var world in ClientLogic.Worlds)
                {
                    if (world.Manager == null)
                        continue;

                    foreach (var pawn in world.Manager.GetEntities<BasePlayablePawnLogic>())
                        Consider(portal, pawn.UnityObject);
                    foreach (var item in world.Manager.GetEntities<DroppedItemEntity>())
                        Consider(portal, item.UnityObject);
                    foreach (var ragdoll in world.Manager.GetEntities<BaseHumanoidRagdollEntity>())
                        Consider(portal, ragdoll.CoreAddressable.GameObject);
                }
            }

            _staleScratch.Clear();
            foreach (var (key, ghost) in _ghosts)
            {
                if (_touchedThisFrame.Contains(key))
                    continue;
                _staleScratch.Add(key);
            }
            foreach (var key in _staleScratch)
            {
                // Destroy is deferred by Unity, but the key is dropped right away, so a later
                // Consider builds a new ghost.
                Destroy(_ghosts[key].Root);
                _ghosts.Remove(key);
            }

            _unsliceScratch.Clear();
            foreach (var root in _sliced)
            {
                if (!_slicedThisFrame.Contains(root))
                    _unsliceScratch.Add(root);
            }
            foreach (var root in _unsliceScratch)
            {
                _sliced.Remove(root);
                // A destroyed root compares equal to null; its section reset is skipped but its
                // cache entry is still removed.
                if (root != null)
                    SetSection(GetRenderers(root), false, Vector4.zero);
                _rendererCache.Remove(root);
            }
        }

        // GetComponentsInChildren allocates per call, so renderer lists are cached per
        // root; a change of transform.hierarchyCount (visuals swapped) invalidates the entry.
        private Renderer[] GetRenderers(GameObject root)
        {
            // Reading hierarchyCount is cheap compared to rescanning, so it serves as the cache
            // check on every call.
            var hierarchyCount = root.transform.hierarchyCount;
            if (!_rendererCache.TryGetValue(root, out var cache) || cache.HierarchyCount != hierarchyCount)
            {
                cache = new RendererCache
                {
                    HierarchyCount = hierarchyCount,
                    Renderers = root.GetComponentsInChildren<Renderer>(),
                };
                _rendererCache[root] = cache;
            }
            return cache.Renderers;
        }

        private void Consider(PortalRenderer portal, GameObject visualRoot)
        {
            // A destroyed or inactive root returns before touching anything, so its ghost and
            // section are cleared at the end of the frame.
            if (visualRoot == null || !visualRoot.activeInHierarchy)
                return;

            var info = portal.Portal;
            var planePos = portal.transform.position;
            // entity position in the portal's local space
            var posLocal = Quaternion.Inverse(portal.transform.rotation) * (visualRoot.transform.position - planePos);

            // Example: with Size (2, 2), an entity at local (1, 0.5, -1.2) passes, since 1.2 <= 2
            // and 1 and 0.5 are both <= 2.5.
            if (Mathf.Abs(posLocal.z) > Band ||
                Mathf.Abs(posLocal.x) > info.Size.x / 2 + ExtentSlack ||
                Mathf.Abs(posLocal.y) > info.Size.y / 2 + ExtentSlack)
                return;

            // Mathf.Sign returns 1 for zero, so an entity exactly on the plane is treated as being
            // on the front side.
            var side = Mathf.Sign(posLocal.z);
            var normal = portal.transform.forward * side;
            // With w = -dot(planePos, normal), dot(normal, p) + w is the signed distance of p from
            // the plane, positive on the entity's side.
            var plane = new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(planePos, normal));
            var renderers = GetRenderers(visualRoot);
            SetSection(renderers, true, plane);
            _sliced.Add(visualRoot);
            _slicedThisFrame.Add(visualRoot);

            var key = (portal, visualRoot);
            // The ghost is rebuilt if it is missing, if its root was destroyed, or if the source's
            // transform count no longer matches the bone list captured at build time.
            if (!_ghosts.TryGetValue(key, out var ghost) || ghost.Root == null
                || ghost.SourceBones.Length != visualRoot.transform.hierarchyCount)
            {
                if (ghost != null && ghost.Root != null)
                    Destroy(ghost.Root);
                ghost = BuildGhost(visualRoot, portal.Portal.DestServerId);
                _ghosts[key] = ghost;
            }
            _touchedThisFrame.Add(key);

            // The root takes the mapped world pose; the loop then copies only local poses, so the
            // ghost follows the source's animation without having any simulation of its own.
            ghost.Root.transform.SetPositionAndRotation(
                portal.MapPointToDest(visualRoot.transform.position),
                info.RotationDelta * visualRoot.transform.rotation);
            for (var i = 1; i < ghost.SourceBones.Length; i++)
            {
                if (ghost.SourceBones[i] == null || ghost.GhostBones[i] == null)
                    continue;
                ghost.GhostBones[i].SetLocalPositionAndRotation(ghost.SourceBones[i].localPosition, ghost.SourceBones[i].localRotation);
            }

            // The ghost is sectioned by the remapped plane on the destination side.
            var destPlanePos = portal.MapPointToDest(planePos);
            // The normal is negated before mapping, so once mapped the ghost's plane faces the
            // opposite way from the source's plane.
            var destNormal = portal.MapDirectionToDest(-normal);
            var ghostPlane = new Vector4(destNormal.x, destNormal.y, destNormal.z, -Vector3.Dot(destPlanePos, destNormal));
            SetSection(ghost.Renderers, true, ghostPlane);
        }

        // Clone the entity's visuals into a standalone, non-simulating object in the
        // destination world; the mirror camera photographs this rather than the live
        // (other-side) pawn.
        private Ghost BuildGhost(GameObject visualRoot, byte destServerId)
        {
            // Instantiate copies the whole hierarchy and all its components; because Destroy is
            // deferred, the later GetComponentsInChildren calls still see the same transforms in
            // the same order as the source.
            var ghost = Instantiate(visualRoot);
            ghost.name = visualRoot.name + "_Ghost";

            // Only behaviours, physics, animation and audio components are removed; transforms and
            // renderers stay, so the clone keeps its look and follows the copied bone poses.
            foreach (var behaviour in ghost.GetComponentsInChildren<MonoBehaviour>(true))
                Destroy(behaviour);
            foreach (var collider in ghost.GetComponentsInChildren<Collider>(true))
                Destroy(collider);
            foreach (var joint in ghost.GetComponentsInChildren<Joint>(true))
                Destroy(joint);
            foreach (var rb in ghost.GetComponentsInChildren<Rigidbody>(true))
                Destroy(rb);
            foreach (var animator in ghost.GetComponentsInChildren<Animator>(true))
                Destroy(animator);
            foreach (var controller in ghost.GetComponentsInChildren<CharacterController>(true))
                Destroy(controller);
            foreach (var audio in ghost.GetComponentsInChildren<AudioSource>(true))
                Destroy(audio);
            foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            // The clone is moved to the default layer and tagged with the destination world's
            // rendering bit.
            GameObjectLayers.SetRecursive(ghost, GameObjectLayers.Default);
            WorldRenderingLayers.Tag(ghost, WorldRenderingLayers.WorldBit(destServerId)); // rendered with the destination world

            return new Ghost
            {
                Root = ghost,
                SourceBones = visualRoot.GetComponentsInChildren<Transform>(true),
                GhostBones = ghost.GetComponentsInChildren<Transform>(true),
                Renderers = ghost.GetComponentsInChildren<Renderer>(true),
            };
        }

        /// <summary>
        /// The same method also resets sections, being called with enabled false and a zero plane.
        /// </summary>
        private void SetSection(Renderer[] renderers, bool enabled, Vector4 plane)
        {
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                    continue;
                // Each call writes the complete section state into the renderer's
                // property block, keeping its other block values.
                renderer.GetPropertyBlock(_mpb);
                _mpb.SetFloat(SectionEnabledId, enabled ? 1 : 0);
                _mpb.SetVector(SectionPlaneId, plane);
                renderer.SetPropertyBlock(_mpb);
            }
        }
    }
}
