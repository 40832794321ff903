/*
 * Computes and checks projectile arcs for held items. A profile supplies muzzle speed, gravity and
 * drag. SolveLaunchPitch finds a pitch that lands on a target, and IsArcClear raycasts along a
 * launch arc to see whether geometry blocks it. The pitch solver (through
 * TrySimulateHeightAtRange) and the clearance check both step the flight one network tick at a
 * time, in the same order: they move the position first, then apply drag and gravity to the
 * velocity, so both trace the same path. Each simulation gives up after MaxFlightTicks ticks.
 */
using UnityEngine;

namespace Code.Shared
{
    public static class BallisticsUtils
    {
        /// <summary>
        /// Cap on simulated ticks; a shot that has not covered the required horizontal distance by
        /// then counts as a failure in both the solver and the clearance check.
        /// </summary>
        private const int MaxFlightTicks = 150;
        /// <summary>
        /// Flight steps are merged into one raycast until the merged span reaches this length,
        /// which keeps the number of physics queries down on long arcs.
        /// </summary>
        private const float MaxRaycastSegmentLength = 10f;

        //All distances and velocities are world space.
        public struct BallisticProfile
        {
            /// <summary>
            /// Muzzle speed in units per second; zero or less marks the profile as unusable.
            /// </summary>
            public float Speed;
            public float GravityPerSecond;
            /// <summary>
            /// Fraction of velocity lost per second, turned into a per-tick multiplier, so 0.1
            /// leaves 90% of the speed after ticks totalling one second.
            /// </summary>
            public float DragPerSecond;

            //Base on item
            public static BallisticProfile For(HeldItemType heldItemType) => heldItemType switch
            {
                HeldItemType.TestWand => new BallisticProfile
                {
                    Speed = 12.5f,
                    GravityPerSecond = 3f,
                    DragPerSecond = 0.1f
                },
                HeldItemType.Shotgun => new BallisticProfile
                {
                    Speed = 200f,
                    DragPerSecond = 0.08f,
                    GravityPerSecond = GameGeneral.GRAVITY_ACCELERATION
                },
                _ => default
            };

            /// <summary>
            /// Item types without a case get the default profile, whose zero speed fails here, so
            /// SolveLaunchPitch and IsArcClear return false before any simulation.
            /// </summary>
            public bool IsValid => Speed > 0;
        }

        // Solves the flat elevation (horizontal distance vs height cen ter) quadratic to
        // get an initial launch pitch, then iterates on the full integrated trajectory's
        // height at that range, because drag breaks the flat solution.
        public static bool SolveLaunchPitch(in BallisticProfile profile, Vector3 origin, Vector3 target,
            out float pitchDegrees, out int flightTicks)
        {
            // Outputs are zeroed first so every early false return leaves them defined.
            pitchDegrees = 0f;
            flightTicks = 0;

            Vector3 delta = target - origin;
            float horizontalDistance = new Vector2(delta.x, delta.z).magnitude;
            // Targets almost straight above or below the origin are rejected, since the pitch
            // formula divides by the horizontal distance.
            if (!profile.IsValid || horizontalDistance < 0.01f) return false;

            float speed = profile.Speed;
            float speedSqr = speed * speed;
            float gravity = profile.GravityPerSecond;

            // Drag-free projectile equation; a negative discriminant means the target is out of
            // reach at this speed. Example with speed 12.5, gravity 3, horizontal distance 10 and
            // no height difference: 24414.06 - 3 * 300 = 23514.06.
            float discriminant = speedSqr * speedSqr
                                 - gravity * (gravity * horizontalDistance * horizontalDistance + 2f * delta.y * speedSqr);
            if (discriminant < 0f) return false;

            // The minus root picks the flatter of the two possible arcs; continuing the example,
            // (156.25 - 153.34) / 30 ≈ 0.097, which gives about 5.5 degrees.
            pitchDegrees =
                Mathf.Atan((speedSqr - Mathf.Sqrt(discriminant)) / (gravity * horizontalDistance)) *
                Mathf.Rad2Deg;
            if (!TrySimulateHeightAtRange(profile, pitchDegrees, horizontalDistance, out float heightAtRange, out flightTicks))
                return false;

            // A positive error means the drag-affected shot passes above the target at the
            // target's range.
            float error = heightAtRange - delta.y;
            const float stepDegrees = 0.5f;
            const int maximumIterations = 2;
            const float convergenceThreshold = 0.05f;
            // Newton's method with a finite-difference slope: height is simulated again 0.5
            // degrees higher to estimate the change in height per degree, and at most two
            // corrections are made.
            for (int i = 0; i < maximumIterations && Mathf.Abs(error) > convergenceThreshold; i++)
            {
                if (!TrySimulateHeightAtRange(profile, pitchDegrees + stepDegrees, horizontalDistance,
                        out float heightAtStep, out _))
                    return false;

                float derivative = (heightAtStep - heightAtRange) / stepDegrees;
                // A nearly flat slope would make the correction huge, so the current pitch is kept
                // instead.
                if (Mathf.Abs(derivative) < 0.001f) break;

                pitchDegrees -= error / derivative;
                if (!TrySimulateHeightAtRange(profile, pitchDegrees, horizontalDistance, out heightAtRange, out flightTicks))
                    return false;
                error = heightAtRange - delta.y;
            }

            // Accepted only within half a unit of the target height and below vertical, so a
            // result that missed the tighter 0.05 threshold can still pass here.
            return Mathf.Abs(error) < 0.5f && pitchDegrees < 89f;
        }

