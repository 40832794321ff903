/*
 * Keeps a list of trails handed over at portals, each stored with its crossing point and flight
 * direction mapped to the portal's destination. HandOff trims and freezes the trail and hides the
 * rest of the object. TryClaim lets a new flight find the best matching unclaimed entry and take
 * its exit point as a trail anchor. Tick ages every entry and destroys its object after two
 * seconds, whether it was claimed or not.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>Carries a client projectile's trail across a portal.
    /// The source entity hands its trail object here, and the next flight starting near the mapped exit point claims it back.
    /// Entries expire on a timeout.</summary>
    public static class ProjectileTrailRelay
    {
        private const float ExpirySeconds = 2f;
        // Anything outside this band is treated as a different shot.
        private const float MaxForwardDistance = 200f;
        /// <summary>
        /// This limit also seeds the best-distance search in TryClaim, so a match must lie strictly
        /// closer than 5 units to the exit line.
        /// </summary>
        private const float MaxLateralDistance = 5f;

        private class Entry
        {
            public AddressableGameObject Visual;
            public Vector3 ExitPoint;
            public Vector3 ExitDirection;
            public float Age;
            public bool Claimed;
        }

        private static readonly List<Entry> _entries = new List<Entry>();

        public static void HandOff(AddressableGameObject visual, PortalRenderer portal, Vector3 crossWorldPoint, Vector3 velocity)
        {
            GameObject root = visual.GameObject;
            TrailRenderer trail = root.GetComponentInChildren<TrailRenderer>();
            // A trail with no points has nothing to carry over, so only non-empty trails are
            // reshaped.
            bool trailOwned = trail != null && trail.positionCount > 0;

            if (trailOwned)
            {
                Vector3[] points = new Vector3[trail.positionCount];
                trail.GetPositions(points);

                // The point farthest from the plane tells which side the flight left from.
                float departureSide = 0f;
                for (int i = 0; i < points.Length; i++)
                {
                    float side = portal.SideOfSource(points[i]);
                    if (Mathf.Abs(side) > Mathf.Abs(departureSide)) departureSide = side;
                }

                bool crossingInTrail = false;
                for (int i = 0; i < points.Length; i++)
                {
                    // Points on the far side of the plane from the departure side are pulled back
                    // onto the crossing point, so the trail ends at the portal instead of poking
                    // through it.
                    if (portal.SideOfSource(points[i]) * departureSide < 0f)
                    {
                        points[i] = crossWorldPoint;
                    }

                    if ((points[i] - crossWorldPoint).sqrMagnitude < 0.0001f)
                    {
                        // The crossing point is already part of the trail.
                        crossingInTrail = true;
                    }
                }

                if (!crossingInTrail)
                {
                    // Add the crossing point at the end of the trail nearer the plane.
                    bool exitAtStart = Mathf.Abs(portal.SideOfSource(points[0])) < Mathf.Abs(portal.SideOfSource(points[points.Length - 1]));
                    Vector3[] extended = new Vector3[points.Length + 1];
                    if (exitAtStart)
                    {
                        extended[0] = crossWorldPoint;
                        points.CopyTo(extended, 1);
                    }
                    else
                    {
                        points.CopyTo(extended, 0);
                        extended[extended.Length - 1] = crossWorldPoint;
                    }

                    points = extended;
                }

                trail.SetPositions(points);
                // With emission stopped, the frozen trail gains no new points while it lingers.
                trail.emitting = false;
            }

            // Every renderer except trails is hidden, so only the trail stays visible until the
            // entry expires.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (renderer is TrailRenderer) continue;
                renderer.enabled = false;
            }

            // An entry is added even without a trail. It is marked claimed, so TryClaim never
            // picks it, but Tick still destroys its object later.
            _entries.Add(new Entry
            {
                Visual = visual,
                ExitPoint = portal.MapPointToDest(crossWorldPoint),
                ExitDirection = portal.MapDirectionToDest(velocity.normalized),
                Claimed = trail == null,
            });
        }

        /// <summary>
        /// Chooses the unclaimed entry whose exit line passes closest to the point, counting only
        /// points from 2 units behind to 200 units ahead of the exit along its direction. For
        /// example, an exit at the origin heading +z and a point at (1,0,10) give forward 10 and
        /// lateral 1, which is a match.
        /// </summary>
        public static bool TryClaim(Vector3 nearWorldPoint, out Vector3 exitPoint)
        {
            exitPoint = default;
            Entry best = null;
            float bestLateral = MaxLateralDistance;
            foreach (Entry entry in _entries)
            {
                if (entry.Claimed) continue;

                Vector3 offset = nearWorldPoint - entry.ExitPoint;
                float forward = Vector3.Dot(offset, entry.ExitDirection);
                if (forward < -2f || forward > MaxForwardDistance) continue;

                float lateral = (offset - entry.ExitDirection * forward).magnitude;
                if (lateral < bestLateral)
                {
                    bestLateral = lateral;
                    best = entry;
                }
            }

            if (best == null) return false;

            // Claiming returns only the exit point; the handed-off object stays in the list until
            // Tick expires it.
            best.Claimed = true;
            exitPoint = best.ExitPoint;
            return true;
        }

        /// <summary>
        /// Ages advance by frame time only when this is called. Walking the list backwards lets
        /// RemoveAt drop entries without skipping the next one.
        /// </summary>
        public static void Tick()
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                entry.Age += Time.deltaTime;
                if (entry.Age < ExpirySeconds) continue;

                entry.Visual.Destroy();
                _entries.RemoveAt(i);
            }
        }
    }
}
