/*
 * Builds a full-body climber pose each tick from a flat snapshot of movement, contact and grip
 * state, and holds the tuning constants and gait helpers used with it. Solve first places the
 * torso and hips, then derives chest and head rotations. It then solves each of the four limbs
 * into BodyPose, which the caller reuses between calls. Limb order is arms 0 and 1, then legs 2
 * and 3. An active hold can replace the spine, clavicles and either hand with preset angles taken
 * relative to the torso. Everything else is static math that callers can also use for step timing,
 * swing paths, grip frames and mirroring hold data.
 */
using UnityEngine;

namespace Code.Shared.Climber
{
    public static class ClimberPose
    {
        /// <summary>
        /// Limb count shared by the BodyPose arrays and the solve loop; limb indices 0 and 1 are
        /// arms, 2 and 3 are legs.
        /// </summary>
        private const int Limbs = 4;

        /// <summary>
        /// Read once when the type initializes; it is the x of registry joint offset 3 and serves
        /// as the idle half-width between feet.
        /// </summary>
        static readonly float StanceHalfWidth = ClimberPartRegistry.JointOffsetFromTorso(3).x;
        public const float Gravity = 9.81f;

        public const float MaxLeanDegrees = 10f;
        public const float MinLegFold = 0.35f;

        public const float SquatPitchMaxDegrees = 40f;

        /// <summary>
        /// The largest horizontal acceleration the lean will show: 9.81 × tan(10°) ≈ 1.73 m/s², so
        /// LeanRotation never tilts the torso past MaxLeanDegrees.
        /// </summary>
        public static readonly float MaxLeanAccel = Gravity * Mathf.Tan(MaxLeanDegrees * Mathf.Deg2Rad);
        /// <summary>
        /// Froude number v²/(g·h), with hip height floored at 0.1 so it cannot blow up; speed 2 at
        /// hip height 0.8 gives 4 / 7.85 ≈ 0.51, just past RunFroudeStart.
        /// </summary>
        public static float Froude(float speed, float hipHeight) => speed * speed / (Gravity * Mathf.Max(0.1f, hipHeight));

        //One swing is a pendulum arc, and pendulum speed is independent of mass.
        //At run pace the legs can't recover between contacts, so the swing comes out longer.
        public const float SwingPendulumFactor = 0.5f;
        /// <summary>
        /// RunBlend maps Froude 0.5 to 0 and 2.0 to 1, so these two bounds set where walking turns
        /// into full running.
        /// </summary>
        public const float RunFroudeStart = 0.5f;
        public const float RunFroudeFull = 2.0f;
        public const float StanceHalfTravel = 1f;
        public const float RunStanceHalfTravel = 1f;
        public const float StrideTrailBias = 0.3f;
        public const float KickBackMeters = 0.2f;
        public const float KickRise = 1.8f;
        public const float ApproachHeight = 0.35f;
        public const float ToeOffHeelLift = 0.07f;
        public const float ToeOffStart = 0.6f;
        public const float RunSwingStretch = 0.2f;
        public const float WalkStanceHalfWidth = 0.16f;
        public const float WalkStanceFullPace = 1.5f;

        // Aero drag on forward lean, dimensionless (base half-weight). Squat forward travel is velocity
        // control (knee/hip extension), not drag, so this stays small; aloft drag comes from gravity instead.
        public const float DragLeanCoefficient = 0.04f;

        public const float PelvisSpringK = 150f;
        public const float PelvisSpringDamping = 12f;
        public const float PelvisOffsetMin = -0.35f;
        public const float PelvisOffsetMax = 0.1f;
        public const float PelvisLandingTransfer = 0.35f;
        public const float PelvisPlantImpulse = 0.08f;
        public const float LeanAccelSmoothing = 0.12f;
        public const float MoveDirSmoothing = 0.25f;
        public const float ArmWalkElbowDegrees = 20f;
        public const float ArmRunElbowDegrees = 90f;
        public const float ArmFlexPumpDegrees = 25f;
        public const float ArmSwingGainRadPerMeter = 0.7f;
        public const float ArmSwingRunGain = 1f;
        public const float ArmSwingStrafeFraction = 0.4f;
        public const float ArmSwingSoftMax = 0.8f;
        public const float ArmSwingSpringK = 120f;
        public const float ArmSwingDamping = 14f;
        public const float ArmAbductionDegrees = 12f;
        public const float ArmForwardRestDegrees = -12f;
        public const float ArmTravelBackDegrees = 15f;
        public const float HandStanceHalfWidth = 0.34f;
        public const float HandStanceForward = 0.05f;
        public const float HandSwingFraction = 0.45f;
        public const float HandLiftHeight = 0.08f;
        public const float HandReachScale = 1.15f;
        public const float HaulReachScale = 1.3f;
        public const float HandWalkLeanPerMps = 8f;
        public const float HandWalkLeanMax = 15f;
        public const float BurstPeriod = 1.2f;
        public const float BurstSpeed = 2f;
        public const float BurstPullEnd = 0.5f;
        public const float BurstCoast = 0.3f;
        public const float BurstReachFraction = 0.9f;
        public const float ProneHopSpeed = 2.5f;
        public const float ProneHopPhase = 0.35f;
        public const float ProneFlightPhase = 0.4f;
        public const float ProneArchDegrees = 35f;
        public const float ProneArchReleasePerTick = 0.15f;
        public const float ProneTorsoPitch = 90f;
        public const float ProneHeadLift = 70f;
        public const float ProneEyeY = 0.3f;
        public const float LateralLeanFraction = 0.3f;
        public const float StrafeStaggerMeters = 0.15f;
        public const float ChestCounterGainDegrees = 20f;
        public const float ChestYawMaxDegrees = 12f;
        public const float FootRollGainDegrees = 60f;
        public const float AirPoseRatePerTick = 0.2f;
        public const float AirArmRaiseDegrees = 65f;
        public const float AirArmRaisePerVy = 5f;
        public const float AirArmRaiseVyMax = 20f;
        public const float AirArmElbowDegrees = 30f;
        public const float AirToesDownDegrees = 20f;
        public const float AirLegVelocityScale = 4f;
        public const float AirLegRiseTuck = 0.7f;
        public const float AirLegFallExtend = 0.6f;
        public const float AirFootSmoothing = 0.35f;

