using LiteEntitySystem.Collections;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Shared aim math. Owner runs it for the predicted muzzle flash/projectile; the
    /// server runs it for the authoritative projectile fallback and for the lag-comp
    /// rewind. Both must stay in lockstep or the predicted shot and the server's
    /// shot diverge.
    /// </summary>
    public static class PawnAimResolver
    {
        /// <summary>
        /// Muzzle position clamped behind whatever the owner's own aim ray hits between
        /// head and muzzle, plus a portal-boundary clamp for a gun physically behind its
        /// own plane.
        ///
        /// The ray is cast against CameraUtils.FireGeometryLayers.
        ///
        /// Portal test is geometric only: the segment crosses the portal while active.
        /// A crossing pulls the muzzle back to the crossing point, 2cm short of it.
        /// </summary>
        public static Vector3 GetFireOrigin(
            LiteEntitySystem.EntityManager em,
            UnityPhysicsManager phys,
            Vector3 head, Vector2 look, Vector3 muzzleOffset)
        {
            // -look.y is the pitch because a positive Euler X tilts the offset downward; look.x is
            // the yaw. The muzzle offset follows both.
            Vector3 muzzle = head + (Quaternion.Euler(-look.y, look.x, 0) * muzzleOffset);
            Vector3 toMuzzle = muzzle - head; float len = toMuzzle.magnitude;
            // A muzzle sitting on the head would give a zero-length direction and a divide by zero
            // below, so return it unchanged.
            if (len < 1e-4f) return muzzle;
            Vector3 dir = toMuzzle / len, headWorld = phys.ToWorld(head);
            // The ray starts at the world-space head. On a hit, the muzzle is pulled back to 1cm
            // in front of the surface, clamped at the head if the hit is closer than 1cm.
            if (phys.PhysicsScene.Raycast(headWorld, dir, out RaycastHit aimHit, len,
                CameraUtils.FireGeometryLayers))
                muzzle = head + dir * Mathf.Max(aimHit.distance - 0.01f, 0f);
            // Each active portal crossed by the (possibly shortened) head-to-muzzle segment
            // shortens it again. The 2cm backoff keeps the muzzle on the head's side of the plane.
            foreach (var p in em.GetEntities<PortalEntity>()) {
                if (p.IsActive && p.SegmentCrosses(head, muzzle, out float t))
                    muzzle = Vector3.Lerp(head, muzzle, t) - dir * 0.02f;
            }
            return muzzle;
        }

        /// <summary>
        /// Server-side aim point. It lies on the aim ray at the client's claimed distance, but
        /// never past the first surface that ray hits, unless the ray reaches a portal first.
        /// </summary>
        public static Vector3 ResolveAimPoint(
            LiteEntitySystem.EntityManager em,
            UnityPhysicsManager phys,
            Vector3 head,
            Vector2 look,
            float claimedDistance,
            bool overShoulder)
        {
            Quaternion aimRot = Quaternion.Euler(-look.y, look.x, 0);
            // Over the shoulder, the ray starts at the camera offset from the head, so the same
            // point is aimed at as the camera shows.
            Vector3 aimDir = aimRot * Vector3.forward,
                aimOrigin = overShoulder
                    ? head + CameraUtils.GetCameraOffsetFromHead(
                        phys.PhysicsScene, phys.ToWorld(head),
                        aimRot, CameraUtils.FireGeometryLayers)
                    : head;
            float max = 1000f;
            if (phys.PhysicsScene.Raycast(phys.ToWorld(aimOrigin), aimDir, out RaycastHit surface,
                max, CameraUtils.FireGeometryLayers))
                max = surface.distance;
            foreach (var p in em.GetEntities<PortalEntity>())
            {
                // If the ray reaches an active portal before the surface, that surface is past the
                // portal and doesn't bound the shot, so the cap goes back to 1000. Example:
                // surface at 12m and claim 30 gives 12; with a portal in between it gives 30.
                if (p.IsActive && p.SegmentCrosses(aimOrigin, aimOrigin + aimDir * max))
                {
                    max = 1000f;
                    break;
                }
            }
            // A negative claim resolves to the aim origin itself.
            return aimOrigin + aimDir * Mathf.Clamp(claimedDistance, 0, max);
        }
    }
}
