// Stand-in for the shape math under Unity's 3D physics (PhysX's part in UnityEngine): closest points, sweeps and penetration
// of the shapes colliders and queries take (a sphere, a capsule, a box).
using System.Collections.Generic;

namespace UnityEngine
{
    // A shape in world space: a segment grown by a radius (a point when A == B: a ray or a sphere), or a box (center A).
    internal struct Shape
    {
        public bool Box;
        public Vector3 A, B, X, Y, Z, Half;
        public float Radius;

        public static Shape Segment(Vector3 a, Vector3 b, float radius) => new Shape { A = a, B = b, Radius = radius };

        public static Shape Capsule(Vector3 center, Vector3 axis, float radius, float height)
        {
            Vector3 half = axis * Mathf.Max(height / 2f - radius, 0f);
            return Segment(center - half, center + half, radius);
        }

        public static Shape Cuboid(Vector3 center, Quaternion rotation, Vector3 half) => new Shape
        {
            Box = true, A = center, B = center, X = rotation * Vector3.right, Y = rotation * Vector3.up, Z = rotation * Vector3.forward,
            Half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z))
        };

        public Vector3 Center => (A + B) * 0.5f;
        public float Bound => Box ? Half.magnitude : (B - A).magnitude * 0.5f + Radius;

        public Shape Moved(Vector3 offset)
        {
            Shape s = this;
            s.A += offset;
            s.B += offset;
            return s;
        }

        public Vector3 ClampToBox(Vector3 p)
        {
            Vector3 d = p - A;
            return A + X * Mathf.Clamp(Vector3.Dot(d, X), -Half.x, Half.x) + Y * Mathf.Clamp(Vector3.Dot(d, Y), -Half.y, Half.y)
                   + Z * Mathf.Clamp(Vector3.Dot(d, Z), -Half.z, Half.z);
        }

        // The farthest reach of the shape along a direction.
        public float Support(Vector3 d) => Box
            ? Vector3.Dot(A, d) + Half.x * Mathf.Abs(Vector3.Dot(X, d)) + Half.y * Mathf.Abs(Vector3.Dot(Y, d)) + Half.z * Mathf.Abs(Vector3.Dot(Z, d))
            : Mathf.Max(Vector3.Dot(A, d), Vector3.Dot(B, d)) + Radius;

        // The middle of the box's face, edge or corner farthest along a direction.
        public Vector3 Middle(Vector3 d) => A + X * (Half.x * Side(X, d)) + Y * (Half.y * Side(Y, d)) + Z * (Half.z * Side(Z, d));

        static float Side(Vector3 axis, Vector3 d)
        {
            float k = Vector3.Dot(axis, d);
            return k > 1e-3f ? 1f : k < -1e-3f ? -1f : 0f;
        }

        public Vector3[] Axes => Box ? new[] { X, Y, Z } : (B - A).sqrMagnitude > 1e-10f ? new[] { B - A } : new Vector3[0];

        public void Edge(int i, out Vector3 a, out Vector3 b)
        {
            Vector3[] axes = { X * Half.x, Y * Half.y, Z * Half.z };
            Vector3 along = axes[i / 4], side = axes[(i / 4 + 1) % 3] * ((i & 1) == 0 ? -1f : 1f), up = axes[(i / 4 + 2) % 3] * ((i & 2) == 0 ? -1f : 1f);
            a = A - along + side + up;
            b = A + along + side + up;
        }
    }

    internal static class ShapeMath
    {
        // Two shapes closer than this touch; a sweep stops half of it short.
        public const float Contact = 1e-3f;

        // The closest points of the two shapes' cores (the segment or the box before the radius).
        public static void Closest(in Shape s, in Shape t, out Vector3 ps, out Vector3 pt)
        {
            if (!s.Box && !t.Box) SegmentSegment(s.A, s.B, t.A, t.B, out ps, out pt);
            else if (!s.Box) SegmentBox(s.A, s.B, t, out ps, out pt);
            else if (!t.Box) SegmentBox(t.A, t.B, s, out pt, out ps);
            else
            {
                // Two boxes: one of the closest points lies on an edge of one of them.
                float best = float.MaxValue;
                ps = s.A;
                pt = t.A;
                for (int i = 0; i < 24; i++)
                {
                    Shape box = i < 12 ? s : t, other = i < 12 ? t : s;
                    box.Edge(i % 12, out Vector3 a, out Vector3 b);
                    SegmentBox(a, b, other, out Vector3 pe, out Vector3 po);
                    float d = (pe - po).sqrMagnitude;
                    if (d >= best) continue;
                    best = d;
                    ps = i < 12 ? pe : po;
                    pt = i < 12 ? po : pe;
                }
            }
        }

        // The distance between the surfaces (negative when they overlap), the normal from t to s and the point on t.
        public static float Gap(in Shape s, in Shape t, out Vector3 normal, out Vector3 point)
        {
            Closest(s, t, out Vector3 ps, out Vector3 pt);
            Vector3 d = ps - pt;
            float length = d.magnitude;
            normal = length > 1e-5f ? d / length : Vector3.zero;
            point = pt + normal * t.Radius;
            return normal == Vector3.zero ? -s.Radius - t.Radius - Contact : length - s.Radius - t.Radius;
        }

        // How far s moves along the unit direction before it touches t: conservative advancement (each step at most the gap over
        // the closing speed, the distance between convex shapes being convex along the way). A start deeper than overlap is reported.
        public static bool Sweep(in Shape s, Vector3 direction, float maxDistance, in Shape t, float overlap,
            out float distance, out Vector3 point, out Vector3 normal, out bool startOverlap)
        {
            distance = 0f;
            startOverlap = false;
            point = normal = Vector3.zero;
            for (int i = 0; i < 64; i++)
            {
                float gap = Gap(s.Moved(direction * distance), t, out normal, out point);
                if (i == 0 && gap <= overlap)
                {
                    startOverlap = true;
                    return false;
                }
                if (normal == Vector3.zero) normal = -direction;
                float closing = -Vector3.Dot(direction, normal);
                if (gap < Contact)
                {
                    // Two boxes touch over a face or an edge: the middle of the moving box's side there.
                    if (s.Box && t.Box) point = t.ClampToBox(s.Moved(direction * distance).Middle(-normal));
                    return closing > 1e-5f;
                }
                if (closing <= 1e-5f) return false;
                distance += (gap - Contact / 2f) / closing;
                if (distance > maxDistance) return false;
            }
            return false;
        }

        // The least push of s out of t (along the direction, by the depth): exact while the cores stay apart, else the least
        // push that parts their projections on the boxes' axes, the segments and their crossings.
        public static bool Penetration(in Shape s, in Shape t, out Vector3 direction, out float depth)
        {
            Closest(s, t, out Vector3 ps, out Vector3 pt);
            float length = (ps - pt).magnitude;
            if (length > 1e-4f)
            {
                direction = (ps - pt) / length;
                depth = s.Radius + t.Radius - length;
                return depth > 0f;
            }
            var axes = new List<Vector3> { Vector3.right, Vector3.up, Vector3.forward, s.Center - t.Center };
            axes.AddRange(s.Axes);
            axes.AddRange(t.Axes);
            foreach (Vector3 u in s.Axes)
                foreach (Vector3 v in t.Axes)
                    axes.Add(Vector3.Cross(u, v));
            direction = Vector3.up;
            depth = float.MaxValue;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                Vector3 n = axis.normalized;
                float up = t.Support(n) + s.Support(-n), down = s.Support(n) + t.Support(-n);
                if (up < depth) (depth, direction) = (up, n);
                if (down < depth) (depth, direction) = (down, -n);
            }
            return depth > 0f;
        }

        // Closest points of two segments (Ericson, Real-Time Collision Detection 5.1.9).
        static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s = 0f, t = 0f;
            if (a <= 1e-12f)
                t = e <= 1e-12f ? 0f : Mathf.Clamp01(f / e);
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                    s = Mathf.Clamp01(-c / a);
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-6f * a * e ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) (t, s) = (0f, Mathf.Clamp01(-c / a));
                    else if (t > 1f) (t, s) = (1f, Mathf.Clamp01((b - c) / a));
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        // Closest points of a segment and a box: the distance to the box is convex along the segment, so a ternary search finds it.
        static void SegmentBox(Vector3 a, Vector3 b, in Shape box, out Vector3 ps, out Vector3 pb)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    Vector3 p1 = a + (b - a) * (lo + (hi - lo) * 0.382f), p2 = a + (b - a) * (lo + (hi - lo) * 0.618f);
                    if ((p1 - box.ClampToBox(p1)).sqrMagnitude <= (p2 - box.ClampToBox(p2)).sqrMagnitude) hi = lo + (hi - lo) * 0.618f;
                    else lo += (hi - lo) * 0.382f;
                }
            ps = a + (b - a) * ((lo + hi) / 2f);
            pb = box.ClampToBox(ps);
        }
    }
}
