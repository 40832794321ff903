/*
 * Shared camera and aim geometry. A fixed over-the-shoulder offset is rotated by the aim and
 * shortened by a sphere cast, so the camera stops before it reaches walls. The layer masks for
 * firing and for camera collision are built once from layer names. PortalRaycast combines a
 * physics raycast in the pawn's world with a portal-crossing test along the same segment. It
 * reports either the geometry hit or how far the ray went before it hopped.
 */
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Result of PortalRaycast: Hopped and HitGeometry are never both set, and Distance is measured
    /// along the ray in world units.
    /// </summary>
    public struct PortalRaycastHit
    {
        public bool HitGeometry;
        public bool Hopped;
        public float Distance;
    }

    public static class CameraUtils
    {
        private const float ProbeRadius = 0.2f;
        private static readonly Vector3 ShoulderOffset = new Vector3(0.6f, 0.25f, -2.4f);

        public static readonly float ShoulderOffsetMagnitude = ShoulderOffset.magnitude;

        public static readonly int FireGeometryLayers = ~LayerMask.GetMask(GameObjectLayers.CharacterController,
            GameObjectLayers.Ragdoll, GameObjectLayers.Hurtbox, GameObjectLayers.Portal, GameObjectLayers.PlayerPortrait);

        /// <summary>
        /// Interactables are also excluded, so the camera passes through them while shots still hit
        /// them.
        /// </summary>
        public static readonly int CameraCollisionLayers = FireGeometryLayers & ~LayerMask.GetMask(GameObjectLayers.Interactable);

        // Over-the-shoulder offset from the head, pulled in to where a probe sphere first meets geometry.
        public static Vector3 GetCameraOffsetFromHead(PhysicsScene scene, Vector3 head, Quaternion aimRotation, int layers)
        {
            Vector3 desired = aimRotation * ShoulderOffset;
            // Rotation preserves length, so dividing by the precomputed magnitude gives a unit
            // direction.
            Vector3 direction = desired / ShoulderOffsetMagnitude;
            // On a hit, the offset ends at the sphere's centre, which keeps the camera the probe
            // radius of 0.2 clear of the surface.
            return scene.SphereCast(head, ProbeRadius, direction, out RaycastHit hit, ShoulderOffsetMagnitude, layers, QueryTriggerInteraction.Ignore)
                ? direction * hit.distance
                : desired;
        }

        /// <summary>
        /// Does the same as GetCameraOffsetFromHead, but casts in the default physics scene and
        /// returns a world position.
        /// </summary>
        public static Vector3 GetCameraPositionFromHead(Vector3 head, Quaternion aimRotation, int layers)
        {
            Vector3 desired = aimRotation * ShoulderOffset;
            Vector3 direction = desired / ShoulderOffsetMagnitude;
            return Physics.SphereCast(head, ProbeRadius, direction, out RaycastHit hit, ShoulderOffsetMagnitude, layers, QueryTriggerInteraction.Ignore)
                ? head + direction * hit.distance
                : head + desired;
        }

        // Casts against the pawn world's fire geometry; an active portal crossed before the first hit
        // hops the ray (it goes on in the destination world).
        public static PortalRaycastHit PortalRaycast(Vector3 origin, Vector3 direction, BasePlayablePawnLogic pawn, float distance)
        {
            UnityPhysicsManager physics = pawn.EntityManager.GetSingleton<UnityPhysicsManager>();
            bool hitGeometry = physics.PhysicsScene.Raycast(origin, direction, out RaycastHit hit, distance, FireGeometryLayers);
            float reach = hitGeometry ? hit.distance : distance;
            // The crossing test works in the world's local coordinates, so the origin is converted
            // with ToLocal before the segment is built.
            Vector3 from = physics.ToLocal(origin);
            Vector3 to = from + direction * reach;
            // Distance scales the crossing parameter t by reach; for example, t of 0.25 with a
            // reach of 40 gives 10.
            return PortalEntity.TryFindCrossing(pawn.EntityManager, from, to, out _, out float t)
                ? new PortalRaycastHit { Hopped = true, Distance = t * reach }
                : new PortalRaycastHit { HitGeometry = hitGeometry, Distance = reach };
        }
    }
}