        /// <summary>
        /// Per-tick input to Solve, passed by readonly reference. Vectors are world space unless a
        /// field is rotated by Yaw or the torso inside Solve.
        /// </summary>
        public struct BodyInputs
        {
            public Vector3 BaseWorld;
            public Vector3 Velocity;
            public Quaternion Yaw;
            public float LookPitch;
            public Vector2 HeadLookOffset;
            public float TorsoY;
            public float PelvisOffset;
            public Vector3 LeanAccel;
            public Vector3 MoveDir;
            public bool Grounded;
            /// <summary>
            /// Treated as a 0..1 blend toward the in-air pose; Solve clamps it before use.
            /// </summary>
            public float Airborne;
            public float ProneArch;
            public float ArmSwingLeft;
            public float ArmSwingRight;
            public Vector3 FootLeft;
            public Vector3 FootRight;
            public Vector3 AnchorLeft;
            public Vector3 AnchorRight;
            /// <summary>
            /// One bit per limb index (bit 0 left arm … bit 3 right leg); a bit counts only while
            /// that limb is also present.
            /// </summary>
            public byte AttachedFlags;
            public bool ArmLeft;
            public bool ArmRight;
            public bool LegLeft;
            public bool LegRight;
            /// <summary>
            /// Leg limb index (2 or 3) that VaultDrop leaves out when it looks for a dropping foot.
            /// </summary>
            public int LatchedLimb;
            public HoldInputs Hold;

            public bool Present(int limb) => limb switch
            {
                0 => ArmLeft,
                1 => ArmRight,
                2 => LegLeft,
                _ => LegRight
            };

            public bool Attached(int limb) => (AttachedFlags & (1 << limb)) != 0 && Present(limb);

            /// <summary>
            /// Foot takes a foot index 0/1, not a limb index; Solve converts with limb - 2.
            /// </summary>
            public Vector3 Foot(int foot) => foot == 0 ? FootLeft : FootRight;
            /// <summary>
            /// Only the two arms have anchors, so any limb other than 0 reads AnchorRight.
            /// </summary>
            public Vector3 Anchor(int limb) => limb == 0 ? AnchorLeft : AnchorRight;
            public float ArmSwing(int limb) => limb == 0 ? ArmSwingLeft : ArmSwingRight;
        }

        //The torso leaves the gait when in a grip and is set from these angles.
        //Spine and clavicle angles are parent-local.
        //Each hand is posed on its own mask bit.
        public struct HoldInputs
        {
            /// <summary>
            /// Positions and rotations below are read in the torso frame; Solve rotates them by the
            /// torso rotation and offsets them from Pivot.
            /// </summary>
            public bool Active;
            public Vector3 Pivot;
            public Vector3 ShoulderL;
            public Vector3 ShoulderR;
            public Vector3 ElbowL;
            public Vector3 ElbowR;
            public Vector3 WristL;
            public Vector3 WristR;
            public Quaternion WristRotL;
            public Quaternion WristRotR;
            /// <summary>
            /// Bit 0 poses the left hand and bit 1 the right, tested through Posed.
            /// </summary>
            public byte PosedMask;
            public bool OffHandIK;
            public Quaternion Spine0;
            public Quaternion Spine1;
            public Quaternion Spine2;
            public Quaternion ClavicleL;
            public Quaternion ClavicleR;

            public Vector3 Shoulder(int hand) => hand == 0 ? ShoulderL : ShoulderR;
            public Vector3 Elbow(int hand) => hand == 0 ? ElbowL : ElbowR;
            public Vector3 Wrist(int hand) => hand == 0 ? WristL : WristR;
            public Quaternion WristRot(int hand) => hand == 0 ? WristRotL : WristRotR;
            public bool Posed(int hand) => (PosedMask & (1 << hand)) != 0;
        }

        /// <summary>
        /// Output of Solve. It is a class with readonly arrays so one instance can be reused, and
        /// Solve overwrites or resets every field it owns on each call.
        /// </summary>
        public class BodyPose
        {
            public float TorsoY;
            public Vector3 TorsoCenter;
            public Quaternion TorsoRotation;
            public Quaternion ChestRotation;
            /// <summary>
            /// Root of each limb chain: the shoulders for indices 0 and 1, the hips for 2 and 3.
            /// </summary>
            public readonly Vector3[] Joint = new Vector3[Limbs];
            public readonly Vector3[] Elbow = new Vector3[Limbs];
            public readonly Vector3[] Target = new Vector3[Limbs];
            /// <summary>
            /// Factor by which the upper and lower segment lengths were scaled to reach the target;
            /// 1 means unstretched.
            /// </summary>
            public readonly float[] Stretch = new float[Limbs];
            public Vector3 HeadPivot;
            public Quaternion HeadRotation;
            public readonly float[] FootPitchDegrees = new float[2];
            public bool TorsoPosed;
            public readonly Quaternion[] SpineRotation = new Quaternion[3];
            public readonly Quaternion[] ClavicleRotation = new Quaternion[2];
            public readonly bool[] HandPosed = new bool[2];
            public readonly Quaternion[] HandRotation = new Quaternion[2];
        }

        public const float IdleTolerance = 0.12f;
        public const float CadenceUrgencyMax = 3f;

        public const float StretchReflexFraction = 1.15f;
        public const float MaxVaultDip = 0.08f;
        public const float HeelRiseFraction = 0.05f;

        public const float CrouchStanceWiden = 0.08f;
        public const float CrouchToeOutDegrees = 20f;
        public const float CrouchKneeSplayDegrees = 35f;
        public const float AirFootSpread = 0.12f;
        public const float AirKneeSplayDegrees = 25f;

