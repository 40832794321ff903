using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// Pose math for the modular centipede: the display rotation of each torso, limb reach,
    /// the limb pole hint, and the world positions of the head pivot and the limb sockets.
    /// </summary>
    public static class ModularCentipedePose
    {
        /// <summary>Pitch added to the front torso's display rotation.</summary>
        public const float FrontLiftDegrees = 25f;

        /// <summary>The front torso is lifted about its side axis; every other torso shows as simulated.</summary>
        public static Quaternion DisplayRotation(int torso, Quaternion torsoRotation)
        {
            // Only the front torso is lifted.
            if (torso != 0)
                return torsoRotation;

            var forward = ModularCentipedePawn.ForwardOf(torsoRotation);
            var up = ModularCentipedePawn.UpOf(torsoRotation);
            // The side axis comes from the torso's own axes, so the lift follows its roll.
            // Swapping the cross order reverses the pitch.
            var axis = Vector3.Cross(forward, up);
            return Quaternion.AngleAxis(FrontLiftDegrees, axis) * torsoRotation;
        }

        /// <summary>
        /// Two-segment reach: a target beyond the chain is reached by uniformly
        /// scaling both segments. The resulting stretch factor is returned.
        /// </summary>
        public static void SolveLimb(Vector3 joint, Vector3 target, in ClimberPartDefinition def, Vector3 pole, Vector3 fallbackBend, out Vector3 elbow, out float stretch)
        {
            // A zero or negative reach would divide by zero below, so the elbow sits at the
            // midpoint with no stretch.
            if (def.Reach <= 0f)
            {
                stretch = 1f;
                elbow = (joint + target) * 0.5f;
                return;
            }

            // Stretch is never below 1, so a near target keeps the rest lengths and the elbow
            // bends instead. With reach 2 and distance 3, stretch is 1.5 and both segments scale
            // by 1.5.
            var required = Mathf.Max(def.Reach, (target - joint).magnitude);
            stretch = required / def.Reach;
            elbow = ClimberPose.SolveElbow(
                joint, target, def.UpperLength * stretch, def.LowerLength * stretch, pole, fallbackBend);
        }

        /// <summary>
        /// Socket pole hint. `up` is the torso's current up axis rather than the world axis,
        /// so each limb's bend plane follows the body it hangs from.
        /// </summary>
        public static Vector3 LimbPole(Vector3 up, Vector3 outward)
        {
            // Outward is weighted at half of up. A zero sum normalizes to zero.
            return (up + outward * 0.5f).normalized;
        }

        /// <summary>The head anchor point: a neck base above the torso along its own up axis.</summary>
        public static Vector3 HeadPivot(Vector3 torsoPosition, Quaternion torsoRotation)
        {
            return torsoPosition + torsoRotation * new Vector3(0f, ClimberPartRegistry.HeadPivotY, 0f);
        }

        /// <summary>A socket's world position, from its torso transform.</summary>
        public static Vector3 SocketWorld(Vector3 torsoPosition, Quaternion torsoRotation, int socket)
        {
            return torsoPosition + torsoRotation * ModularCentipedeBody.SocketOffset(socket);
        }
    }
}
