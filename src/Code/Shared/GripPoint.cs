/*
 * An empty MonoBehaviour with no fields or logic; it only marks a GameObject.
 */
using UnityEngine;

namespace Code.Shared
{
    public class GripPoint : MonoBehaviour
    {
    }
}
