using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// A reusable rigid portal transform: maps points, directions and
    /// orientations from the source side to the sink side as
    ///     R(q) = Ry(yawDelta) * q
    ///     p'   = R * (p - from) + to
    /// so distances, angles, and handedness are preserved.
    /// </summary>
    public readonly struct PortalMap
    {
        readonly Vector3 _from;
        readonly Vector3 _to;
        readonly Quaternion _rotation;

        /// <summary>
        /// Build the rigid map from the source point to the sink point.
        /// </summary>
        /// <param name="from">Source reference point</param>
        /// <param name="to">Sink reference point</param>
        /// <param name="yawDelta">Yaw in degrees about +Y (up)</param>
        public PortalMap(Vector3 from, Vector3 to, float yawDelta)
        {
            _from = from;
            _to = to;
            // Yaw only, so world up stays up across the portal.
            _rotation = Quaternion.Euler(0f, yawDelta, 0f);
        }

        /// <summary>Rigid image of a point: R(p - from) + to.</summary>
        public Vector3 Point(Vector3 p) => _rotation * (p - _from) + _to;

        /// <summary>Rigid image of a direction: R(d). No translation term.</summary>
        public Vector3 Direction(Vector3 d) => _rotation * d;

        /// <summary>Rigid image of a world-space orientation: R * q.</summary>
        public Quaternion Rotation(Quaternion q) => _rotation * q;
    }
}