        /// <summary>
        /// Flies a shot at the given pitch in the vertical plane and returns the height and tick
        /// count at the moment horizontal travel first reaches range, or false if that takes more
        /// than MaxFlightTicks.
        /// </summary>
        private static bool TrySimulateHeightAtRange(in BallisticProfile profile, float pitchDegrees,
            float range, out float height, out int flightTicks)
        {
            float deltaTime = NetworkGeneral.SecondsPerTick;
            float dragMultiplier = Mathf.Pow(1f - profile.DragPerSecond, deltaTime);
            float pitchRadians = pitchDegrees * Mathf.Deg2Rad;
            float forward = profile.Speed * Mathf.Cos(pitchRadians);
            float vertical = profile.Speed * Mathf.Sin(pitchRadians);

            float travelled = 0f;
            height = 0f;
            // Counting starts at one so the tick on which range is crossed is included in
            // flightTicks.
            flightTicks = 1;
            while (flightTicks <= MaxFlightTicks)
            {
                float previousTravelled = travelled;
                float previousHeight = height;
                travelled += forward * deltaTime;
                height += vertical * deltaTime;
                forward *= dragMultiplier;
                // Gravity is subtracted after drag, matching the update order in IsArcClear.
                vertical = vertical * dragMultiplier - profile.GravityPerSecond * deltaTime;

                if (travelled >= range)
                {
                    // Height is interpolated to the exact range: with previous travel 9, new
                    // travel 11 and range 10, the fraction is 0.5 and the height lies midway
                    // between the two samples.
                    float fraction = (range - previousTravelled) / (travelled - previousTravelled);
                    height = Mathf.Lerp(previousHeight, height, fraction);
                    return true;
                }

                flightTicks++;
            }

            return false;
        }

        //Checks that the actual launch arc from originWorld in launchDirection does not intersect world geometry
        //(restricted to layerMask) within range of stopRange horizontally, slack of that being amount of units ahead
        //of the current target (x and z) before we need to fire.
        //All distances are in world units.
        public static bool IsArcClear(PhysicsScene physicsScene, in BallisticProfile profile,
            Vector3 originWorld, Vector3 launchDirection, float stopRange, int layerMask, float slack = 1.5f)
        {
            if (!profile.IsValid) return false;

            float deltaTime = NetworkGeneral.SecondsPerTick;
            float dragMultiplier = Mathf.Pow(1f - profile.DragPerSecond, deltaTime);
            Vector3 velocity = launchDirection.normalized * profile.Speed;
            Vector3 position = originWorld;
            Vector3 previousPosition = originWorld;
            // Checking stops slack units short of stopRange horizontally: stopRange 20 with the
            // default 1.5 stops after 18.5 units, and a zero or negative result finishes on the
            // first tick.
            float maximumTravel = stopRange - slack;

            for (int i = 0; i < MaxFlightTicks; i++)
            {
                position += velocity * deltaTime;
                velocity *= dragMultiplier;
                velocity.y -= profile.GravityPerSecond * deltaTime;

                Vector3 travel = position - originWorld;
                travel.y = 0f;
                // Only horizontal distance from the origin decides when checking stops, so a steep
                // shot may climb or drop a long way first.
                bool done = travel.magnitude >= maximumTravel;
                Vector3 segment = position - previousPosition;
                // Steps accumulate from previousPosition until the span reaches
                // MaxRaycastSegmentLength or the flight ends, and then one straight ray covers the
                // whole span, approximating the curve between those points.
                if (done || segment.magnitude >= MaxRaycastSegmentLength)
                {
                    if (physicsScene.Raycast(previousPosition, segment.normalized, out _, segment.magnitude, layerMask))
                        return false;
                    previousPosition = position;
                }

                if (done) return true;
            }

            // Running out of ticks before covering the distance is treated as not clear.
            return false;
        }
    }
}
