using UnityEngine;

namespace Code.Shared.Climber
{
    /// Pose math shared by the standing observer and its mirror copy. Every method is
    /// pure and takes its orientation as an argument. The gaze is torso-local and
    /// clamped to the neck cone.
    public static class ObserverPose
    {
        public const float MinElevationDegrees = 20f;
        public const float ExposedFraction = 0.5f;

        public const float NeckYawDegrees = 90f;
        public const float NeckPitchDegrees = 60f;
        public const float RestPitchDegrees = 30f;

        /// A resting hand sits a little ahead of and a little out from its joint,
        /// both scaled by the current wrist reach.
        public const float HandRestForward = 0.45f;
        public const float HandRestOut = 0.2f;

        /// How far a hand stands off the surface it touches.
        public const float WristLift = 0.03f;

        public const float ArmGive = 0.6f;

        public const float HoldStretch = 1.5f;

        /// How far above the ground the lowest shoulder socket is kept.
        public const float ShoulderClearance = 0.05f;

        /// Up-axis from two angles: elevation above the horizontal, then the azimuth
        /// about global Y.
        public static Vector3 Up(float elevationDegrees, float azimuthDegrees) =>
            Quaternion.Euler(0f, azimuthDegrees, 0f) *
            Quaternion.Euler(0f, 0f, 90f - elevationDegrees) * Vector3.up;

        /// <summary>
        /// Elevation is drawn from 20 to 90 degrees, so the up-axis is never tilted more than 70
        /// degrees from vertical. At 90 it is world up whatever the azimuth.
        /// </summary>
        public static Vector3 RandomUp() =>
            Up(Random.Range(MinElevationDegrees, 90f), Random.Range(0f, 360f));

        /// A rotation whose up is `up`: world forward (or world right, when forward is
        /// nearly parallel to `up`) is projected onto the plane and rolled about `up`.
        public static Quaternion PlantRotation(Vector3 up, float rollDegrees)
        {
            var onPlane = Vector3.ProjectOnPlane(Vector3.forward, up);
            // A squared length under 1e-4 means the projection is shorter than 0.01. LookRotation
            // needs a usable forward, and world right is perpendicular whenever world forward is
            // nearly parallel to `up`.
            if (onPlane.sqrMagnitude < 1e-4f)
            {
                onPlane = Vector3.ProjectOnPlane(Vector3.right, up);
            }

            return Quaternion.LookRotation(Quaternion.AngleAxis(rollDegrees, up) * onPlane.normalized, up);
        }

        /// Where the torso centre stands for a given orientation: raised along the
        /// torso axis above the plant point, then lifted further if the lowest shoulder
        /// socket would sit closer to the ground than the clearance.
        public static Vector3 TorsoCenter(Vector3 ground, Quaternion rotation)
        {
            var center = ground + TorsoUp(rotation) * 0.18f;
            var lowest = float.MaxValue;
            for (var socket = 0; socket < 2; socket++)
            {
                lowest = Mathf.Min(
                    lowest,
                    ModularCentipedePose.SocketWorld(center, rotation, socket).y);
            }

            // The lift is along world up and only ever raises the torso. For example, with
            // ground.y 0 and the lowest socket at 0.01, the lift is 0.04.
            var lift = ground.y + ShoulderClearance - lowest;
            return lift > 0f ? center + Vector3.up * lift : center;
        }

        public static Vector3 TorsoUp(Quaternion torsoRotation) => torsoRotation * Vector3.up;

        /// Torso-local horizontal (+right) and vertical (+up) angles of a world
        /// direction.
        public static void LocalGaze(
            Quaternion torsoRotation, Vector3 direction, out float yaw, out float pitch)
        {
            var local = Quaternion.Inverse(torsoRotation) * direction.normalized;

            // Yaw is 0 along torso forward and positive toward torso right, within ±180. A zero
            // direction gives yaw 0 and pitch 0.
            yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // The clamp stops rounding just past ±1 from turning Asin into NaN.
            pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// World gaze from the same pair.
        public static Vector3 Gaze(Quaternion torsoRotation, float yaw, float pitch) =>
            torsoRotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);

