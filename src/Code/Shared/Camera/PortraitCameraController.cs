/*
 * Each LateUpdate places this object 2.6 ahead of and 1.1 above the target in the target's frame,
 * aimed at a point 1.0 above it, and rolls it with the target's up.
 */
using UnityEngine;

namespace Code.Shared
{
    // Frames the portrait rig from the front, looking at its chest.
    public class PortraitCameraController : MonoBehaviour
    {
        private static readonly Vector3 FocusOffset = new Vector3(0f, 1.0f, 0f);
        private static readonly Vector3 CameraOffset = new Vector3(0f, 1.1f, 2.6f);

        public Transform Target;

        private void LateUpdate()
        {
            if (Target == null) return;
            Vector3 focus = Target.position + Target.rotation * FocusOffset;
            Vector3 position = Target.position + Target.rotation * CameraOffset;
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(focus - position, Target.up));
        }
    }
}
