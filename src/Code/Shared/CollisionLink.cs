/*
 * Forwards Unity's collision enter and stay callbacks to the assigned listener, doing nothing
 * while it is null.
 */
using UnityEngine;

namespace Code.Shared
{
    public class CollisionLink : MonoBehaviour
    {
        public ICollisionListener Listener { get; set; }

        private void OnCollisionEnter(Collision collision)
        {
            Listener?.OnEntityCollision(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            Listener?.OnEntityCollision(collision);
        }
    }
}