        public static bool InCone(Quaternion torsoRotation, Vector3 direction)
        {
            LocalGaze(torsoRotation, direction, out var yaw, out var pitch);
            // The yaw and pitch limits are checked separately, so the allowed region is a
            // rectangle in angle space rather than a round cone.
            return Mathf.Abs(yaw) <= NeckYawDegrees && Mathf.Abs(pitch) <= NeckPitchDegrees;
        }

        /// The nearest direction inside the cone.
        public static Vector3 ClampGaze(Quaternion torsoRotation, Vector3 direction)
        {
            LocalGaze(torsoRotation, direction, out var yaw, out var pitch);

            // Each angle is clamped on its own. A direction straight behind (yaw 180) comes back
            // at yaw 90.
            return Gaze(
                torsoRotation,
                Mathf.Clamp(yaw, -NeckYawDegrees, NeckYawDegrees),
                Mathf.Clamp(pitch, -NeckPitchDegrees, NeckPitchDegrees));
        }

        /// The torso's forward projected onto the horizontal plane.
        public static Vector3 Facing(Quaternion torsoRotation)
        {
            var projected = Vector3.ProjectOnPlane(torsoRotation * Vector3.forward, Vector3.up);
            // When the torso's forward is nearly vertical, its up is nearly horizontal, which
            // gives a usable facing.
            if (projected.sqrMagnitude < 1e-4f)
            {
                // Forward is nearly vertical: fall back to the torso's up, then to
                // world +Z.
                projected = Vector3.ProjectOnPlane(torsoRotation * Vector3.up, Vector3.up);
            }

            if (projected.sqrMagnitude < 1e-4f)
            {
                projected = Vector3.forward;
            }

            return projected.normalized;
        }

        /// Idle downward pitch by half the cone.
        public static Vector3 RestGaze(Quaternion torsoRotation)
        {
            // Half of 60 makes this a 30-degree drop below the horizontal facing. The result is
            // still clamped because a tilted torso can put it outside the limits.
            var pitch = 0.5f * NeckPitchDegrees * Mathf.Deg2Rad;
            return ClampGaze(
                torsoRotation,
                Facing(torsoRotation) * Mathf.Cos(pitch) - Vector3.up * Mathf.Sin(pitch));
        }

        /// Head rotation looking along the gaze with the torso's up as its up.
        public static Quaternion HeadRotation(Vector3 gaze, Vector3 torsoUp) =>
            Quaternion.LookRotation(gaze, torsoUp);

        /// <summary>
        /// The angles are drawn inside the limits, so no clamp is needed. Directions are uniform in
        /// angle, not over the sphere.
        /// </summary>
        public static Vector3 RandomGaze(Quaternion torsoRotation) =>
            Gaze(
                torsoRotation,
                Random.Range(-NeckYawDegrees, NeckYawDegrees),
                Random.Range(-NeckPitchDegrees, NeckPitchDegrees));

        /// Whether the observer lies in the half-space in front of the eye along the
        /// look direction.
        public static bool Watched(Vector3 observer, Vector3 eye, Vector3 lookDirection) =>
            Vector3.Dot(lookDirection, observer - eye) > 0f;

        /// The same upper segment as the worn part, the lower segment shortened to
        /// what reaches the wrist.
        public static ClimberPartDefinition WristDefinition(in ClimberPartDefinition def) =>
            new ClimberPartDefinition
            {
                UpperLength = def.UpperLength,
                LowerLength = def.LowerLength - ClimberPartRegistry.ArmPalmLength,
            };

        /// Where a hand wants to rest: ahead of the joint by the wrist reach scaled by
        /// `fraction`, and out to its side by the wrist reach.
        public static Vector3 HandRestProbe(
            Vector3 joint,
            Quaternion torsoRotation,
            float side,
            float wristReach,
            float fraction)
        {
            var forward = Facing(torsoRotation);
            // Cross(up, forward) is the horizontal right, so a positive `side` goes right and a
            // negative one goes left. With a reach of 0.6 and a fraction of 1, the hand rests 0.27
            // ahead and 0.12 out.
            var outward = Vector3.Cross(Vector3.up, forward) * side;

            return joint + forward * (wristReach * HandRestForward * fraction) +
                   outward * (wristReach * HandRestOut);
        }

