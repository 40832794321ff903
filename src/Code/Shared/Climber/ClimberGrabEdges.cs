/*
 * Works out where a climber can grab. TryFindEdge gathers colliders in a thin capsule along the
 * view ray and turns box and mesh colliders into local edge segments. It keeps the points on those
 * edges that lie within a 6° cone of the view, then returns the one nearest the view direction
 * that a line-of-sight raycast reaches. Edge data is a flat array of triples (start, end, outward
 * bisector): boxes build it on every call, meshes once through a cache. TryFindInteractable is a
 * separate sphere cast that succeeds only on objects carrying an InteractableLink with an
 * Interactable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared.Climber
{
    public static class ClimberGrabEdges
    {
        static readonly int InteractableMask = LayerMask.GetMask("Interactable", "Ragdoll");
        /// <summary>
        /// Holds at most 64 overlaps per query; colliders beyond that are not returned and never
        /// become candidates. This buffer and the candidate list are shared by every call and
        /// refilled each time.
        /// </summary>
        private static readonly Collider[] _overlapResults = new Collider[64];
        private static readonly List<Candidate> _candidates = new List<Candidate>();
        /// <summary>
        /// Keyed by mesh object; nothing here removes entries, so each mesh's edges are computed
        /// once and reused.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3[]> _meshEdgeCache = new Dictionary<Mesh, Vector3[]>();

        public const float GrabDistance = 2f;
        public const float ConeHalfAngleDeg = 6f;
        const float MinNormalAngleDeg = 60f;
        const float SurfaceGrabRadius = 0.1f;

        /// <summary>
        /// Angle is the angle in radians between the view direction and the direction to Point.
        /// </summary>
        struct Candidate
        {
            public Vector3 Point;
            public Vector3 EdgeDirection;
            public Vector3 Bisector;
            public float Angle;
        }

        public static bool TryFindEdge(Vector3 eye, Vector3 lookDir, out Vector3 pointWorld,
            out Vector3 edgeDirectionWorld, out Vector3 bisectorWorld)
        {
            pointWorld = default;
            edgeDirectionWorld = Vector3.right;
            bisectorWorld = Vector3.up;

            float cosCone = Mathf.Cos(ConeHalfAngleDeg * Mathf.Deg2Rad);
            // The capsule radius is the cone's width at full reach, tan(6°) × 2 ≈ 0.21, so the
            // capsule encloses the whole cone out to GrabDistance; cosCone ≈ 0.9945.
            float capsuleRadius = Mathf.Tan(ConeHalfAngleDeg * Mathf.Deg2Rad) * GrabDistance;
            int overlapCount = Physics.OverlapCapsuleNonAlloc(
                eye,
                eye + (lookDir * GrabDistance),
                capsuleRadius,
                _overlapResults,
                GameGeneral.ALL_GROUND_LAYER_MASK,
                QueryTriggerInteraction.Ignore);

            _candidates.Clear();
            for (int overlapIndex = 0; overlapIndex < overlapCount; overlapIndex++)
            {
                Collider collider = _overlapResults[overlapIndex];
                // Only boxes and meshes with a sharedMesh yield segments; other colliders give
                // null and are skipped.
                Vector3[] localSegments = EdgeSegmentsLocal(collider);
                if (localSegments == null)
                    continue;
                Matrix4x4 localToWorld = collider.transform.localToWorldMatrix;
                for (int segmentIndex = 0; segmentIndex < localSegments.Length; segmentIndex += 3)
                {
                    Vector3 a = localToWorld.MultiplyPoint3x4(localSegments[segmentIndex]);
                    Vector3 b = localToWorld.MultiplyPoint3x4(localSegments[segmentIndex + 1]);
                    Vector3 closestPoint = ClosestPointOnSegmentToRay(a, b, eye, lookDir);
                    Vector3 toPoint = closestPoint - eye;
                    float distance = toPoint.magnitude;
                    if (distance < 0.05f || distance > GrabDistance)
                        continue;
                    // Cosine of the angle between the view and the point, correct when lookDir is
                    // unit length; below cosCone the point is outside the cone.
                    float alignment = Vector3.Dot(toPoint, lookDir) / distance;
                    if (alignment < cosCone)
                        continue;
                    // TransformDirection applies only rotation, so the bisector keeps its
                    // direction under scaling before being renormalized.
                    _candidates.Add(new Candidate
                    {
                        Point = closestPoint,
                        EdgeDirection = (b - a).normalized,
                        Bisector = collider.transform.TransformDirection(localSegments[segmentIndex + 2]).normalized,
                        Angle = Mathf.Acos(Mathf.Clamp(alignment, -1f, 1f)),
                    });
                }
            }
            if (_candidates.Count == 0)
                return false;
            // The point most directly in view is tried first.
            _candidates.Sort((x, y) => x.Angle.CompareTo(y.Angle));

            foreach (Candidate candidate in _candidates)
            {
                Vector3 toPoint = candidate.Point - eye;
                float distance = toPoint.magnitude;
                // The ray stops 0.05 short of the point. A hit within 0.25 of the candidate counts
                // as the edge's own surface; a farther hit means something else blocks the view,
                // so the next candidate is tried.
                if (Physics.Raycast(
                    eye,
                    toPoint / distance,
                    out RaycastHit blocker,
                    distance - 0.05f,
                    GameGeneral.ALL_GROUND_LAYER_MASK,
                    QueryTriggerInteraction.Ignore))
                    if ((blocker.point - candidate.Point).magnitude > 0.25f)
                        continue;

                pointWorld = candidate.Point;
                edgeDirectionWorld = candidate.EdgeDirection;
                bisectorWorld = candidate.Bisector;
                return true;
            }
            return false;
        }

        public static bool TryFindInteractable(Vector3 eye, Vector3 lookDir, float reach,
            out Vector3 pointWorld, out Vector3 normalWorld,
            out InteractableLink link, out Collider collider)
        {
            pointWorld = default;
            normalWorld = Vector3.up;
            link = null;
            collider = null;
            if (!Physics.SphereCast(
                eye,
                SurfaceGrabRadius,
                lookDir,
                out RaycastHit hit,
                reach,
                GameGeneral.ALL_GROUND_LAYER_MASK | InteractableMask,
                QueryTriggerInteraction.Ignore))
                return false;
            // Only the first surface hit is examined, so an interactable behind a plain collider
            // is not found. When a link exists but its Interactable is null, false is returned
            // with link still set.
            link = hit.collider.GetComponentInParent<InteractableLink>();
            if (link == null || link.Interactable == null)
                return false;

            pointWorld = hit.point;
            normalWorld = hit.normal;
            collider = hit.collider;
            return true;
        }

        static Vector3[] EdgeSegmentsLocal(Collider collider)
        {
            switch (collider)
            {
                case BoxCollider box:
                    return BoxEdges(box);
                case MeshCollider meshCollider when meshCollider.sharedMesh != null:
                    return MeshEdges(meshCollider.sharedMesh);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds all 12 edges, four per axis; the two corner bits pick the signs along the other
        /// two axes. Example: axis 0, corner 3 gives the x-parallel edge at +y,+z with outward (0,
        /// 0.707, 0.707).
        /// </summary>
        static Vector3[] BoxEdges(BoxCollider box)
        {
            Vector3 center = box.center;
            Vector3 half = box.size * 0.5f;
            Vector3[] result = new Vector3[36];
            int count = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                int perpA = (axis + 1) % 3;
                int perpB = (axis + 2) % 3;
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 from = center;
                    Vector3 to = center;
                    from[axis] -= half[axis];
                    to[axis] += half[axis];
                    float signA = (corner & 1) == 0 ? -1f : 1f;
                    float signB = (corner & 2) == 0 ? -1f : 1f;
                    from[perpA] += signA * half[perpA];
                    to[perpA] += signA * half[perpA];
                    from[perpB] += signB * half[perpB];
                    to[perpB] += signB * half[perpB];
                    Vector3 outward = Vector3.zero;
                    outward[perpA] = signA;
                    outward[perpB] = signB;
                    result[count++] = from;
                    result[count++] = to;
                    result[count++] = outward.normalized;
                }
            }
            return result;
        }

        static Vector3[] MeshEdges(Mesh mesh)
        {
            if (_meshEdgeCache.TryGetValue(mesh, out Vector3[] cached))
                return cached;

            Vector3[] vertices = mesh.vertices;
            int[] indices = mesh.triangles;
            // Welds by exact position: each vertex maps to the first index with the same
            // coordinates, so triangles split at seams still share edge keys.
            int[] welded = new int[vertices.Length];
            Dictionary<Vector3, int> weldMap = new Dictionary<Vector3, int>(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                if (!weldMap.TryGetValue(vertices[i], out int id))
                    weldMap[vertices[i]] = id = i;
                welded[i] = id;
            }

            // Maps each edge to the normal and opposite vertex of the first triangle seen on it;
            // open holds edges with only one triangle so far.
            Dictionary<(int, int), (Vector3 normal, Vector3 opposite)> firstFace = new Dictionary<(int, int), (Vector3, Vector3)>();
            HashSet<(int, int)> open = new HashSet<(int, int)>();
            List<Vector3> result = new List<Vector3>();
            float cosMin = Mathf.Cos(MinNormalAngleDeg * Mathf.Deg2Rad);
            for (int tri = 0; tri < indices.Length; tri += 3)
            {
                int i0 = welded[indices[tri]];
                int i1 = welded[indices[tri + 1]];
                int i2 = welded[indices[tri + 2]];
                Vector3 a = vertices[i0];
                Vector3 b = vertices[i1];
                Vector3 c = vertices[i2];
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // Captures normal but runs only after the Normalize call below, so it reads the
                // unit normal.
                void CollectEdge(int p, int q, Vector3 opposite)
                {
                    (int, int) id = p < q ? (p, q) : (q, p);
                    if (!firstFace.TryGetValue(id, out (Vector3 normal, Vector3 opposite) first))
                    {
                        firstFace[id] = (normal, opposite);
                        open.Add(id);
                        return;
                    }
                    open.Remove(id);
                    // Convexity test: the second face's opposite vertex must lie strictly behind
                    // the first face's plane; a flat or concave fold is skipped.
                    if (Vector3.Dot(first.normal, opposite - vertices[id.Item1]) >= -1e-5f)
                        return;
                    // Normals less than 60° apart (dot above 0.5) are too shallow to grab.
                    // Example: a cube's top (0,1,0) and side (1,0,0) give dot 0, so the edge is
                    // kept with bisector (0.707, 0.707, 0).
                    if (Vector3.Dot(normal, first.normal) > cosMin)
                        return;
                    result.Add(vertices[id.Item1]);
                    result.Add(vertices[id.Item2]);
                    result.Add((normal + first.normal).normalized);
                }
                // Degenerate triangles are skipped before normalizing and add no edges.
                if (normal.sqrMagnitude < 1e-12f)
                    continue;
                normal.Normalize();
                CollectEdge(i0, i1, c);
                CollectEdge(i1, i2, a);
                CollectEdge(i2, i0, b);
            }
            // Border edges, seen by a single face, are kept with that face's normal as bisector.
            foreach ((int i, int j) in open)
            {
                result.Add(vertices[i]);
                result.Add(vertices[j]);
                result.Add(firstFace[(i, j)].normal);
            }
            Vector3[] edges = result.ToArray();
            _meshEdgeCache[mesh] = edges;
            return edges;
        }

        /// <summary>
        /// Returns the point on segment ab closest to the infinite line through origin along dir,
        /// which the formula needs at unit length. Example: a=(-1,1,1), b=(1,1,1), origin 0, dir
        /// (0,0,1) gives c=4, sd=0, sf=-2, df=1, denom=4, t=0.5, point (0,1,1).
        /// </summary>
        static Vector3 ClosestPointOnSegmentToRay(Vector3 a, Vector3 b, Vector3 origin, Vector3 dir)
        {
            Vector3 segment = b - a;
            Vector3 fromOrigin = a - origin;
            float c = Vector3.Dot(segment, segment);
            if (c < 1e-8f)
                return a;
            float sd = Vector3.Dot(segment, dir);
            float sf = Vector3.Dot(fromOrigin, segment);
            float df = Vector3.Dot(fromOrigin, dir);
            float denom = c - (sd * sd);
            // A near-zero denom means the segment is parallel to the line, so its start is used;
            // otherwise t is clamped to the segment ends.
            float t = denom < 1e-8f ? 0f : Mathf.Clamp01(((sd * df) - sf) / denom);
            return a + (segment * t);
        }
    }
}