        /// <summary>
        /// Fills pose in a fixed order. Hips are computed before the limb loop reads them back as
        /// leg roots. The chest rotation is settled before it places the shoulders. The hold spine
        /// overrides the chest before any arm uses it.
        /// </summary>
        public static void Solve(in BodyInputs input, BodyPose pose)
        {
            Vector3 moveDir = MoveDirection(input);

            // Reset each call because BodyPose is reused; only an active hold or posed hand sets
            // these again below.
            pose.TorsoPosed = false;
            pose.HandPosed[0] = pose.HandPosed[1] = false;

            // The pelvis offset is clamped to −0.35…0.1 so a spring overshoot cannot sink or lift
            // the torso past those limits.
            float torsoY = input.TorsoY + Mathf.Clamp(input.PelvisOffset, PelvisOffsetMin, PelvisOffsetMax);

            float hipHeight = input.TorsoY + ClimberPartRegistry.JointOffsetFromTorso(4).y;
            // Speed here is the MoveDir intent magnitude, not the measured velocity, so gait
            // blends follow input.
            float froude = Froude(input.MoveDir.magnitude, hipHeight);

            BodyAxes(input, moveDir, out Vector3 bodyForward, out Vector3 bodyRight);
            // Walking goes from 0 at rest to 1 at 1.5 m/s intent; 0.75 m/s gives 0.5.
            float walking = Mathf.Clamp01(input.MoveDir.magnitude / WalkStanceFullPace);

            Quaternion torso = TorsoRotation(input, bodyForward, bodyRight);

            pose.TorsoY = torsoY;
            pose.TorsoCenter = input.BaseWorld + input.Yaw * new Vector3(0f, torsoY, 0f);
            pose.TorsoRotation = torso;

            float footFore0 = 0f, footFore1 = 0f;
            // The hip positions are stored as the leg joints. Each foot's fore/aft offset from its
            // hip is measured along the yaw-locked body forward, for chest twist and foot roll.
            for (int foot = 0; foot < 2; foot++)
            {
                Vector3 hip = pose.TorsoCenter + torso * ClimberPartRegistry.JointOffsetFromTorso(4 + foot);
                pose.Joint[2 + foot] = hip;
                float fore = Vector3.Dot(input.Foot(foot) - hip, bodyForward);
                if (foot == 0) footFore0 = fore; else footFore1 = fore;
            }

            float airborne = Mathf.Clamp01(input.Airborne);
            // The chest twists toward the trailing-foot side. A 0.3 m fore difference gives 20 ×
            // 0.3 = 6°, capped at ±12°, and the twist fades to zero as airborne reaches 1.
            float chestYaw = Mathf.Clamp(ChestCounterGainDegrees * (footFore1 - footFore0), -ChestYawMaxDegrees, ChestYawMaxDegrees) * (1f - airborne);
            pose.ChestRotation = torso * Quaternion.Euler(0f, chestYaw, 0f);

            // The grip pivot is computed every call but only read when a hold is active.
            Vector3 gripPivot = pose.TorsoCenter + torso * input.Hold.Pivot;
            // With a hold, the spine and clavicles come from hold angles relative to the torso.
            // The top spine segment becomes the chest, so the shoulders below attach to it.
            if (input.Hold.Active)
            {
                pose.SpineRotation[0] = torso * input.Hold.Spine0;
                pose.SpineRotation[1] = torso * input.Hold.Spine1;
                pose.SpineRotation[2] = torso * input.Hold.Spine2;
                pose.ClavicleRotation[0] = torso * input.Hold.ClavicleL;
                pose.ClavicleRotation[1] = torso * input.Hold.ClavicleR;
                pose.ChestRotation = pose.SpineRotation[2];
                pose.TorsoPosed = true;
            }

            pose.HeadPivot = pose.TorsoCenter + torso * new Vector3(0f, ClimberPartRegistry.HeadPivotY, 0f);
            // Prone bodies lift the head by pitching back from the pitched torso. Otherwise the
            // head follows yaw plus look pitch, negated because positive Euler x pitches down in
            // Unity.
            pose.HeadRotation = IsProne(input) ? torso * Quaternion.Euler(-ProneHeadLift, 0f, 0f) : input.Yaw * Quaternion.Euler(-(input.LookPitch + input.HeadLookOffset.y), input.HeadLookOffset.x, 0f);

            for (int limb = 0; limb < Limbs; limb++)
            {
                ClimberPartDefinition definition = ClimberPartRegistry.SlotDefinition(2 + limb);
                bool isArm = limb < 2;

                Vector3 shoulder;
                // Legs reuse the hip already stored in Joint. Arms hang off the chest normally, or
                // off the grip pivot when a hold is active.
                if (!isArm) shoulder = pose.Joint[limb];
                else if (!input.Hold.Active) shoulder = pose.TorsoCenter + pose.ChestRotation * ClimberPartRegistry.JointOffsetFromTorso(2 + limb);
                else shoulder = gripPivot + torso * input.Hold.Shoulder(limb);
                pose.Joint[limb] = shoulder;

                //Each arm is posed on its own: a hand that lost its hold frees back to anchored work.
                if (isArm && input.Hold.Active && input.Hold.Posed(limb))
                {
                    Vector3 posedElbow = gripPivot + torso * input.Hold.Elbow(limb);
                    Vector3 posedWrist = gripPivot + torso * input.Hold.Wrist(limb);
                    Vector3 towardWrist = (posedWrist - posedElbow).normalized;
                    pose.Elbow[limb] = posedElbow;
                    pose.Target[limb] = posedElbow + towardWrist * definition.LowerLength;
                    pose.Stretch[limb] = 1f;
                    pose.HandRotation[limb] = torso * input.Hold.WristRot(limb);
                    pose.HandPosed[limb] = true;
                    continue;
                }

                //Open hand tugged to the same grip as the body: pose directly instead of IK then rotate.
                if (isArm && input.Hold.Active && input.Hold.OffHandIK && limb == 0)
                {
                    Vector3 wrist = gripPivot + torso * input.Hold.WristL;
                    float forearm = ClimberPartRegistry.ArmForearmLength;
                    float reach = definition.UpperLength + forearm;
                    float scale = Mathf.Max(1f, (wrist - shoulder).magnitude / reach);
                    Vector3 elbow = SolveElbow(shoulder, wrist, definition.UpperLength * scale, forearm * scale, gripPivot + torso * input.Hold.ElbowL - shoulder, torso * Vector3.right);
                    pose.Elbow[limb] = elbow;
                    pose.Target[limb] = elbow + (wrist - elbow).normalized * (definition.LowerLength * scale);
                    pose.Stretch[limb] = scale;
                    pose.HandRotation[limb] = torso * input.Hold.WristRotL;
                    pose.HandPosed[limb] = true;
                    continue;
                }

                Vector3 target;
                float limitScale;
                Vector3 pole;
                if (isArm)
                {
                    float side = limb == 0 ? -1f : 1f;

                    // A detached arm swings freely. Swing is damped to nothing in the air, and
                    // absent arms get zero swing, abduction and elbow bend.
                    if (!input.Attached(limb))
                    {
                        float swing = input.Present(limb) ? input.ArmSwing(limb) * (1f - airborne) : 0f;
                        float swingDegrees = swing * Mathf.Rad2Deg;
                        swingDegrees += input.Present(limb) ? ArmForwardRestDegrees - ArmTravelBackDegrees * walking : 0f;

                        // Airborne arm raise is 65° plus 5° per m/s of vertical speed, with the
                        // added term clamped to ±20°; rising at 2 m/s gives 75°.
                        float flexDegrees = AirArmRaiseDegrees + Mathf.Clamp(AirArmRaisePerVy * input.Velocity.y, -AirArmRaiseVyMax, AirArmRaiseVyMax);
                        float abductionDegrees = input.Present(limb) ? Mathf.Lerp(ArmAbductionDegrees, flexDegrees, airborne) : 0f;
                        // The elbow blends from a 20° walking bend to 90° at full run. Forward
                        // swing pumps it further, and in the air it eases toward a fixed 30°.
                        float elbow = input.Present(limb) ? Mathf.Lerp(Mathf.Lerp(ArmWalkElbowDegrees, ArmRunElbowDegrees, RunBlend(froude)) + ArmFlexPumpDegrees * Mathf.Max(0f, swing) + ArmTravelBackDegrees * walking, AirArmElbowDegrees, airborne) : 0f;

                        // The free arm is posed against the chest rotation flattened to yaw, so
                        // torso lean does not tilt the swing plane.
                        FreeArmPose(shoulder, definition.UpperLength, definition.LowerLength, LevelYaw(pose.ChestRotation), swingDegrees, abductionDegrees, elbow, side, out Vector3 freeElbow, out Vector3 freeHand);
                        pose.Elbow[limb] = freeElbow;
                        pose.Target[limb] = freeHand;
                        pose.Stretch[limb] = 1f;
                        continue;
                    }

                    target = input.Anchor(limb);
                    // GrabbedArmLength is never shorter than the distance, so the anchored hand
                    // always reaches its anchor. Close anchors add slack so the elbow still bends.
                    float needed = GrabbedArmLength((target - shoulder).magnitude, definition.Reach);
                    limitScale = needed / definition.Reach;
                    //Pole along the body laterals (torso local +right/-left), not world right/left.
                    pole = ArmPole(pose.ChestRotation, side, (target - shoulder).normalized);
                }
                else
                {
                    // An absent leg hangs straight down at full reach. A present one targets its
                    // foot and stretches only when the foot is past reach, because needed never
                    // drops below Reach.
                    target = input.Present(limb) ? input.Foot(limb - 2) : shoulder + Vector3.down * definition.Reach;
                    float needed = Mathf.Max(definition.Reach, (target - shoulder).magnitude);
                    limitScale = needed / definition.Reach;
                    // Knee splay grows with crouch depth and airborne, and is mirrored per side:
                    // negative for the left leg, positive for the right.
                    pole = KneePole(target - shoulder, torso, (limb == 2 ? -1f : 1f) * (CrouchKneeSplayDegrees * CrouchFraction(input.TorsoY) + AirKneeSplayDegrees * airborne));
                }

                float stretch = limitScale;
                pose.Target[limb] = target;
                pose.Stretch[limb] = stretch;
                // If the pole lies along the limb, arms fall back to bending along torso right and
                // legs along torso forward.
                pose.Elbow[limb] = SolveElbow(shoulder, target, definition.UpperLength * stretch, definition.LowerLength * stretch, pole, torso * (isArm ? Vector3.right : Vector3.forward));
            }

            for (int foot = 0; foot < 2; foot++)
            {
                float footHeight = input.Foot(foot).y - input.BaseWorld.y;
                float footFore = foot == 0 ? footFore0 : footFore1;
                // Grounded feet roll with their fore offset and height. Airborne feet blend toward
                // 20° toes-down, and ungrounded but not airborne feet stay flat.
                pose.FootPitchDegrees[foot] = Mathf.Lerp(input.Grounded ? FootRollDegrees(footFore, footHeight) : 0f, AirToesDownDegrees, airborne);
            }
        }

