using UnityEngine;

namespace Code.Shared
{
    // Marks a camera as a portal mirror camera.
    public class PortalCameraTag : MonoBehaviour
    {
        public byte StyleId;
    }
}
