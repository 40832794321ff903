using UnityEngine;

namespace Code.Shared
{
    // Marks a camera as a portal mirror camera (Portals.md section 7).
    public class PortalCameraTag : MonoBehaviour
    {
        public byte StyleId;
    }
}
