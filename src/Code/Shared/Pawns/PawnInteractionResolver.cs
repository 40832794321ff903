using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Resolves which interactable the pawn's aim is currently on, from a head point and
    /// a look direction alone — no Camera object involved. The trace starts where the
    /// camera sits for that head and look, and a hit only counts within Range of the head.
    /// The sphere radius covers remaining aim-vs-ray tolerance around a small prop.
    /// </summary>
    public static class PawnInteractionResolver
    {
        private const float Range = 3f;
        private const float SphereRadius = 0.1f;

        /// <summary>
        /// Shared by every call, so calls must not overlap or run from another thread. At most 10
        /// hits are kept per cast; any further hits are dropped.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[10];

        // Interactable, Hurtbox, Ragdoll.
        private static readonly int _mask = LayerMask.GetMask("Interactable", "Hurtbox", "Ragdoll");

        /// <summary>
        /// Static; _hits is a shared scratch buffer for the sphere cast.
        /// </summary>
        public static bool TryFindUnderCrosshair(
            UnityEngine.PhysicsScene physicsScene, Vector3 head, Vector2 look,
            out IInteractable interactable, out GameObject root)
        {
            interactable = null;
            root = null;
            // Pitch is negated because a positive Euler X tilts the forward vector down. With
            // this, a positive look.y aims up.
            Quaternion aimRot = Quaternion.Euler(-look.y, look.x, 0f);
            // ORIGIN: exactly where the camera sits for this head and look.
            Vector3 origin = CameraUtils.GetCameraPositionFromHead(head, aimRot, CameraUtils.CameraCollisionLayers);
            Vector3 dir = aimRot * Vector3.forward;
            // The sweep covers the shoulder offset plus Range; hits farther than Range
            // from the head are rejected below.
            float sweep = CameraUtils.ShoulderOffsetMagnitude + Range;
            // Hits from this call come back in no set order. The loop below picks the nearest one
            // itself.
            int count = physicsScene.SphereCast(origin, SphereRadius, dir, _hits, sweep, _mask);

            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // A hit that is no closer than the current best can never replace it.
                if (_hits[i].distance >= nearest) continue;
                // Distance is measured from the head, not the cast origin. This way the shoulder
                // offset never adds to reach.
                if (Vector3.Distance(head, _hits[i].point) > Range) continue;

                // The collider may sit on a child object. root is the object holding the link, not
                // the collider that was hit.
                InteractableLink link = _hits[i].collider.GetComponentInParent<InteractableLink>();
                if (link == null || link.Interactable == null) continue;

                interactable = link.Interactable;
                root = link.gameObject;
                nearest = _hits[i].distance;
            }

            // Both outs stay null when no hit qualifies.
            return interactable != null;
        }
    }
}
