using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Snapshot of the most recent controller wall contact whose slope
    /// lies above MinWallAngle and at most MaxWallAngle.
    /// </summary>
    public class CharacterControllerHitRelay : MonoBehaviour
    {
        public float MinWallAngle;
        public float MaxWallAngle;
        public bool HasWallHit;
        public Vector3 WallNormal;
        public Vector3 WallPoint;

        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Degrees from up: 0 floor, 90 vertical wall, 180 ceiling.
            float angle = Vector3.Angle(Vector3.up, hit.normal);
            // Exclusive minimum, inclusive maximum: a slope of exactly MaxWallAngle counts.
            if (angle <= MinWallAngle || angle > MaxWallAngle)
            {
                return;
            }
            HasWallHit = true;
            WallNormal = hit.normal;
            WallPoint = hit.point;
        }
    }
}