        public static Vector3 KneePole(Vector3 hipToFoot, Quaternion torsoRotation, float splayDegrees = 0f)
        {
            // The knee bends perpendicular to both the leg and the torso's right axis, which is
            // first turned about world up by the splay angle to point knees outward.
            return Vector3.Cross(hipToFoot, torsoRotation * (Quaternion.AngleAxis(splayDegrees, Vector3.up) * Vector3.right));
        }

        public static Vector3 StrafeStagger(int foot, Vector3 moveDir, Vector3 bodyForward, Vector3 bodyRight, float walking)
        {
            float side = foot == 0 ? -1f : 1f;
            float lateral = Vector3.Dot(moveDir, bodyRight);
            // While strafing, one foot leads and the other trails along body forward. Full right
            // strafe at full walk shifts the right foot +0.15 m and the left −0.15 m.
            return bodyForward * (StrafeStaggerMeters * lateral * side * walking);
        }

        public static float ArmSwingTarget(float foreOpposite, float foreSame, float runBlend, float lateral)
        {
            // The swing is proportional to the fore gap between the opposite and same-side foot.
            // The gain doubles at full run and drops to 0.4 of itself under full strafe, and tanh
            // softly limits it below 0.8 rad.
            return SoftClamp(ArmSwingGainRadPerMeter * (1f + ArmSwingRunGain * runBlend) * Mathf.Lerp(1f, ArmSwingStrafeFraction, lateral) * (foreOpposite - foreSame), ArmSwingSoftMax);
        }

