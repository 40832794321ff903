using UnityEngine;

namespace Code.Shared
{
    // Marker component anchoring the equipped item object.
    public sealed class HeldItemRoot : MonoBehaviour
    {
    }

    // Marks the point on a held-item prefab where the off hand grips the weapon.
    public class SecondaryGripPoint : MonoBehaviour
    {
    }
}
