// Stand-in for Unity's Plane and Bounds (UnityEngine): a plane and an axis-aligned box.
namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal;
        public float distance;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
    }
}
