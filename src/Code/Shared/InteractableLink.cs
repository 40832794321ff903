/*
 * A MonoBehaviour that points from a GameObject to the IInteractable behind it.
 */
using UnityEngine;

namespace Code.Shared
{
    public class InteractableLink : MonoBehaviour
    {
        /// <summary>
        /// Null until set. DroppedItemEntity assigns itself here when it builds its object.
        /// </summary>
        public IInteractable Interactable { get; set; } = null;
    }
}