        /// <summary>
        /// Smooth limiter: near zero it returns the value unchanged, and it approaches ±max
        /// asymptotically instead of clipping.
        /// </summary>
        static float SoftClamp(float value, float max) => max * (float)System.Math.Tanh(value / max);

        public static Quaternion LevelYaw(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            forward.y = 0f;
            // Keeps only heading. A rotation looking straight up or down has no horizontal
            // forward, so it returns identity.
            return forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : Quaternion.identity;
        }

        public static void FreeArmPose(Vector3 shoulderWorld, float upperLength, float lowerLength, Quaternion chestRotation, float swingDegrees, float abductionDegrees, float flexDegrees, float side, out Vector3 elbow, out Vector3 hand)
        {
            // The upper arm starts pointing down in chest space. It is abducted outward about the
            // chest forward axis, mirrored by side, then swung forward about the chest right axis.
            Vector3 upperDir = chestRotation * (Quaternion.AngleAxis(-swingDegrees, Vector3.right) * Quaternion.AngleAxis(side * abductionDegrees, Vector3.forward) * Vector3.down);
            elbow = shoulderWorld + upperDir * upperLength;
            // The forearm bends from the upper-arm direction about the chest right axis, so the
            // elbow flexes in the swing plane.
            Vector3 lowerDir = Quaternion.AngleAxis(-flexDegrees, chestRotation * Vector3.right) * upperDir;
            hand = elbow + lowerDir * lowerLength;
        }

        public static float SwingSeconds(float legReach, float froude)
        {
            // A quarter-period-like pendulum time from leg length. A 0.8 m leg gives π × 0.5 ×
            // √(0.8/19.62) ≈ 0.32 s walking, and about 0.38 s at full run from the 20% stretch.
            return Mathf.PI * SwingPendulumFactor * Mathf.Sqrt(Mathf.Max(0.1f, legReach) / (2f * Gravity)) * (1f + RunSwingStretch * RunBlend(froude));
        }

        /// <summary>
        /// The share of the step cycle spent in swing, rising from 0.35 walking to 0.7 at full run.
        /// </summary>
        public static float SwingFraction(float froude) => 0.35f + 0.35f * RunBlend(froude);

        /// <summary>
        /// Linear 0..1 ramp over Froude 0.5–2.0, clamped at both ends; Froude 1.25 gives 0.5.
        /// </summary>
        public static float RunBlend(float froude) => Mathf.Clamp01((froude - RunFroudeStart) / (RunFroudeFull - RunFroudeStart));

        /// <summary>
        /// Step clearance rises from 0.12 m walking to 0.37 m at full run.
        /// </summary>
        public static float StepLiftHeight(float froude) => 0.12f + 0.25f * RunBlend(froude);

        public static Vector3 SwingPath(Vector3 from, Vector3 to, Vector3 moveDir, float t, float liftHeight, float runBlend)
        {
            // Cubic Bézier. The first handle kicks back against travel, by up to 0.2 m at run, and
            // rises 1.8× lift. The second handle sits 0.35× lift above the landing spot so the
            // foot comes down nearly vertically.
            Vector3 control0 = from - moveDir * (KickBackMeters * runBlend) + Vector3.up * (liftHeight * KickRise);
            Vector3 control1 = to + Vector3.up * (liftHeight * ApproachHeight);
            float u = 1f - t;
            return u * u * u * from + 3f * u * u * t * control0 + 3f * u * t * t * control1 + t * t * t * to;
        }