        /// A hand standing on a probed point, lifted off it along the normal.
        public static Vector3 HandOnSurface(Vector3 point, Vector3 normal) =>
            point + normal * WristLift;

        /// A probe carried onto a declared plane and lifted off it along its normal.
        public static Vector3 HandOnPlane(Vector3 probe, Vector3 groundPoint, Vector3 groundNormal) =>
            HandOnSurface(
                probe - groundNormal * Vector3.Dot(probe - groundPoint, groundNormal),
                groundNormal);

        /// Elbow pole for a resting hand: behind the torso and out to its side.
        public static Vector3 ArmPole(Quaternion torsoRotation, float side) =>
            (torsoRotation * (Vector3.back + Vector3.right * (side * 0.5f))).normalized;

        /// Elbow pole for a held hand: downward and slightly out to its side.
        public static Vector3 HoldPole(Quaternion torsoRotation, float side) =>
            (Vector3.down + torsoRotation * Vector3.right * (side * 0.3f)).normalized;
    }

    /// The whole identity of a mirror observer. Limb 0 and 1 are the left and right
    /// arm.
    public struct ObserverPreset
    {
        public ObserverHead Head;
        public bool LeftArm;
        public bool RightArm;

        /// One model for every worn part rather than a model per part.
        public bool Matched;

        public bool Alive => Head != ObserverHead.Dead;

        /// <summary>
        /// Any limb other than 0 reads the right arm.
        /// </summary>
        public bool Arm(int limb) => limb == 0 ? LeftArm : RightArm;

        /// Unmatched presets have a dead head; matched ones get one of three live heads. No
        /// arms 1/4, left only 1/8, right only 1/8, both 1/2.
        public static ObserverPreset Roll()
        {
            // A single draw decides both arms, so the four bands are disjoint. Left covers [0.25,
            // 0.375) and [0.5, 1), and right covers [0.375, 1).
            var side = Random.value;
            var matched = Random.value < 0.5f;

            return new ObserverPreset
            {
                Head = matched ? (ObserverHead)(byte)Random.Range(0, 3) : ObserverHead.Dead,
                LeftArm = side >= 0.25f && side < 0.375f || side >= 0.5f,
                RightArm = side >= 0.375f,
                Matched = matched,
            };
        }

        /// Lays a preset out as the part list `ModularCentipedeBody` takes, rolling a
        /// model per present part, or one model for the lot when the preset is
        /// matched.
        public static void FillParts(
            ItemType[] parts, in ObserverPreset preset, System.Func<ClimberPartModel> rollModel)
        {
            var matched = preset.Matched;
            // When matched, `rollModel` is called exactly once. Otherwise it is called once per
            // present part in the order head, torso, left arm, right arm, and absent arms make no
            // call.
            var shared = matched ? rollModel() : ClimberPartModel.None;
            ClimberPartModel Model() => matched ? shared : rollModel();

            // `parts` must be long enough to hold the socket slots of both limbs, or the indexing
            // throws.
            parts[0] = ClimberPartRegistry.PartFor(Model(), 0);
            parts[ModularCentipedeBody.TorsoSlot(0)] =
                ClimberPartRegistry.PartFor(Model(), 1);

            for (var limb = 0; limb < 2; limb++)
            {
                parts[ModularCentipedeBody.SocketSlot(0, limb)] =
                    preset.Arm(limb)
                        ? ClimberPartRegistry.PartFor(Model(), 2 + limb)
                        : ItemType.Empty;
            }
        }

        /// One of the four models; model 0 is `None`.
        public static ClimberPartModel RollModel() =>
            (ClimberPartModel)(byte)Random.Range(1, 5);
    }
}