        public static float ToeOffRise(float stanceT, float walking)
        {
            // The heel starts lifting only after 60% of stance and eases up to 0.07 m at full walk
            // by the end; at rest walking is 0, so there is no lift.
            return ToeOffHeelLift * walking * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ToeOffStart, 1f, stanceT));
        }

        public static float EffectiveLegReach(float legReach) => legReach * 1.05f;

        public static float GaitExcursion(float hipHeight, float legReach)
        {
            float reach = EffectiveLegReach(legReach);
            float height = hipHeight - MaxVaultDip;
            // Half the horizontal travel a foot can make within reach at the dipped hip height,
            // floored at 0.05 m. With reach 0.42 and height 0.30 this is √(0.1764 − 0.09) ≈ 0.29
            // m.
            return Mathf.Sqrt(Mathf.Max(0.0025f, reach * reach - height * height));
        }

        /// <summary>
        /// Returns how far the torso must sink so a foot below its hip stays within effective
        /// reach, taking the larger of the two legs and capping it at 0.08 m.
        /// </summary>
        public static float VaultDrop(in BodyInputs input, float torsoY)
        {
            float drop = 0f;
            for (int foot = 0; foot < 2; foot++)
            {
                int limb = 2 + foot;
                if (!input.Present(limb) || input.LatchedLimb == limb) continue;

                float reach = EffectiveLegReach(ClimberPartRegistry.SlotDefinition(4 + foot).Reach);
                Vector3 hip = input.BaseWorld + input.Yaw * (Vector3.up * torsoY + ClimberPartRegistry.JointOffsetFromTorso(4 + foot));
                Vector3 toFoot = input.Foot(foot) - hip;
                float below = -toFoot.y;
                float flatSquared = toFoot.x * toFoot.x + toFoot.z * toFoot.z;
                // Feet level with or above the hip, or already within the reach sphere, need no
                // drop.
                if (below <= 0f || flatSquared + below * below <= reach * reach) continue;

                float reachable = Mathf.Sqrt(Mathf.Max(0f, reach * reach - flatSquared));
                // With reach 0.42, a flat offset of 0.2 and a foot 0.4 below, the reachable depth
                // is √(0.1764 − 0.04) ≈ 0.369, so the drop is 0.031.
                drop = Mathf.Max(drop, below - reachable);
            }

            return Mathf.Min(drop, MaxVaultDip);
        }

        /// <summary>
        /// Full foot spacing, widened by crouching at rest and narrowing to 0.32 m as walking
        /// reaches 1.
        /// </summary>
        public static float StanceSpread(float walking, float torsoY) => 2f * Mathf.Lerp(StanceHalfWidth + CrouchStanceWiden * CrouchFraction(torsoY), WalkStanceHalfWidth, walking);

        /// <summary>
        /// 0 when standing and 1 at floor height; InverseLerp clamps values outside that range.
        /// </summary>
        public static float CrouchFraction(float torsoY) => Mathf.InverseLerp(ClimberPartRegistry.TorsoCenterStanding, ClimberPartRegistry.TorsoCenterFloor, torsoY);

        public static Vector3 StanceFootLocal(int foot, float torsoY, float walking = 0f)
        {
            float side = foot == 0 ? -1f : 1f;
            float half = StanceHalfWidth + CrouchStanceWiden * CrouchFraction(torsoY);
            float x = side * Mathf.Lerp(half, WalkStanceHalfWidth, walking);
            // The forward offset is whatever remains of a fixed radius after hip height and
            // lateral offset; it is 0 when the radius is already used up.
            float z = Mathf.Sqrt(Mathf.Max(0f, StanceSlideSquared(foot, torsoY, x)));
            return new Vector3(x, 0f, z);
        }

        static float StanceSlideSquared(int foot, float torsoY, float x)
        {
            Vector3 hip = ClimberPartRegistry.JointOffsetFromTorso(4 + foot);
            float height = torsoY + hip.y;
            float lateral = x - hip.x;
            // Squared leftover of the fixed radius after subtracting the squared hip height and
            // the squared lateral distance; it goes negative when the hip is too far off.
            return 0.3997f * 0.3997f - height * height - lateral * lateral;
        }

        /// <summary>
        /// Forward squat pitch eases in with crouch depth, reaching 40° at the floor.
        /// </summary>
        public static float SquatPitchDegrees(float torsoY) => SquatPitchMaxDegrees * Mathf.SmoothStep(0f, 1f, CrouchFraction(torsoY));

        public static Quaternion LeanRotation(Vector3 leanAccel)
        {
            Vector3 lean = new Vector3(leanAccel.x, 0f, leanAccel.z);
            lean = Vector3.ClampMagnitude(lean, MaxLeanAccel);
            // The body up axis is tilted toward gravity plus lean, so the tilt angle is atan(lean
            // / 9.81); the clamp holds it to 10° at most.
            return Quaternion.FromToRotation(Vector3.up, (Vector3.up * Gravity + lean).normalized);
        }

        //The foot is boxy, the ball its leading underside: dorsiflex when the ground is above this foot
        //(driving off or toeing up the slope), plantarflex when it is below (reaching down a drop).
        public static float FootRollDegrees(float footFore, float heightAboveGround) => Mathf.Lerp(0f, Mathf.Clamp(FootRollGainDegrees * -footFore, -15f, 30f), Mathf.Clamp01(heightAboveGround / 0.05f));
        
        public static Quaternion GripFrame(Vector3 edgeDirection, Vector3 bisector, Vector3 reach)
        {
            // The hand's up axis points against the bisector, and the edge is flattened into that
            // plane to give the knuckle line.
            Vector3 normal = -bisector.normalized;
            Vector3 along = Vector3.ProjectOnPlane(edgeDirection, normal);
            if (along.sqrMagnitude < 1e-6f)
            {
                along = Vector3.ProjectOnPlane(Vector3.right, normal);
            }

            Vector3 knuckleAxis = Vector3.Cross(along.normalized, normal);
            // The knuckle axis is flipped if needed so the hand faces along reach rather than back
            // toward the body.
            if (Vector3.Dot(knuckleAxis, reach) < 0f)
            {
                knuckleAxis = -knuckleAxis;
            }
            
            return Quaternion.LookRotation(knuckleAxis, normal);
        }

        /// <summary>
        /// Adds slack that shrinks to zero at 2 m. With distance 1 and reach 0.6, facing is 0.5 and
        /// the result is 1 + 0.6 × 0.25 = 1.15.
        /// </summary>
        public static float GrabbedArmLength(float distance, float reach) { var facing = 1f - Mathf.Clamp01(distance / 2f); return distance + reach * facing * facing; }

        //The palm turns to the surface behind it in the same roll as the grip frame, so the knuckle
        //line still runs across the edge instead of slewing around with the hanging arm.
        public static Quaternion FlatHandFrame(Vector3 forearmDirection, Vector3 normal, Vector3 currentPalm) { Vector3 along = Vector3.ProjectOnPlane(forearmDirection, normal); if (along.sqrMagnitude < 1e-6f) along = Vector3.ProjectOnPlane(Vector3.forward, normal); if (along.sqrMagnitude < 1e-6f)along = Vector3.ProjectOnPlane(Vector3.right, normal); var palm = Vector3.Dot(currentPalm, normal) < 0f ? -normal : normal; return Quaternion.LookRotation(along.normalized, palm);}
        
        public static Quaternion SegmentRotation(Vector3 front, Vector3 dir)
        {
            Vector3 rolled = Vector3.ProjectOnPlane(front, dir);
            if (rolled.sqrMagnitude < 1e-6f)
            {
                rolled = Vector3.ProjectOnPlane(Vector3.up, dir);
            }

            // The segment's up axis runs against its direction, and its forward is the given front
            // flattened onto the segment, or world up when front is parallel.
            return Quaternion.LookRotation(rolled.normalized, -dir);
        }

        //Holds the elbow line close to the solved pole without collapsing into it.
        public static Vector3 SolveElbow(Vector3 start, Vector3 target, float upperLength, float lowerLength, Vector3 pole, Vector3 fallbackBend)
        {
            Vector3 toTarget = target - start;
            // The reach is clamped just below full extension and above 1 cm, so the square root
            // and the division stay defined.
            float distance = Mathf.Clamp(toTarget.magnitude, 0.01f, upperLength + lowerLength - 0.001f);
            Vector3 axis = toTarget.normalized;
            // Law of cosines along the root-to-target axis. Segments of 0.3 and 0.3 at distance
            // 0.4 give alongAxis 0.2 and bend √(0.09 − 0.04) ≈ 0.22.
            float alongAxis = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            float bend = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - alongAxis * alongAxis));

            // Only the pole's part perpendicular to the axis sets bend direction; a pole nearly
            // along the limb switches to the fallback.
            Vector3 toward = pole - axis * Vector3.Dot(pole, axis);
            if (toward.sqrMagnitude < 1e-4f)
            {
                toward = fallbackBend;
            }

            return start + axis * alongAxis + toward.normalized * bend;
        }

        //The bend direction stays on Cross(right, arm), so the elbow reads as bone
        //for a lowered arm; raised arms shade from hip-side toward outward-behind.
        public static Vector3 ArmPole(Quaternion bodyYaw, float side, Vector3 armDirection)
        {
            // Works in body-local space, so the side offsets below track the chest heading.
            Vector3 arm = Quaternion.Inverse(bodyYaw) * armDirection;
            Vector3 bend = Vector3.Cross(Vector3.right, arm); if (bend.sqrMagnitude < 1e-4f) bend = Vector3.back; bend.Normalize();
            Vector3 hipside = new Vector3(side * 0.35f, -0.9f, 0f).normalized;
            Vector3 overhead = new Vector3(side * 0.7f, -0.7f, 0.15f).normalized;
            // Lift is the world vertical component of the arm direction. −1 uses the pure bend, 0
            // the hip-side pole, and 1 the outward-behind overhead pole.
            float lift = Mathf.Clamp(armDirection.y, -1f, 1f);
            return bodyYaw * (lift <= 0f ? Vector3.Slerp(bend, hipside, 1f + lift) : Vector3.Slerp(hipside, overhead, lift)).normalized;
        }

        public static Vector3 HangingFootTarget(Vector3 hipWorld, Quaternion bodyRotation, float legsRaised, float reach, float verticalVelocity, float side)
        {
            float distance = reach * (1f - legsRaised);
            // A foot within reach of ground directly below plants on the hit point. When legs are
            // raised so far that the ray would be 5 cm or shorter, no ray is cast.
            if (distance > 0.05f && Physics.Raycast(hipWorld, Vector3.down, out RaycastHit floor, distance, GameGeneral.ALL_GROUND_LAYER_MASK, QueryTriggerInteraction.Ignore))
            {
                return floor.point;
            }

            float flick = Mathf.Clamp01(verticalVelocity / AirLegVelocityScale);
            float dip = Mathf.Clamp01(-verticalVelocity / AirLegVelocityScale);
            // Rising tucks the legs and falling extends them: rising at 2 m/s with legs not raised
            // gives direction 0.35 toward the tucked offset.
            float direction = Mathf.Clamp(legsRaised + AirLegRiseTuck * flick - AirLegFallExtend * dip, -1f, 1f);
            Vector3 rest = new Vector3(0f, -0.5f, 0.3f);
            Vector3 offsetDirection = direction >= 0f ? Vector3.Lerp(rest, new Vector3(0f, -0.15f, 0.45f), direction) : Vector3.Lerp(rest, new Vector3(0f, -0.85f, 0.1f), -direction);

            // The offset is in body space, scaled by reach and spread sideways by 0.12 m per side.
            return hipWorld + bodyRotation * (offsetDirection * reach + Vector3.right * (side * AirFootSpread));
        }

        //Unity clavicle rotations are asset-authored in the helper's mirrored pair space.
        //Mirroring both symmetric pairs yields each side's same anatomic pose.
        public static Vector3 Mirror(Vector3 v) => new Vector3(-v.x, v.y, v.z);
        /// <summary>
        /// Reflecting across the x = 0 plane keeps x and w and negates y and z of a quaternion.
        /// </summary>
        public static Quaternion Mirror(Quaternion q) => new Quaternion(q.x, -q.y, -q.z, q.w);
        /// <summary>
        /// Swaps left and right data while mirroring each value, so a right-hand hold becomes the
        /// matching left-hand hold; the shared spine and pivot are only mirrored.
        /// </summary>
        public static void MirrorHold(ref HoldInputs hold)
        {
            (hold.ShoulderL, hold.ShoulderR) = (Mirror(hold.ShoulderR), Mirror(hold.ShoulderL));
            (hold.ElbowL, hold.ElbowR) = (Mirror(hold.ElbowR), Mirror(hold.ElbowL));
            (hold.WristL, hold.WristR) = (Mirror(hold.WristR), Mirror(hold.WristL));
            (hold.WristRotL, hold.WristRotR) = (Mirror(hold.WristRotR), Mirror(hold.WristRotL));
            (hold.ClavicleL, hold.ClavicleR) = (Mirror(hold.ClavicleR), Mirror(hold.ClavicleL));
            hold.Spine0 = Mirror(hold.Spine0); hold.Spine1 = Mirror(hold.Spine1); hold.Spine2 = Mirror(hold.Spine2); hold.Pivot = Mirror(hold.Pivot);
            // Swaps the two mask bits: 1 (left) becomes 2 (right), and 3 stays 3.
            hold.PosedMask = (byte)(((hold.PosedMask & 1) << 1) | ((hold.PosedMask >> 1) & 1));
        }

        //Secondary pose from the item's grip marker:
        // primary item local transform, then target secondary grip local.
        public static void SecondaryGripFrame(Vector3 socketPosition, Quaternion socketRotation, Vector3 gripLocalPosition, Quaternion gripLocalRotation, Vector3 secondaryLocalPosition, Quaternion secondaryLocalRotation, out Vector3 position, out Quaternion rotation)
        {
            // The primary grip alignment gives the item's pose relative to the socket; the
            // secondary grip is then read from that item pose.
            GripAlignmentResult primary = HeldItemPlacement.AlignItemToHandMath(gripLocalPosition, gripLocalRotation);
            Quaternion itemRotation = socketRotation * primary.localRotation;
            Vector3 itemPosition = socketPosition + socketRotation * primary.localPosition;
            position = itemPosition + itemRotation * secondaryLocalPosition;
            rotation = itemRotation * secondaryLocalRotation;
        }

        public static void WristFromSocketTarget(Vector3 targetPosition, Quaternion targetRotation, Vector3 socketLocalPosition, Quaternion socketLocalRotation, out Vector3 wristPosition, out Quaternion wristRotation)
        {
            // Inverts a socket offset on the wrist: given where the socket must end up, it returns
            // the wrist pose so that the wrist times the socket-local offset lands on the target.
            wristRotation = targetRotation * Quaternion.Inverse(socketLocalRotation);
            wristPosition = targetPosition - wristRotation * socketLocalPosition;
        }

        public static Vector3 MoveDirection(in BodyInputs input)
        {
            // Only horizontal parts are used. Intent wins, measured ground velocity is the
            // fallback, and yaw forward is used when both are near zero.
            Vector3 groundVelocity = new Vector3(input.Velocity.x, 0f, input.Velocity.z);
            Vector3 moveIntent = new Vector3(input.MoveDir.x, 0f, input.MoveDir.z);
            if (moveIntent.sqrMagnitude < 1e-4f)
            {
                moveIntent = groundVelocity;
            }

            return moveIntent.sqrMagnitude > 1e-4f ? moveIntent.normalized : input.Yaw * Vector3.forward;
        }

        //Yaw-locked, so even a hard lean keeps torso forward but fore/aft reads against the body rather than the lean.

        public static void BodyAxes(in BodyInputs input, Vector3 moveDir, out Vector3 bodyForward, out Vector3 bodyRight)
        {
            // Forward follows yaw, flattened; right is Cross(up, forward), which is the +x side in
            // Unity's left-handed axes.
            bodyForward = input.Yaw * Vector3.forward;
            bodyForward.y = 0f;
            bodyForward = bodyForward.sqrMagnitude > 1e-4f ? bodyForward.normalized : moveDir;
            bodyRight = Vector3.Cross(Vector3.up, bodyForward);
        }

        /// <summary>
        /// Standalone entry that rebuilds the body axes itself, for callers outside Solve.
        /// </summary>
        public static Quaternion TorsoRotation(in BodyInputs input) { BodyAxes(input, MoveDirection(input), out Vector3 fwd, out Vector3 right); return TorsoRotation(input, fwd, right); }

        static Quaternion TorsoRotation(in BodyInputs input, Vector3 bodyForward, Vector3 bodyRight)
        {
            // The prone torso pitches 90° forward, backing off by up to 35° as arch goes to 1.
            if (IsProne(input)) return input.Yaw * Quaternion.Euler(ProneTorsoPitch - ProneArchDegrees * input.ProneArch, 0f, 0f);
            // Airborne bodies skip lean and squat and keep pure yaw.
            if (!input.Grounded) return input.Yaw;
            bool legPlanted = input.LegLeft || input.LegRight;
            float pitch = legPlanted ? SquatPitchDegrees(input.TorsoY) : 0f;
            float forwardSpeed = Vector3.Dot(input.MoveDir, bodyForward);

            // Forward lean adds quadratic drag: 3 m/s adds 0.04 × 9 × 9.81 ≈ 3.5 m/s², which
            // LeanRotation then caps at 1.73.
            float fore = Vector3.Dot(input.LeanAccel, bodyForward) + DragLeanCoefficient * forwardSpeed * Mathf.Abs(forwardSpeed) * Gravity;
            float side = Vector3.Dot(input.LeanAccel, bodyRight) * LateralLeanFraction;
            // Without legs, pitch follows forward speed at 8° per m/s, capped at ±15°.
            float slopePitch = legPlanted ? 0f : Mathf.Clamp(HandWalkLeanPerMps * forwardSpeed, -HandWalkLeanMax, HandWalkLeanMax);
            return LeanRotation(bodyForward * fore + bodyRight * side) * input.Yaw * Quaternion.Euler(pitch + slopePitch, 0f, 0f);
        }

        /// <summary>
        /// Prone means no limb present at all.
        /// </summary>
        public static bool IsProne(in BodyInputs input) => !input.ArmLeft && !input.ArmRight && !input.LegLeft && !input.LegRight;

        public static Vector3 HandStanceLocal(int hand) => new Vector3((hand == 0 ? -1f : 1f) * HandStanceHalfWidth, 0f, HandStanceForward);

        //Press envelope: full through the pull portion, then back off to a coast level.
        public static float BurstEnvelope(float phase) => phase < BurstPullEnd ? 1f : BurstCoast;

        /// <summary>
        /// Zero through the hop phase, full from 0.35 to 0.75, then 0.3.
        /// </summary>
        public static float ProneEnvelope(float phase) => phase < ProneHopPhase ? 0f : phase < 0.75f ? 1f : 0.3f;

        /// <summary>
        /// The arch eases from 0 to 1 across the hop phase and drops back to 0 once the phase
        /// passes 0.35.
        /// </summary>
        public static float ProneArch(float phase) => phase < ProneHopPhase ? Mathf.SmoothStep(0f, 1f, phase / ProneHopPhase) : 0f;
    }
}
