/*
 * Simulates and replicates a limbed climbing body that a physics sphere carries. Each tick,
 * MovementUpdate mirrors the inventory's body slots, steps predicted physics on the local client,
 * resolves hand grips, body rotation and leg support, and then runs either climb or ground
 * movement followed by tether pulls. After that the leg gait (or the legless hand gait), the
 * pelvis spring and the arm swing update the synced pose state. Other peers feed that replicated
 * state through FillBodyInputs into ClimberPose.Solve to rebuild the same pose, and the same
 * solved pose places trigger capsules used as hurtboxes. On the server, PreSimulate copies tick
 * state into the rigidbody and PostSimulate copies the result back.
 */
using System;
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// A climbing character: a physics sphere carries a torso whose head, arms and legs are
    /// inventory parts. Hands grip ledges, props and corpses, legs walk with a procedural gait,
    /// and without legs the body crawls on its hands, lunges on one arm or drags itself prone.
    /// </summary>
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class ClimberPawn : BasePlayablePawnLogic, ISyncedPhysicsBody, IRagdollSpawner
    {
        /// <summary>
        /// Synced is the base flag set. SyncedSmooth adds interpolation and SyncedPose adds lag
        /// compensation on top of that, so pose fields can be rewound. SyncedSimulation is a
        /// separate set used for gait and simulation state.
        /// </summary>
        private const SyncFlags Synced = (SyncFlags)64;
        private const SyncFlags SyncedSmooth = Synced | SyncFlags.Interpolated;
        private const SyncFlags SyncedPose = SyncedSmooth | SyncFlags.LagCompensated;
        private const SyncFlags SyncedSimulation = (SyncFlags)72;

        /// <summary>Arms and legs: 0 and 1 are the left and right arm, 2 and 3 the left and right leg.</summary>
        public const int LimbCount = 4;

        /// <summary>
        /// Only limbs 0 and 1, the arms, can grip, so every per-hand array and loop is sized by
        /// this count.
        /// </summary>
        public const int HandCount = 2;

        /// <summary>
        /// None applies whenever any leg is usable. Mode picks among the other values from the
        /// limbs that are left.
        /// </summary>
        private enum LeglessMode { None, HandWalk, Burst, Hang, Prone }

        /// <summary>
        /// Indexed by hand. While an item is held, GripKey ignores this table and uses the
        /// right-hand key for both hands.
        /// </summary>
        private static readonly GameKeys[] GripKeys = { GameKeys.GripLeftHand, GameKeys.GripRightHand };

        /// <summary>
        /// Minimum height kept between a swinging foot or hand and the ground probed directly under
        /// it.
        /// </summary>
        private const float StepNosingClearance = 0.02f;

        /// <summary>
        /// Ground target speed in units per second before the leg-count, lowering and sprint scales
        /// in GroundMovement are applied.
        /// </summary>
        private const float MaxSpeed = 3f;
        private const float SprintSpeedScale = 1.5f;
        /// <summary>
        /// A tap from standing gives a launch factor of one third. Launch then adds JumpForce ×
        /// √factor upward, so 3.77 × 0.577 ≈ 2.18.
        /// </summary>
        private const float JumpTapFactor = 0.33333334f;
        /// <summary>
        /// Added per unit of crouch gained while charging. A full charge from standing gives 1/3 +
        /// 7/6 = 1.5, so the launch is 3.77 × √1.5 ≈ 4.62.
        /// </summary>
        private const float JumpChargeBonus = 1.1666666f;
        /// <summary>
        /// The torso lowers this much per tick while a jump charges, so going from standing to
        /// fully lowered takes ten ticks.
        /// </summary>
        private const float JumpChargePerTick = 0.1f;
        /// <summary>
        /// Rate at which an airborne, ungripping body straightens its torso back to zero lowering.
        /// </summary>
        private const float JumpExtendPerTick = 0.2f;
        private const float OneLegJumpScale = 0.5f;
        private const float HandJumpScale = 0.4f;
        /// <summary>
        /// Ground and air rates for the Vector3.MoveTowards that pulls horizontal velocity toward
        /// the wish velocity each tick.
        /// </summary>
        private const float GroundAcceleration = 40f;
        private const float AirAcceleration = 10f;
        /// <summary>
        /// While climbing, velocity along the wish grows by ClimbAcceleration × dt until its
        /// component reaches ClimbSpeed. ClimbDrag then scales the whole velocity by 1 − 1.5·dt.
        /// </summary>
        private const float ClimbSpeed = 3f;
        private const float ClimbAcceleration = 15f;
        private const float ClimbDrag = 1.5f;
        /// <summary>
        /// Rigidbody angular damping, applied both to the server body and to the client's
        /// prediction body.
        /// </summary>
        private const float AngularDamping = 1.5f;
        /// <summary>
        /// Fraction of the remaining angle closed per tick when the body's rotation is driven
        /// toward the facing yaw.
        /// </summary>
        private const float DrivenRotationSmoothing = 0.134f;
        /// <summary>
        /// Gains for the angular-velocity nudges that right a freely rotating body and turn a
        /// hanging body toward the look yaw.
        /// </summary>
        private const float RightingSpring = 15f;
        private const float YawSpring = 10f;
        /// <summary>
        /// A stretched tether accelerates the body by PullSpring × excess length, capped at
        /// PullMaxAccel for ledges and at CorpsePullMaxAccel for corpses and anchored latches.
        /// </summary>
        private const float PullSpring = 40f;
        private const float PullMaxAccel = 30f;
        private const float CorpsePullMaxAccel = 60f;
        /// <summary>
        /// Force on a hauled corpse part at the full corpse cap. It scales down in proportion to
        /// the body's own pull acceleration.
        /// </summary>
        private const float CorpsePullForce = 45f;
        /// <summary>
        /// Excess stretch over which tether tension and latch strain ramp from 0 to 1.
        /// </summary>
        private const float StrainSlack = 0.5f;
        /// <summary>
        /// Peak horizontal drag speed toward a latch that its latcher does not anchor.
        /// </summary>
        private const float LatchDragSpeed = 0.5f;
        /// <summary>
        /// LatchSlack is this fraction of a slot's latch reach, floored at MinLatchSlack.
        /// </summary>
        private const float LatchStretchFraction = 0.6f;
        private const float MinLatchSlack = 0.1f;
        /// <summary>
        /// Latch reach used for the head, slot 0. Limbs use their part's reach instead.
        /// </summary>
        private const float HeadLatchReach = 0.15f;

        /// <summary>
        /// Created on the first VisualUpdate and destroyed in OnDestroy.
        /// </summary>
        private LimbTearAudio _tearAudio;

        /// <summary>
        /// Speed scales for one usable leg and for hand walking. CrawlSpeedScale also shortens the
        /// forward lead of foot and hand placements.
        /// </summary>
        private const float OneLegSpeedScale = 0.5f;
        private const float CrawlSpeedScale = 0.7f;

        /// <summary>Speed factor with the torso fully lowered.</summary>
        private const float LoweredSpeedScale = 0.4f;

        /// <summary>How far below the torso the ground probes reach.</summary>
        private const float PlantProbeDistance = 0.35f;

        /// <summary>Vertical window around the body's ground height in which a foot's own ground is accepted.</summary>
        private const float FootGroundWindow = 0.5f;

        /// <summary>How far a foot without its own ground may stray sideways from the body's contact point.</summary>
        private const float FootHalfWidth = 0.1f;

        /// <summary>The deepest drop below the body that is still snapped down onto while grounded.</summary>
        private const float SnapDownDistance = 0.35f;

        /// <summary>
        /// Height of the probed ground relative to the body origin, written by ProbeLegSupport. It
        /// is positive when the ground is above the origin and reset to 0 when the probe misses.
        /// </summary>
        private float _groundError;
        /// <summary>
        /// Local-frame hit point of the last support probe, or the body position when the probe
        /// missed. GroundUnder falls back toward it.
        /// </summary>
        private Vector3 _groundContact;

        /// <summary>
        /// Radius of the body sphere. SphereCenter lifts the sphere's centre SphereLift above the
        /// torso height.
        /// </summary>
        private const float SphereRadius = 0.5f;
        private const float SphereLift = 0.15f;
        /// <summary>
        /// Support-spring gains before the legs have settled. The Settled variants replace them
        /// once the body has been within SettledTolerance of its ground.
        /// </summary>
        private const float SupportSpring = 30f;
        private const float SupportDamping = 10f;
        private const float MaxLegAcceleration = 25f;
        private const float SupportSpringSettled = 90f;
        private const float SupportDampingSettled = 18f;
        private const float MaxLegAccelerationSettled = 60f;
        /// <summary>
        /// Once the support error stays under this many units, _legsSettled switches the spring to
        /// its stiffer gains. The flag stays set until the body leaves the ground.
        /// </summary>
        private const float SettledTolerance = 0.03f;
        /// <summary>
        /// Support strength for one leg and for hand walking. Stiffness and the acceleration cap
        /// scale linearly with it, and damping scales with its square root.
        /// </summary>
        private const float OneLegSupportScale = 0.5f;
        private const float HandSupportScale = 0.6f;
        /// <summary>
        /// Per-tick rate at which _torsoLowered and _legsRaised approach the scroll target.
        /// </summary>
        private const float LegMovePerTick = 0.1f;

        /// <summary>
        /// One physics material shared by every pawn, created on first use by SlickMaterial.
        /// </summary>
        private static UnityEngine.PhysicsMaterial _slick;

        /// <summary>
        /// Horizontal acceleration that pushes an unsupported sphere off an edge found within
        /// LipSweepDistance below it.
        /// </summary>
        private const float LipSlideAcceleration = 15f;
        private const float LipSweepDistance = 0.2f;

        /// <summary>
        /// Set in PreSimulate and consumed exactly once by TakeTickStartPosition, which falls back
        /// to the current position when it is null.
        /// </summary>
        private Vector3? _prePhysicsPosition;
        /// <summary>
        /// Scratch inputs reused by VaultDropNow each tick so that no new struct is filled per
        /// call.
        /// </summary>
        private ClimberPose.BodyInputs _vaultInputs;

        private Rigidbody _rb;
        private SphereCollider _sphere;
        private ClimberRig _rig;
        private ClimberHeldItemRig _heldRig;
        /// <summary>
        /// Only the local, non-server client owns these. MovementUpdate creates them on demand and
        /// steps them once per tick.
        /// </summary>
        private PhysicsScene _predictionPhysics;
        private Rigidbody _predictionBody;

        /// <summary>
        /// Replicated copies of inventory slots 0 to 5. The server writes them in
        /// RefreshBodyMirror, and every limb query reads them.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyHead;
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyTorso;
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyLeftArm;
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyRightArm;
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyLeftLeg;
        [SyncVarFlags(Synced)] private SyncVar<ItemType> _bodyRightLeg;

        /// <summary>
        /// Hand targets in the physics manager's local frame. They serve as grip points, gait
        /// plants or swing positions depending on the current mode.
        /// </summary>
        [SyncVarFlags(SyncedSmooth)] private SyncVar<Vector3> _anchorLeftHand;
        [SyncVarFlags(SyncedSmooth)] private SyncVar<Vector3> _anchorRightHand;
        /// <summary>
        /// One bit per hand, set while a legless gait has that hand on the ground. FillBodyInputs
        /// ORs these bits into the attached flags so the pose treats planted hands as gripping.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<byte> _handPlants;
        /// <summary>
        /// Progress through one lunge or prone-hop cycle, from 0 up to but not including 1.
        /// </summary>
        [SyncVarFlags(SyncedSimulation)] private SyncVar<float> _burstPhase;
        [SyncVarFlags(SyncedSmooth)] private SyncVar<float> _proneArch;
        /// <summary>
        /// Palm orientation stored when a grip is taken. It stays zero until the first grip, which
        /// GripFrame reports as identity.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<Quaternion> _gripFrameLeft;
        [SyncVarFlags(Synced)] private SyncVar<Quaternion> _gripFrameRight;
        /// <summary>
        /// One bit per hand, set while that hand grips a ledge, prop or corpse part.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<byte> _attachedFlags;
        /// <summary>
        /// Corpse grips: the ragdoll entity, the gripped part index and the grip point in that
        /// part's local space, so the anchor can follow the part.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<EntitySharedReference> _grabbedLeft;
        [SyncVarFlags(Synced)] private SyncVar<EntitySharedReference> _grabbedRight;
        [SyncVarFlags(Synced)] private SyncVar<byte> _grabbedPartLeft;
        [SyncVarFlags(Synced)] private SyncVar<byte> _grabbedPartRight;
        [SyncVarFlags(Synced)] private SyncVar<Vector3> _grabOffsetLeft;
        [SyncVarFlags(Synced)] private SyncVar<Vector3> _grabOffsetRight;
        /// <summary>
        /// Tether tension quantised to 0 to 255 so that peers can drive tear audio.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<byte> _pullTensionLeft;
        [SyncVarFlags(Synced)] private SyncVar<byte> _pullTensionRight;

        /// <summary>
        /// Fraction of this tick's wish that pulled away from an anchored latch. ClampWishToTethers
        /// writes it and ApplyGrabPull reads it.
        /// </summary>
        private float _latchEffort;

        /// <summary>
        /// Latch state: who holds this body, which body slot is held, and the latcher's mouth
        /// position in the local frame.
        /// </summary>
        [SyncVarFlags(Synced)] private SyncVar<EntitySharedReference> _latchedBy;
        [SyncVarFlags(Synced)] private SyncVar<byte> _latchSlot;
        [SyncVarFlags(SyncedSmooth)] private SyncVar<Vector3> _latchAnchor;

        /// <summary>
        /// Scroll-driven postures, each from 0 to 1: how far the torso is lowered on the ground and
        /// how far the legs are raised while hanging or airborne.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<float> _torsoLowered;
        [SyncVarFlags(SyncedPose)] private SyncVar<float> _legsRaised;
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector3> _footEffectorLeft;
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector3> _footEffectorRight;
        /// <summary>
        /// Gait cycle phase from 0 to 1. The hand gait reuses it along with the planted and
        /// step-from points, with the left hand on the left-foot fields and the right hand on the
        /// right-foot fields.
        /// </summary>
        [SyncVarFlags(SyncedSimulation)] private SyncVar<float> _gaitPhase;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<Vector3> _gaitPlantedLeft;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<Vector3> _gaitPlantedRight;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<Vector3> _gaitStepFromLeft;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<Vector3> _gaitStepFromRight;
        /// <summary>
        /// Bit layout: bits 0-1 mark a foot as valid, bits 2-3 mark a foot as stepping, bits 4-5
        /// mark a hand as valid and bits 6-7 mark a hand as stepping.
        /// </summary>
        [SyncVarFlags(SyncedSimulation)] private SyncVar<byte> _gaitFlags;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<bool> _legsSettled;
        /// <summary>
        /// Can hold a zero quaternion before the first write, so reads go through ValidOr.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<Quaternion> _bodyRotation;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<Vector3> _angularVelocity;
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector3> _leanAccel;
        /// <summary>
        /// x is the pelvis offset and y its velocity, stepped as a damped spring in
        /// UpdatePelvisSpring.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector2> _pelvisSpring;
        /// <summary>
        /// Per arm, x is the swing position and y its velocity, stepped by StepArmSpring.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector2> _armSwingLeft;
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector2> _armSwingRight;
        /// <summary>
        /// Smoothed planar velocity. Its direction orients the gait and its length sets the walk
        /// blend.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<Vector3> _moveDir;
        /// <summary>
        /// Eased toward 1 while airborne and toward 0 on the ground at AirPoseRatePerTick. It fades
        /// arm swing out in the air.
        /// </summary>
        [SyncVarFlags(SyncedPose)] private SyncVar<float> _airborne;
        /// <summary>
        /// Whether a jump is charging, and the torso lowering at the moment the charge began, so
        /// only the extra crouch earns the charge bonus.
        /// </summary>
        [SyncVarFlags(SyncedSimulation)] private SyncVar<bool> _jumpCharging;
        [SyncVarFlags(SyncedSimulation)] private SyncVar<float> _jumpChargeStart;

        /// <summary>
        /// Per-tick placement targets. Indices are feet during UpdateGait and hands during
        /// HandWalk.
        /// </summary>
        private readonly Vector3[] _gaitDesired = new Vector3[2];

        private Transform _hurtRoot;

        private Transform _hurtTorso;
        private Transform _hurtHead;
        /// <summary>
        /// One transform per limb for each segment. Entries stay null for limbs that were missing
        /// at the last rebuild.
        /// </summary>
        private readonly Transform[] _hurtUpper = new Transform[LimbCount];

        private readonly Transform[] _hurtLower = new Transform[LimbCount];

        /// <summary>
        /// The six body parts the hurtboxes were last built for. Any difference triggers a rebuild.
        /// </summary>
        private bool _hurtBuiltOnce;

        private readonly ItemType[] _hurtBuilt = new ItemType[6];

        /// <summary>
        /// The last solved pose. Besides the hurtboxes, latch selection, LatchPointWorld and
        /// SpawnRagdoll read it, so it is only as fresh as the last PoseHurtboxes call.
        /// </summary>
        private readonly ClimberPose.BodyPose _hurtPose = new ClimberPose.BodyPose();

        private ClimberPose.BodyInputs _hurtInputs;

        public ClimberPawn(EntityParams entityParams) : base(entityParams)
        {
        }

        public override GameType GameType => GameType.Climber;
        public override bool FirstPerson => true;
        public override bool SupportsAltLook => true;

        public override GameKeys RebindableKeys =>
            GameKeys.Left | GameKeys.Forward | GameKeys.Right | GameKeys.Back | GameKeys.Jump | GameKeys.Fire |
            GameKeys.Item1 | GameKeys.Item2 | GameKeys.Item3 | GameKeys.Item4 | GameKeys.Item5 | GameKeys.Item6 |
            GameKeys.Dash | GameKeys.AltLook | GameKeys.Crouch | GameKeys.GripLeftHand | GameKeys.GripRightHand;

        public override bool InteractsByKey => false;
        protected override AddressableName CoreAssetPath => AddressableName.Climber__Pawns__Climber_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Climber__Pawns__Climber_Visual;
        protected override InventoryPresetType InventoryPreset => InventoryPresetType.ClimberBody;

        /// <summary>
        /// The ground layers minus the CharacterController layer, used by the foot and hand ground
        /// rays in GroundUnder.
        /// </summary>
        private static int FootRayMask =>
            GameGeneral.ALL_GROUND_LAYER_MASK & ~(1 << LayerMask.NameToLayer("CharacterController"));

        /// <summary>Body slots: head 0, torso 1, arms 2-3, legs 4-5.</summary>
        public ItemType BodyPart(int bodySlot)
        {
            // Any slot outside 0 to 4 falls through to the right leg, including negative numbers
            // and numbers above 5.
            return bodySlot switch
            {
                0 => _bodyHead.Value,
                1 => _bodyTorso.Value,
                2 => _bodyLeftArm.Value,
                3 => _bodyRightArm.Value,
                4 => _bodyLeftLeg.Value,
                _ => _bodyRightLeg.Value,
            };
        }

        /// <summary>
        /// Maps limbs 0 to 3 onto body slots 2 to 5.
        /// </summary>
        private static int LimbBodySlot(int limb) => 2 + limb;

        public ItemType LimbPart(int limb) => BodyPart(LimbBodySlot(limb));

        public bool LimbExists(int limb) => LimbPart(limb) != ItemType.Empty;

        /// <summary>A limb that exists and is not held by a latch.</summary>
        public bool LimbUsable(int limb) => LimbExists(limb) && LatchedLimb != limb;

        public bool HasLegs => LegCount > 0;

        /// <summary>
        /// Counts usable legs, so a latched leg lowers LegCount even though its part is still
        /// present.
        /// </summary>
        private int LegCount => (LimbUsable(2) ? 1 : 0) + (LimbUsable(3) ? 1 : 0);

        private int ArmCount => (LimbUsable(0) ? 1 : 0) + (LimbUsable(1) ? 1 : 0);

        /// <summary>
        /// A free hand is usable, not taken by the held item and not gripping anything. Mode uses
        /// FreeArmCount to choose between lunging and hand walking.
        /// </summary>
        private bool FreeHand(int hand) => LimbUsable(hand) && !HandOccupied(hand) && !LimbAttached(hand);

        private int FreeArmCount => (FreeHand(0) ? 1 : 0) + (FreeHand(1) ? 1 : 0);

        /// <summary>No legs and no arms at all: the body drags itself along the ground.</summary>
        public bool Prone => !HasLegs && !LimbExists(0) && !LimbExists(1);

        public bool HandWalking => Mode == LeglessMode.HandWalk;

        /// <summary>
        /// Horizontal length, ignoring y.
        /// </summary>
        private static float Horizontal(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Foot flags use bits 0-1 for valid and bits 2-3 for stepping. The hand accessors further
        /// down use bits 4-7.
        /// </summary>
        private bool GaitValid(int foot) => (_gaitFlags.Value & (1 << foot)) != 0;
        private bool GaitStepping(int foot) => (_gaitFlags.Value & (1 << (2 + foot))) != 0;

        /// <summary>
        /// Sets or clears a single bit of _gaitFlags without touching the other seven.
        /// </summary>
        private void SetGaitFlag(int bit, bool value)
        {
            if (value) _gaitFlags.Value |= (byte)(1 << bit);
            else _gaitFlags.Value &= (byte)~(1 << bit);
        }

        private void SetGaitValid(int foot, bool value) => SetGaitFlag(foot, value);

        private void SetGaitStepping(int foot, bool value) => SetGaitFlag(2 + foot, value);

        private Vector3 GaitPlanted(int foot) => foot == 0 ? _gaitPlantedLeft.Value : _gaitPlantedRight.Value;

        private void SetGaitPlanted(int foot, Vector3 value)
        {
            if (foot == 0) _gaitPlantedLeft.Value = value;
            else _gaitPlantedRight.Value = value;
        }

        private Vector3 GaitStepFrom(int foot) => foot == 0 ? _gaitStepFromLeft.Value : _gaitStepFromRight.Value;

        private void SetGaitStepFrom(int foot, Vector3 value)
        {
            if (foot == 0) _gaitStepFromLeft.Value = value;
            else _gaitStepFromRight.Value = value;
        }

        /// <summary>Phase of one foot along its own cycle: the two feet run half a cycle apart.</summary>
        private static float FootPhase(float phase, int foot) => foot == 0 ? phase : (phase + 0.5f) % 1f;

        /// <summary>
        /// Steps the legs: airborne feet hang below their hips, grounded feet plant and swing along
        /// the walking cycle. Without a grounded leg the hands take over the gait.
        /// </summary>
        private void UpdateGait()
        {
            // Works on the tick's unsmoothed state. Only the grounded path runs the stride logic
            // below.
            var grounded = _isGrounded.Value;
            var planar = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
            var speed = planar.magnitude;
            var facing = BodyRotation;
            var direction = new Vector3(_moveDir.Value.x, 0f, _moveDir.Value.z);
            // The stride direction falls back from the smoothed move direction to the raw planar
            // velocity, and from that to the body's forward when both are near zero.
            if (direction.sqrMagnitude < 1e-4f) direction = planar;
            direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : facing * Vector3.forward;

            // Torso height including the pelvis spring offset, clamped to the same range that the
            // pose solver accepts.
            var center = TorsoCenterY + Mathf.Clamp(_pelvisSpring.Value.x, ClimberPose.PelvisOffsetMin, ClimberPose.PelvisOffsetMax);

            // Height of the torso above the probed ground. For example, ground found 0.1 below the
            // origin makes the torso 0.1 higher above it.
            var torsoHeight = center - _groundError;
            var grounding = false;
            // The shortest reach among grounded legs. It sets the stride size for both feet.
            var legReach = float.MaxValue;
            for (var foot = 0; foot < 2; foot++)
            {
                var leg = 2 + foot;
                // A missing leg has no gait. Its effector is parked at the body origin.
                if (!LimbExists(leg))
                {
                    SetGaitValid(foot, false);
                    SetGaitStepping(foot, false);
                    SetFootEffector(foot, _position.Value);
                    continue;
                }

                // A latched leg leaves the gait and its foot follows the latch anchor.
                if (LatchedLimb == leg)
                {
                    SetGaitValid(foot, false);
                    SetGaitStepping(foot, false);
                    SetFootEffector(foot, _latchAnchor.Value);
                    continue;
                }

                // Airborne, the foot trails the hip toward its hanging pose.
                if (!grounded)
                {
                    SetGaitValid(foot, false);
                    SetGaitStepping(foot, false);
                    // The hip in world space, where the airborne foot hangs from.
                    var homeWorld = _unityPhys.ToWorld(_position.Value + facing *
                                    (Vector3.up * center + ClimberPartRegistry.JointOffsetFromTorso(4 + foot)));
                    var home = ClimberPose.HangingFootTarget(homeWorld, facing, _legsRaised.Value, LimbReach(leg), _velocity.Value.y,
                        foot == 0 ? -1f : 1f);
                    // The hip's world position one tick earlier. Measuring the foot against it
                    // keeps the foot's previous offset while the body moves.
                    var carried = homeWorld - _velocity.Value * EntityManager.DeltaTimeF;
                    var drift = _unityPhys.ToWorld(FootEffector(foot, false)) - carried;
                    // If the foot has drifted more than 1.5 leg reaches from the hip, it snaps
                    // straight to its hanging target. Otherwise it eases toward that target by
                    // AirFootSmoothing per tick.
                    var correction = drift.magnitude > LimbReach(leg) * 1.5f
                        ? home - homeWorld
                        : Vector3.Lerp(drift, home - homeWorld, ClimberPose.AirFootSmoothing);
                    SetFootEffector(foot, _unityPhys.ToLocal(homeWorld + correction));
                    continue;
                }

                grounding = true;
                legReach = Mathf.Min(legReach, LimbReach(leg));
            }
            // Reached when no existing, unlatched leg is grounded: airborne, legless, or every leg
            // latched. The hands then take over.
            if (!grounding)
            {
                UpdateHandGait();
                return;
            }

            // Feet are down: the hand gait's state resets.
            _handPlants.Value = 0;
            // Clears the lunge and prone phase so a later legless spell starts its cycle from 0.
            _burstPhase.Value = 0f;

            // Hip height above the ground, which feeds the Froude number and the stride length.
            var hip = torsoHeight + ClimberPartRegistry.JointOffsetFromTorso(4).y;
            var excursion = ClimberPose.GaitExcursion(hip, legReach);
            var froude = ClimberPose.Froude(speed, hip);
            var swing = ClimberPose.SwingFraction(froude);
            var running = ClimberPose.RunBlend(froude);
            var tempo = Mathf.Lerp(1f, 1f, running);
            // Used as a rate: the phase advances by period × dt each tick. The second bound keeps
            // each stance from covering more than 2·excursion/1.3 of travel. For example, at speed
            // 3, swing 0.4 and excursion 0.5 it is 3 × 0.6 × 1.3 / 1 = 2.34 cycles per second.
            var period = Mathf.Max(swing / ClimberPose.SwingSeconds(legReach, froude),
                speed * (1f - swing) * 1.3f / (2f * tempo * excursion));
            // 0 when standing and 1 at WalkStanceFullPace, blending the stance from standing
            // toward walking.
            var walkBlend = Mathf.Clamp01(_moveDir.Value.magnitude / ClimberPose.WalkStanceFullPace);
            var forward = facing * Vector3.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-4f ? forward.normalized : direction;
            // The body's right-hand horizontal axis, used to stagger feet when strafing.
            var side = Vector3.Cross(Vector3.up, forward);
            var lift = ClimberPose.StepLiftHeight(froude);
            // How far the body travels in half a stance. It leads each foot's placement along the
            // stride. With the numbers above it is 3 × 0.6 / (2 × 2.34) ≈ 0.385.
            var phaseShift = speed * (1f - swing) / (2f * period);
            // Below 0.3 units per second the feet only step when a placement is owed, and no
            // toe-off rise is shown.
            var walking = speed >= 0.3f;

            // Desired placements first; feet without a valid plant reseed from under themselves.
            var startingStride = walking;
            // A foot that is already mid-swing keeps the cycle advancing even if the body has
            // stopped.
            var stepping = GaitStepping(0) || GaitStepping(1);
            for (var foot = 0; foot < 2; foot++)
            {
                // Legs that are missing or latched were already handled above and keep no
                // placement.
                if (!LimbUsable(2 + foot)) continue;

                var footPhase = FootPhase(_gaitPhase.Value, foot);
                // Seconds left in the foot's swing, so the placement is predicted for where the
                // body will be at landing. For example, footPhase 0.1 with swing 0.4 and period 2
                // gives 0.15 s.
                var travel = GaitStepping(foot) && footPhase < swing ? (swing - footPhase) / period : 0f;
                // The target combines the landing-time stance point, the stride lead and the
                // strafe stagger, snapped onto the ground under the predicted hip.
                var desired = FootGround(foot,
                    _position.Value + planar * travel + facing * ClimberPose.StanceFootLocal(foot, torsoHeight, walkBlend) +
                    direction * (phaseShift * CrawlSpeedScale) +
                    ClimberPose.StrafeStagger(foot, direction, forward, side, walkBlend),
                    planar * travel);
                _gaitDesired[foot] = desired;
                // A foot without a valid plant is reseeded onto the ground under its current
                // effector and is not counted as stepping.
                if (!GaitValid(foot))
                {
                    SetGaitValid(foot, true);
                    SetGaitStepping(foot, false);
                    SetGaitPlanted(foot, FootGround(foot, FootEffector(foot, false)));
                }

                // A placement further than IdleTolerance from the plant is owed, which keeps the
                // phase advancing even at a standstill.
                if (Horizontal(desired - GaitPlanted(foot)) > ClimberPose.IdleTolerance) stepping = true;
            }

            // A planted foot that lags far behind its placement speeds the cadence up.
            var slack = 1f;
            // Slack is the worst planted-foot lag measured in excursions, never below 1. For
            // example, a lag of 0.75 with an excursion of 0.5 multiplies the cadence by 1.5, up to
            // CadenceUrgencyMax.
            for (var foot = 0; foot < 2; foot++)
                if (LimbUsable(2 + foot) && GaitValid(foot) && !GaitStepping(foot))
                    slack = Mathf.Max(slack, Horizontal(_gaitDesired[foot] - GaitPlanted(foot)) / excursion);
            period *= Mathf.Min(slack, ClimberPose.CadenceUrgencyMax);

            // With no foot in the air, the foot furthest from its hip leads the next step.
            var phaseNow = _gaitPhase.Value;
            // Only when both feet are down does a foot stretched past StretchReflexFraction
            // excursions from its hip force a step.
            if (!GaitStepping(0) && !GaitStepping(1))
            {
                var lead = -1;
                var deficit = ClimberPose.StretchReflexFraction;
                for (var foot = 0; foot < 2; foot++)
                {
                    if (!LimbUsable(2 + foot) || !GaitValid(foot)) continue;
                    var joint = _position.Value + facing *
                                ClimberPartRegistry.JointOffsetFromTorso(4 + foot);
                    var lag = Horizontal(GaitPlanted(foot) - joint) / excursion;
                    if (lag > deficit)
                    {
                        deficit = lag;
                        lead = foot;
                    }
                }

                // The phase is reset to the lead foot's lift-off and phaseNow is placed at the end
                // of its stance, so the transition check below fires for that foot on this very
                // tick.
                if (lead >= 0)
                {
                    phaseNow = lead == 0 ? swing : (swing + 0.5f) % 1f;
                    _gaitPhase.Value = lead == 0 ? 0f : 0.5f;
                    stepping = true;
                }
            }

            // The phase wraps at 1 and freezes when the body neither walks nor owes a step, so
            // idle feet stay planted.
            if (startingStride | stepping) _gaitPhase.Value = (_gaitPhase.Value + period * EntityManager.DeltaTimeF) % 1f;
            var phaseAfter = _gaitPhase.Value;
            for (var foot = 0; foot < 2; foot++)
            {
                if (!GaitValid(foot)) continue;
                var before = FootPhase(phaseNow, foot);
                var now = FootPhase(phaseAfter, foot);
                // A foot is in swing during the first swing fraction of its own cycle and in
                // stance for the rest.
                var release = now < swing;
                if (release && before >= swing)
                {
                    // A foot lifts only when walking or when it owes a move.
                    var run = startingStride || Horizontal(_gaitDesired[foot] - GaitPlanted(foot)) > ClimberPose.IdleTolerance;
                    // A lift-off that is not needed keeps the foot planted through its swing
                    // window, and the step-from point is only recorded for a real step.
                    SetGaitStepping(foot, run);
                    if (run) SetGaitStepFrom(foot, GaitPlanted(foot));
                }
                else if (!release)
                {
                    // Landing: a foot that was stepping gives the pelvis a downward kick scaled by
                    // speed and plays a footstep at the plant.
                    if (GaitStepping(foot))
                    {
                        PelvisImpulse(-ClimberPose.PelvisPlantImpulse * speed);
                        PlayNetworkedSound(SoundEffect.SliderTransition, GaitPlanted(foot));
                    }

                    SetGaitStepping(foot, false);
                }

                // During swing, the plant is retargeted to the current placement each tick and the
                // foot follows a lifted arc from its step-from point toward it. The arc's progress
                // goes from 0 to 1 across the swing.
                if (release && GaitStepping(foot))
                {
                    var progress = now / swing;

                    SetGaitPlanted(foot, _gaitDesired[foot]);
                    var path = ClimberPose.SwingPath(GaitStepFrom(foot), GaitPlanted(foot), direction, progress, lift, running);

                    // Keep the swinging foot above the ground under it.
                    path.y = Mathf.Max(path.y, FootGround(foot, path).y + StepNosingClearance);
                    SetFootEffector(foot, path);
                }
                else if (startingStride)
                {
                    var settle = (now - swing) / (1f - swing);
                    SetFootEffector(foot, GaitPlanted(foot) +
                                          Vector3.up * ClimberPose.ToeOffRise(settle, walkBlend));
                }
                else SetFootEffector(foot, GaitPlanted(foot));
            }
        }

        /// <summary>Poses the hurtbox capsules from the solved body pose.</summary>
        private void PoseHurtboxes(bool interpolated, float tick)
        {
            // Nothing is posed before the Unity object exists.
            if (UnityObject == null) return;
            // A changed body part rebuilds the capsules before they are posed, so a lost limb's
            // segments disappear.
            if (HurtboxConfigChanged()) RebuildHurtboxes();

            FillBodyInputs(ref _hurtInputs, interpolated);
            FillHoldInputs(ref _hurtInputs, interpolated, tick);
            // The tick argument is used only for the held-item animation time in FillHoldInputs.
            ClimberPose.Solve(in _hurtInputs, _hurtPose);

            _hurtTorso.SetPositionAndRotation(_hurtPose.TorsoCenter, _hurtPose.TorsoRotation);
            _hurtHead.SetPositionAndRotation(_hurtPose.HeadPivot, _hurtPose.HeadRotation);
            for (var i = 0; i < LimbCount; i++)
            {
                if (_hurtUpper[i] == null) continue;
                var joint = _hurtPose.Joint[i];
                var elbow = _hurtPose.Elbow[i];
                var target = _hurtPose.Target[i];
                var stretch = _hurtPose.Stretch[i];
                // Segments are stretched along their length by the solver's stretch factor, so a
                // limb pulled past its reach keeps covered hurtboxes.
                _hurtUpper[i].localScale = new Vector3(1f, stretch, 1f);
                _hurtLower[i].localScale = new Vector3(1f, stretch, 1f);
                // Each capsule is built hanging down from its pivot, so rotating down onto the
                // joint-to-elbow and elbow-to-target directions lays it along the segment.
                _hurtUpper[i].SetPositionAndRotation(joint, Quaternion.FromToRotation(Vector3.down, (elbow - joint).normalized));
                _hurtLower[i].SetPositionAndRotation(elbow, Quaternion.FromToRotation(Vector3.down, (target - elbow).normalized));
            }
        }

        private bool HurtboxConfigChanged()
        {
            // Before the first build this always reports a change.
            if (!_hurtBuiltOnce) return true;
            for (var i = 0; i < 6; i++)
                if (_hurtBuilt[i] != BodyPart(i)) return true;
            return false;
        }

        /// <summary>Builds trigger capsules for the torso, the head and each existing limb's two segments.</summary>
        private void RebuildHurtboxes()
        {
            // Destroying the old root also removes every capsule beneath it.
            if (_hurtRoot != null) UnityEngine.Object.Destroy(_hurtRoot.gameObject);

            _hurtBuiltOnce = true;
            for (var i = 0; i < 6; i++) _hurtBuilt[i] = BodyPart(i);

            _hurtRoot = new GameObject("Hurtboxes").transform;
            _hurtRoot.SetParent(UnityObject.transform, false);
            // Tags the root with this pawn as its owner.
            _hurtRoot.gameObject.AddComponent<HurtboxLink>().Owner = this;

            var layer = LayerMask.NameToLayer("Hurtbox");
            _hurtTorso = MakeHurtCapsule("Torso", layer, ClimberPartRegistry.TorsoRadius, 0.72f, Vector3.zero);
            _hurtHead = MakeHurtCapsule("Head", layer, 0.12f, 0.30f, Vector3.zero);
            for (var i = 0; i < LimbCount; i++)
            {
                _hurtUpper[i] = null;
                _hurtLower[i] = null;
                var part = LimbPart(i);
                if (part == ItemType.Empty) continue;
                var definition = ClimberPartRegistry.Get(part);
                // Arms use a slightly thinner radius (0.09) than legs (0.10).
                var radius = i < 2 ? 0.09f : 0.10f;
                // Height includes one radius, and the centre sits half a segment below the pivot,
                // so the capsule spans from the joint toward the next joint.
                _hurtUpper[i] = MakeHurtCapsule($"Limb{i}Upper", layer, radius, definition.UpperLength + radius,
                    new Vector3(0f, -definition.UpperLength / 2f, 0f));
                _hurtLower[i] = MakeHurtCapsule($"Limb{i}Lower", layer, radius, definition.LowerLength + radius,
                    new Vector3(0f, -definition.LowerLength / 2f, 0f));
            }
        }

        private Transform MakeHurtCapsule(string name, int layer, float radius, float height, Vector3 center)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_hurtRoot, false);
            var capsule = go.AddComponent<CapsuleCollider>();
            // Triggers do not collide, so the hurtboxes never push against the physics sphere or
            // the world.
            capsule.isTrigger = true;
            capsule.radius = radius;
            capsule.height = height;
            capsule.center = center;
            return go.transform;
        }

        /// <summary>Whether an arm is planted on the ground by the legless gaits.</summary>
        public bool HandPlanted(int hand) => (_handPlants.Value & (1 << hand)) != 0;

        private void SetHandPlanted(int hand, bool value)
        {
            if (value) _handPlants.Value |= (byte)(1 << hand);
            else _handPlants.Value &= (byte)~(1 << hand);
        }

        /// <summary>
        /// Hand gait flags share _gaitFlags with the feet: bits 4-5 mark a hand as valid and bits
        /// 6-7 as stepping.
        /// </summary>
        private bool HandValid(int hand) => (_gaitFlags.Value & (1 << (4 + hand))) != 0;
        private bool HandStepping(int hand) => (_gaitFlags.Value & (1 << (6 + hand))) != 0;
        private void SetHandValid(int hand, bool value) => SetGaitFlag(4 + hand, value);

        private void SetHandStepping(int hand, bool value) => SetGaitFlag(6 + hand, value);

        /// <summary>Extra horizontal velocity from the one-arm lunge or the prone drag for this tick.</summary>
        private Vector3 BurstTarget(Vector3 wishDirection)
        {
            // Lunging adds BurstSpeed scaled by the lunge envelope, and prone adds up to 2 units
            // per second scaled by the prone envelope. GroundMovement adds this to the wish
            // velocity.
            return Mode switch
            {
                LeglessMode.Burst => wishDirection *
                                     (ClimberPose.BurstSpeed * ClimberPose.BurstEnvelope(_burstPhase.Value)),
                LeglessMode.Prone => wishDirection * (2f * ClimberPose.ProneEnvelope(_burstPhase.Value)),
                _ => Vector3.zero,
            };
        }

        /// <summary>The legless gaits: walking on both hands, lunging on one, or dragging prone.</summary>
        private void UpdateHandGait()
        {
            var input = _currentInput.GetMovementVector();
            // The input is turned by look yaw only and normalised, so the wish is either zero or
            // unit length. The 0.5 threshold separates the two cases.
            var wish = Quaternion.Euler(0f, _look.Value.x, 0f) * new Vector3(input.x, 0f, input.y).normalized;
            var wantsMotion = wish.sqrMagnitude > 0.5f;
            switch (Mode)
            {
                case LeglessMode.HandWalk:
                    // Hand walking does not use the lunge phase, so it is reset for a later switch
                    // to lunging.
                    _burstPhase.Value = 0f;
                    HandWalk(wantsMotion);
                    break;
                case LeglessMode.Burst or LeglessMode.Prone:
                    // Clearing validity makes the hands reseed if hand walking resumes. A hand
                    // that is no longer free also loses its ground plant.
                    for (var hand = 0; hand < 2; hand++)
                    {
                        SetHandValid(hand, false);
                        if (!FreeHand(hand)) SetHandPlanted(hand, false);
                    }

                    UpdateBurst(wish, wantsMotion);
                    break;
                // Hang (and None) has no hand gait, so the lunge phase and the hand plants are
                // cleared.
                default:
                    _burstPhase.Value = 0f;
                    _handPlants.Value = 0;
                    break;
            }
        }

        /// <summary>An arm's shoulder in this body's local frame.</summary>
        private Vector3 HandJointLocal(int hand) =>
            _position.Value + BodyRotation * LimbJointLocal(hand);

        /// <summary>The walking cycle with the hands taking the place of the feet.</summary>
        private void HandWalk(bool wantsMotion)
        {
            var planar = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
            var speed = planar.magnitude;
            var facing = BodyRotation;
            var direction = new Vector3(_moveDir.Value.x, 0f, _moveDir.Value.z);
            if (direction.sqrMagnitude < 1e-4f) direction = planar;
            direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : facing * Vector3.forward;
            // Hand walking needs both arms free, so both reaches exist. The shorter one sets the
            // stride.
            var reach = Mathf.Min(LimbReach(0), LimbReach(1)) * ClimberPose.HandReachScale;
            var excursion = ClimberPose.GaitExcursion(
                TorsoCenterY + ClimberPartRegistry.JointOffsetFromTorso(2).y, reach);
            const float swing = ClimberPose.HandSwingFraction;
            // The same cadence bound as the legs, with a fixed swing fraction and the swing time
            // taken at zero Froude number.
            var period = Mathf.Max(swing / ClimberPose.SwingSeconds(reach, 0f), speed * (1f - swing) * 1.3f / (2f * excursion));
            var phaseShift = speed * (1f - swing) / (2f * period);
            var stepping = HandStepping(0) || HandStepping(1);
            for (var hand = 0; hand < 2; hand++)
            {
                var footPhase = FootPhase(_gaitPhase.Value, hand);
                var travel = HandStepping(hand) && footPhase < swing ? (swing - footPhase) / period : 0f;
                // The hand's stance point at the predicted landing time, led along the stride
                // direction.
                var shoulder = _position.Value + planar * travel + facing * ClimberPose.HandStanceLocal(hand) +
                               direction * (phaseShift * CrawlSpeedScale);
                var desired = GroundUnder(shoulder, HandJointLocal(hand) + planar * travel, reach);
                _gaitDesired[hand] = desired;
                if (!HandValid(hand))
                {
                    // Seated at its target so the drive below measures only the current step.
                    SetHandValid(hand, true);
                    SetHandStepping(hand, false);
                    SetGaitPlanted(hand, desired);
                }

                if (Horizontal(desired - GaitPlanted(hand)) > ClimberPose.IdleTolerance) stepping = true;
            }

            var phaseNow = _gaitPhase.Value;
            // The phase advances while movement is wished or any hand owes a move, and freezes
            // otherwise.
            if (wantsMotion | stepping) _gaitPhase.Value = (_gaitPhase.Value + period * EntityManager.DeltaTimeF) % 1f;
            var phaseAfter = _gaitPhase.Value;
            for (var hand = 0; hand < 2; hand++)
            {
                var before = FootPhase(phaseNow, hand);
                var now = FootPhase(phaseAfter, hand);
                var stepped = now < swing;
                if (stepped && before >= swing)
                {
                    var run = wantsMotion || Horizontal(_gaitDesired[hand] - GaitPlanted(hand)) > ClimberPose.IdleTolerance;
                    SetHandStepping(hand, run);
                    if (run) SetGaitStepFrom(hand, GaitPlanted(hand));
                }
                else if (!stepped)
                {
                    // A landing hand plays the step sound. Unlike a foot, it gives no pelvis kick.
                    if (HandStepping(hand)) PlayNetworkedSound(SoundEffect.SliderTransition, GaitPlanted(hand));

                    SetHandStepping(hand, false);
                }

                // A swinging hand arcs from its step-from point toward its retargeted plant and is
                // kept at least the clearance above the ground under it.
                if (stepped && HandStepping(hand))
                {
                    var progress = now / swing;

                    SetGaitPlanted(hand, _gaitDesired[hand]);
                    var path = ClimberPose.SwingPath(GaitStepFrom(hand), GaitPlanted(hand), direction, progress, ClimberPose.HandLiftHeight, 0f);
                    path.y = Mathf.Max(path.y, GroundUnder(path, HandJointLocal(hand), reach).y +
                                               StepNosingClearance);
                    SetLimbAnchor(hand, path);
                }
                else SetLimbAnchor(hand, GaitPlanted(hand));

                // Every hand is marked planted each tick, even while it swings, so the pose keeps
                // both arms reaching to their anchors.
                SetHandPlanted(hand, true);
            }
        }

        /// <summary>
        /// One free arm plants ahead and pulls the body after it; with no arms the body arches
        /// and hops along the ground.
        /// </summary>
        private void UpdateBurst(Vector3 wish, bool wantsMotion)
        {
            if (!wantsMotion)
            {
                // With no wish the cycle resets, both hands lift, and any arch relaxes at the
                // release rate.
                _burstPhase.Value = 0f;
                _handPlants.Value = 0;
                _proneArch.Value = Mathf.MoveTowards(_proneArch.Value, 0f, ClimberPose.ProneArchReleasePerTick);
                return;
            }

            var phase = _burstPhase.Value;
            // The fraction of a cycle covered per tick. For example, at 60 ticks per second and a
            // 0.5 s period that is 1/30.
            var step = EntityManager.DeltaTimeF / ClimberPose.BurstPeriod;
            if (Mode == LeglessMode.Prone)
            {
                // A new prone cycle starts only from the ground. Airborne at phase 0, the body
                // just relaxes its arch.
                if (phase <= 0f && !_isGrounded.Value)
                {
                    _proneArch.Value = Mathf.MoveTowards(_proneArch.Value, 0f, ClimberPose.ProneArchReleasePerTick);
                    return;
                }

                var next = phase + step;
                // Crossing the hop phase sets an upward speed and marks the body as jumping, so
                // UpdateLegSupport leaves it alone while it rises.
                if (phase < ClimberPose.ProneHopPhase && next >= ClimberPose.ProneHopPhase)
                {
                    _velocity.Value = new Vector3(_velocity.Value.x, ClimberPose.ProneHopSpeed, _velocity.Value.z);
                    _isJumping.Value = true;
                    _isGrounded.Value = false;
                    _ticksSinceGrounded.Value = 1;
                    PlayNetworkedSound(SoundEffect.SliderTransition, _position.Value);
                }

                // The arch follows its curve up to the hop and then relaxes. The phase returns to
                // 0 once the cycle completes.
                _proneArch.Value = next < ClimberPose.ProneHopPhase ? ClimberPose.ProneArch(next) : Mathf.MoveTowards(_proneArch.Value, 0f, ClimberPose.ProneArchReleasePerTick);
                _burstPhase.Value = next >= 1f ? 0f : next;
                return;
            }

            // Burst mode means exactly one arm is free, so this picks that arm.
            var hand = FreeHand(0) ? 0 : 1;
            var reach = LimbReach(hand) * ClimberPose.HaulReachScale;
            var joint = HandJointLocal(hand);
            // The first lunge tick plants the hand ahead and restarts the cycle.
            if (!HandPlanted(hand))
            {
                SetLimbAnchor(hand, BurstPlantPoint(hand, wish));
                SetHandPlanted(hand, true);
                phase = 0f;
            }

            var advanced = phase + step;
            // Wrapping to 0 plays a sound and keeps the hand where it is. During the first half of
            // each cycle the anchor stays put while BurstTarget moves the body.
            if (advanced >= 1f)
            {
                advanced = 0f;
                PlayNetworkedSound(SoundEffect.SliderTransition, LimbAnchor(hand));
            }

            // In the second half of the cycle the hand arcs from where it stood at the halfway
            // mark to a fresh plant point ahead.
            if (advanced >= 0.5f)
            {
                if (phase < 0.5f) SetGaitStepFrom(hand, LimbAnchor(hand));
                var progress = (advanced - 0.5f) / 0.5f;
                var path = ClimberPose.SwingPath(GaitStepFrom(hand), BurstPlantPoint(hand, wish), wish, progress, ClimberPose.HandLiftHeight, 0f);
                path.y = Mathf.Max(path.y, GroundUnder(path, joint, reach).y + StepNosingClearance);
                SetLimbAnchor(hand, path);
            }

            _burstPhase.Value = advanced;
        }

        /// <summary>Where a lunging arm plants: as far ahead along the wish as its reach allows from the shoulder's height.</summary>
        private Vector3 BurstPlantPoint(int hand, Vector3 wish)
        {
            var reach = LimbReach(hand) * ClimberPose.HaulReachScale;
            var joint = HandJointLocal(hand);
            var height = joint.y - _position.Value.y;
            // Horizontal reach from Pythagoras at the shoulder's height, floored at 0.1. For
            // example, reach 0.6 and height 0.36 give √(0.36 − 0.1296) = 0.48 before
            // BurstReachFraction is applied.
            var ahead = Mathf.Sqrt(Mathf.Max(0.01f, reach * reach - height * height)) * ClimberPose.BurstReachFraction;
            var home = new Vector3(joint.x, _position.Value.y, joint.z) + wish * ahead;
            return GroundUnder(home, joint, reach);
        }

        /// <summary>
        /// How the body moves without legs: prone with no limbs at all, walking on two free
        /// hands, lunging on one, and hanging otherwise.
        /// </summary>
        private LeglessMode Mode
        {
            get
            {
                // Any usable leg overrides every legless mode.
                if (HasLegs) return LeglessMode.None;
                if (Prone) return LeglessMode.Prone;
                // One free arm lunges and two free arms walk. With no free arm, because arms are
                // missing, latched, gripping or holding, the body hangs.
                return FreeArmCount switch
                {
                    1 => LeglessMode.Burst,
                    2 => LeglessMode.HandWalk,
                    _ => LeglessMode.Hang,
                };
            }
        }

        public bool Holding => HeldItemType != HeldItemType.None;
        /// <summary>
        /// Decided by the held item's behaviour entry, not by how many arms are usable.
        /// </summary>
        public bool TwoHanded => Holding && HeldItemBehaviorRegistry.Get(HeldItemType).TwoHanded;

        /// <summary>The hand a held item rides in, 0 or 1.</summary>
        public int HoldHand => ClimberHoldRules.HoldHand(LimbUsable(1));

        /// <summary>Whether a hand is taken by the held item.</summary>
        public bool HandOccupied(int hand)
            => Holding && ClimberHoldRules.Occupied(hand, TwoHanded, HoldHand);

        protected override bool CanHold(HeldItemType type)
            => ClimberHoldRules.CanHold(HeldItemBehaviorRegistry.Get(type).TwoHanded, LimbUsable(0), LimbUsable(1));

        /// <summary>True while a hand grips something.</summary>
        public bool LimbAttached(int limb) => (_attachedFlags.Value & (1 << limb)) != 0;

        /// <summary>
        /// Per hand, the fraction of this tick's wish that pulled away from a gripped corpse. It is
        /// reset every time ClampWishToTethers runs.
        /// </summary>
        private readonly float[] _pullEffort = new float[HandCount];

        /// <summary>Replicated hand anchor in this body's own local frame.</summary>
        public Vector3 LimbAnchor(int limb) => limb == 0 ? _anchorLeftHand.Value : _anchorRightHand.Value;

        /// <summary>The palm's orientation when the grip was taken; identity when unset.</summary>
        public Quaternion GripFrame(int limb) =>
            ValidOr(limb == 0 ? _gripFrameLeft.Value : _gripFrameRight.Value, Quaternion.identity);

        private void SetLimbAnchor(int limb, Vector3 value)
        {
            if (limb == 0) _anchorLeftHand.Value = value;
            else _anchorRightHand.Value = value;
        }

        private EntitySharedReference Grabbed(int limb) => limb == 0 ? _grabbedLeft.Value : _grabbedRight.Value;
        private byte GrabbedPart(int limb) => limb == 0 ? _grabbedPartLeft.Value : _grabbedPartRight.Value;
        private Vector3 GrabOffset(int limb) => limb == 0 ? _grabOffsetLeft.Value : _grabOffsetRight.Value;

        private void SetGrab(int limb, EntitySharedReference corpse, byte part, Vector3 offset)
        {
            if (limb == 0)
            {
                _grabbedLeft.Value = corpse;
                _grabbedPartLeft.Value = part;
                _grabOffsetLeft.Value = offset;
            }
            else
            {
                _grabbedRight.Value = corpse;
                _grabbedPartRight.Value = part;
                _grabOffsetRight.Value = offset;
            }
        }

        /// <summary>
        /// A grip counts as holding a corpse whenever its corpse reference is valid. Ledge and prop
        /// grips store the default reference.
        /// </summary>
        private bool HoldsCorpse(int limb) => Grabbed(limb).IsValid;

        /// <summary>Anchor in world space.</summary>
        public Vector3 LimbAnchorWorld(int limb) => _unityPhys.ToWorld(LimbAnchor(limb));

        /// <summary>How taut this limb's tether currently is against a corpse it is hauling, 0 (slack) to 1 (taut).</summary>
        public float CorpseTension(int limb) => (limb == 0 ? _pullTensionLeft.Value : _pullTensionRight.Value) / 255f;

        private void SetPullTension(int limb, float tension)
        {
            // Clamped to 0 to 1 and then quantised to a byte. For example, 0.5 becomes 128
            // (RoundToInt rounds 127.5 to the even value 128).
            var value = (byte)Mathf.RoundToInt(Mathf.Clamp01(tension) * 255f);
            if (limb == 0) _pullTensionLeft.Value = value;
            else _pullTensionRight.Value = value;
        }

        /// <summary>
        /// Clears only the grip bit and the corpse reference. The anchor keeps its last value.
        /// </summary>
        private void Release(int limb)
        {
            _attachedFlags.Value &= (byte)~(1 << limb);
            if (HoldsCorpse(limb)) SetGrab(limb, default, 0, Vector3.zero);
        }

        /// <summary>True while another entity holds a part of this body.</summary>
        public bool Latched => _latchedBy.Value.IsValid;

        /// <summary>The held body slot: head 0, torso 1, arms 2-3, legs 4-5.</summary>
        public int LatchSlot => _latchSlot.Value;

        /// <summary>Whether the latcher itself holds the strain.</summary>
        private bool LatchAnchored
        {
            // True only when the latcher still resolves to a live entity that implements
            // ILimbLatcher and reports itself as anchored.
            get
            {
                return Latched && EntityManager.TryGetEntityById<InternalEntity>(_latchedBy.Value, out var latcher) &&
                       latcher is ILimbLatcher latching && latching.Anchored;
            }
        }

        /// <summary>How hard this tick's movement pulled against an anchored latch, 0 to 1.</summary>
        public float LatchStrain { get; private set; }

        /// <summary>
        /// Slots 2 to 5 map back to limbs 0 to 3. A latch on the head or torso, or no latch at all,
        /// gives -1.
        /// </summary>
        private int LatchedLimb => Latched && _latchSlot.Value >= 2 ? _latchSlot.Value - 2 : -1;

        /// <summary>Marks a body slot as held by the latcher, anchored at the latcher's mouth.</summary>
        public void SetLatch(InternalEntity latcher, int bodySlot)
        {
            // The latcher must be an EntityLogic that implements ILimbLatcher, because both casts
            // assume it.
            _latchedBy.Value = (EntityLogic)latcher;
            _latchSlot.Value = (byte)bodySlot;
            _latchAnchor.Value = ((ILimbLatcher)latcher).MouthLocal(false);
        }

        public void ClearLatch()
        {
            // Slot 0 is also the head slot, but Latched reads only the reference, so a cleared
            // latch is never mistaken for a head latch.
            _latchedBy.Value = default;
            _latchSlot.Value = 0;
        }

        /// <summary>Keeps the latch anchor on the latcher's mouth, or clears a latch whose latcher is gone or has let go.</summary>
        private void RefreshLatch()
        {
            if (!Latched) return;
            // The latch survives only while the latcher still exists and still targets this pawn.
            // Each tick the anchor tracks its mouth.
            if (EntityManager.TryGetEntityById<InternalEntity>(_latchedBy.Value, out var latcher) && latcher is ILimbLatcher latching &&
                latching.LatchTarget == (EntitySharedReference)this)
            {
                _latchAnchor.Value = latching.MouthLocal(false);
                return;
            }

            ClearLatch();
        }

        /// <summary>Where a body slot's joint sits in this body's local frame: the head for slot 0, otherwise a limb's shoulder or hip.</summary>
        public Vector3 LatchJointLocal(int bodySlot) => bodySlot == 0
            ? _position.Value + BodyRotation * (Vector3.up * (TorsoCenterY + ClimberPartRegistry.HeadPivotY))
            : _position.Value + BodyRotation * LimbJointLocal(bodySlot - 2);

        /// <summary>Where a body slot's hand, foot or head is in the last solved pose.</summary>
        public Vector3 LatchPointWorld(int bodySlot) => bodySlot == 0 ? _hurtPose.HeadPivot : _hurtPose.Target[bodySlot - 2];

        /// <summary>How far a held body slot can stray from the latch before it pulls.</summary>
        public float LatchReach(int bodySlot) => bodySlot == 0 ? HeadLatchReach : LimbReach(bodySlot - 2);

        /// <summary>Stretch over which the latch drag ramps to full speed.</summary>
        public float LatchSlack(int bodySlot) => Mathf.Max(MinLatchSlack, LatchStretchFraction * LatchReach(bodySlot));

        /// <summary>
        /// Picks the limb nearest a latching mouth, preferring limbs whose partner still exists and
        /// legs over arms, and returns whether it is within grab reach. With no limbs the head is
        /// the only candidate.
        /// </summary>
        public bool TryPickLatchSlot(Vector3 mouthWorld, float selectReach, float grabReach, out int bodySlot, bool nearest = false)
        {
            // Distances are compared squared throughout, so sqrt calls are avoided.
            var selectSquared = selectReach * selectReach;
            var grabSquared = grabReach * grabReach;
            var anyLimb = false;
            var pickedLimb = -1;
            var pickedTier = int.MaxValue;
            var pickedDistance = float.MaxValue;
            for (var limb = 0; limb < LimbCount; limb++)
            {
                if (!LimbExists(limb)) continue;
                anyLimb = true;
                var distance = (_hurtPose.Target[limb] - mouthWorld).sqrMagnitude;
                if (distance > selectSquared) continue;

                // Lower tiers win. A leg with its partner present is tier 0, an arm with its
                // partner present tier 1, a leg without its partner tier 2 and an arm without its
                // partner tier 3. With nearest set, every limb is tier 0 and only distance
                // decides.
                var tier = nearest ? 0 : (LimbExists(limb ^ 1) ? 0 : 2) + (limb < 2 ? 1 : 0);
                if (tier > pickedTier || tier == pickedTier && distance >= pickedDistance) continue;
                pickedLimb = limb;
                pickedTier = tier;
                pickedDistance = distance;
            }

            // The nearest candidate within select reach is returned even when grab reach fails, so
            // the caller still learns which slot it would take.
            if (pickedLimb >= 0)
            {
                bodySlot = LimbBodySlot(pickedLimb);
                return pickedDistance <= grabSquared;
            }

            bodySlot = 0;
            // The head is tried only when the body has no limbs at all. If limbs exist but none
            // are within select reach, the result is false with slot 0.
            if (!anyLimb && BodyPart(0) != ItemType.Empty)
                return (_hurtPose.HeadPivot - mouthWorld).sqrMagnitude <= grabSquared;
            return false;
        }

        /// <summary>
        /// Wears a body part down; a worn-out part is dropped from the body as an item, bleeds and
        /// costs health. Returns whether the part came off.
        /// </summary>
        public bool WearPart(int bodySlot, ushort damage, Vector3 pullDirection)
        {
            var inventory = OwnInventory;
            if (inventory == null || bodySlot >= inventory.SlotCount) return false;
            var stack = inventory.GetSlot(bodySlot);
            if (stack.IsEmpty) return false;

            // Nothing else changes while durability remains. Only a worn-out part is removed.
            var worn = ItemDurability.Wear(in stack, damage);
            if (worn.durability > 0)
            {
                inventory.SetSlot(bodySlot, worn);
                return false;
            }

            inventory.SetSlot(bodySlot, default(ItemStack));
            // The replicated mirror is refreshed at once, so the lost limb stops counting as
            // present during this same tick.
            RefreshBodyMirror();
            var joint = LatchJointLocal(bodySlot);
            // The dropped part spawns at its joint and is flung at twice the pull direction.
            ServerManager.AddEntity<DroppedItemEntity>(e => e.Initialize(joint, worn, pullDirection * 2f));
            Bleed(_unityPhys.ToWorld(joint), pullDirection, 1.5f);
            // Losing the head costs the full MaxHealth. Any other part costs a fifth of it, so 20
            // out of 100.
            var healthLoss = bodySlot == 0 ? MaxHealth : (ushort)(MaxHealth / 5);
            ModifyHealth(healthLoss, default(DamageType), null, default(Vector3), default(Vector3), null);
            return true;
        }

        public Vector3 VisualVelocity => _velocity.InterpolatedValue;

        public bool VisualGrounded => _isGrounded.Value;

        /// <summary>
        /// With interpolated set, this returns the smoothed value for rendering. Otherwise it
        /// returns the tick value used by the simulation.
        /// </summary>
        public Vector3 FootEffector(int foot, bool interpolated)
        {
            if (foot == 0) return interpolated ? _footEffectorLeft.InterpolatedValue : _footEffectorLeft.Value;
            return interpolated ? _footEffectorRight.InterpolatedValue : _footEffectorRight.Value;
        }

        private void SetFootEffector(int foot, Vector3 value)
        {
            if (foot == 0) _footEffectorLeft.Value = value;
            else _footEffectorRight.Value = value;
        }

        /// <summary>
        /// heightFraction 1 is standing and 0 fully lowered. Only legged bodies and hand walking
        /// vary with it, while prone and other legless modes use fixed heights.
        /// </summary>
        private float BaseTorsoCenterY(float heightFraction)
        {
            if (HasLegs) return ClimberPartRegistry.TorsoCenterY(true, false, heightFraction);
            if (Prone) return ClimberPartRegistry.TorsoCenterProne;
            return Mode == LeglessMode.HandWalk ? Mathf.Lerp(ClimberPartRegistry.TorsoCenterNoLegs, ClimberPartRegistry.TorsoCenterHandWalk, heightFraction) : ClimberPartRegistry.TorsoCenterNoLegs;
        }

        /// <summary>
        /// The rendered torso height includes the clamped pelvis spring. The simulation's
        /// TorsoCenterY leaves it out.
        /// </summary>
        public float VisualTorsoCenterY =>
            BaseTorsoCenterY(1f - _torsoLowered.InterpolatedValue) + Mathf.Clamp(_pelvisSpring.InterpolatedValue.x, ClimberPose.PelvisOffsetMin, ClimberPose.PelvisOffsetMax);

        private float TorsoCenterY => BaseTorsoCenterY(1f - _torsoLowered.Value);

        /// <summary>
        /// Relative to the body origin and unrotated. Callers rotate the result by BodyRotation and
        /// add the position to get a local-frame point.
        /// </summary>
        public Vector3 LimbJointLocal(int limb) =>
            ClimberPartRegistry.JointOffsetFromTorso(LimbBodySlot(limb)) + Vector3.up * TorsoCenterY;

        public float LimbReach(int limb) => ClimberPartRegistry.Get(LimbPart(limb)).Reach;

        /// <summary>Centre of mass in the body frame: torso and head plus each limb's midpoint, legs weighing more than arms.</summary>
        public Vector3 ComLocal()
        {
            // Weighted mean of the torso, the head and each present limb, with each limb placed
            // half its reach below its joint. A missing limb drops out and shifts the centre
            // toward the remaining mass.
            var torsoY = TorsoCenterY;
            var sum = new Vector3(0f, torsoY, 0f) * ClimberPartRegistry.TorsoMass + new Vector3(0f, torsoY + ClimberPartRegistry.HeadPivotY, 0f) * ClimberPartRegistry.HeadMass;
            var mass = ClimberPartRegistry.TorsoMass + ClimberPartRegistry.HeadMass;
            for (var limb = 0; limb < LimbCount; limb++)
            {
                if (!LimbExists(limb)) continue;
                var weight = limb < 2 ? ClimberPartRegistry.ArmMass : ClimberPartRegistry.LegMass;
                sum += (LimbJointLocal(limb) + Vector3.down * (LimbReach(limb) * 0.5f)) * weight;
                mass += weight;
            }

            return sum / mass;
        }

        /// <summary>
        /// A squared norm under 0.5 catches the zero quaternion that unwritten sync fields hold.
        /// </summary>
        private static Quaternion ValidOr(Quaternion q, Quaternion fallback) =>
            q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f ? fallback : q;

        /// <summary>
        /// Before any rotation has been written, the body simply faces the look yaw.
        /// </summary>
        private Quaternion BodyRotation => ValidOr(_bodyRotation.Value, Quaternion.Euler(0f, _look.Value.x, 0f));

        public Quaternion VisualBodyRotation => ValidOr(_bodyRotation.InterpolatedValue, Quaternion.identity);

        private bool Hanging => _attachedFlags.Value != 0 && !_isGrounded.Value;

        private float TiltDegrees => Vector3.Angle(BodyRotation * Vector3.up, Vector3.up);

        /// <summary>
        /// The rigidbody may rotate while hanging, or while airborne without a grip and tilted more
        /// than 1°. An upright airborne body goes back to driven rotation.
        /// </summary>
        private bool RotationFree => Hanging || _attachedFlags.Value == 0 && !_isGrounded.Value && TiltDegrees > 1f;

        /// <summary>
        /// While an item is held, both hands answer to the right grip key.
        /// </summary>
        private GameKeys GripKey(int limb) => Holding ? GameKeys.GripRightHand : GripKeys[limb];

        public bool GripHeld(int limb) => _currentInput.stickyHeldKeys.HasFlag(GripKey(limb));

        private bool GripClicked(int limb) => _currentInput.clickedKeys.HasFlag(GripKey(limb));

        /// <summary>
        /// An unusable arm can still click interactables, but only within 1 unit instead of 2.
        /// </summary>
        public float GrabReach(int limb) => LimbUsable(limb) ? 2f : 1f;

        public UnityPhysicsManager Phys => _unityPhys;

        protected override float JumpForce => 3.77f;

        private float EyeHeightAbove(float torsoY) => torsoY + ClimberPartRegistry.EyeY;

        /// <summary>
        /// A prone body uses a fixed eye height. Otherwise the eye sits a fixed distance above the
        /// unspringed torso height.
        /// </summary>
        protected override float CameraHeight => Prone ? ClimberPose.ProneEyeY : EyeHeightAbove(TorsoCenterY);

        protected override Vector3 AimHead => _position.Value + BodyRotation * (Vector3.up * CameraHeight);

        /// <summary>
        /// The muzzle offset is mirrored when the item rides in hand 0.
        /// </summary>
        protected override Vector3 AdjustMuzzleOffset(Vector3 muzzleOffset) =>
            HoldHand != 0 ? muzzleOffset : ClimberPose.Mirror(muzzleOffset);

        /// <summary>
        /// The sphere centre follows the torso with a floor of 0.36. For example, a torso at 0.3
        /// still gives a centre at 0.36 + 0.15 = 0.51.
        /// </summary>
        private Vector3 SphereCenter => new Vector3(0f, Mathf.Max(TorsoCenterY, 0.36f) + SphereLift, 0f);

        protected override Quaternion CurrentVisualRotation(Vector2 shownLook) => VisualBodyRotation;

        protected override void OnConstructed()
        {
            base.OnConstructed();
            // Only clients build the visual rig.
            if (!EntityManager.IsServer) _rig = new ClimberRig(this, false);
        }

        public override IHeldItemRig HeldItemRig => _heldRig ??= new ClimberHeldItemRig(this);

        public override GameObject CreatePortraitRig(Vector3 position) => ClimberRig.BuildStanding(this, position);

        protected override void OnVisualLoaded(GameObject visualObject)
        {
            base.OnVisualLoaded(visualObject);
            // The local player's own body renderers are hidden for the first-person view.
            if (IsLocalControlled && !EntityManager.IsServer)
            {
                foreach (var renderer in visualObject.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
            }
        }

        /// <summary>Frictionless, non-bouncy material for the body sphere.</summary>
        public static UnityEngine.PhysicsMaterial SlickMaterial => _slick ??= new UnityEngine.PhysicsMaterial("ClimberSlick")
        {
            dynamicFriction = 0f,
            staticFriction = 0f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounciness = 0f,
            bounceCombine = PhysicsMaterialCombine.Minimum,
        };

        protected override void CreateBody()
        {
            _sphere = UnityObject.AddComponent<SphereCollider>();
            _sphere.radius = SphereRadius;
            _sphere.center = SphereCenter;
            _sphere.material = SlickMaterial;
            _rb = UnityObject.AddComponent<Rigidbody>();
            _rb.interpolation = RigidbodyInterpolation.None;
            // Rotation starts frozen. ConfigureBodyPhysics frees it each tick while RotationFree
            // holds.
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            _rb.angularDamping = AngularDamping;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Clients keep this body kinematic, and only the server registers it for synced
            // simulation.
            _rb.isKinematic = !EntityManager.IsServer;
            if (EntityManager.IsServer) _unityPhys.RegisterSyncedBody(this);
        }

        protected override void SnapBodyToState()
        {
            UnityObject.transform.position = _unityPhys.ToWorld(_position.Value);
        }

        protected override Vector3 TakeTickStartPosition()
        {
            var start = _prePhysicsPosition ?? _position.Value;
            _prePhysicsPosition = null;
            return start;
        }

        public void PreSimulate()
        {
            // Inactive objects are left out of both copy steps.
            if (!UnityObject.activeInHierarchy) return;
            // Remembers where the tick began, so TakeTickStartPosition reports the position from
            // before physics moved the body.
            _prePhysicsPosition = _position.Value;
            _rb.position = _unityPhys.ToWorld(_position.Value);
            _rb.rotation = BodyRotation;
            _rb.linearVelocity = _velocity.Value;
            _rb.angularVelocity = _angularVelocity.Value;
            ConfigureBodyPhysics(_rb);
        }

        /// <summary>
        /// Physics results become the tick state. Position goes back through the manager's local
        /// frame.
        /// </summary>
        public void PostSimulate()
        {
            if (!UnityObject.activeInHierarchy) return;
            _position.Value = _unityPhys.ToLocal(_rb.position);
            _bodyRotation.Value = _rb.rotation;
            _velocity.Value = _rb.linearVelocity;
            _angularVelocity.Value = _rb.angularVelocity;
        }

        private void ConfigureBodyPhysics(Rigidbody body)
        {
            // Rotation freedom and the centre of mass are set again before every step, because
            // limbs, grips and grounding change between ticks.
            body.constraints = RotationFree ? RigidbodyConstraints.None : RigidbodyConstraints.FreezeRotation;
            body.centerOfMass = ComLocal();
        }

        private void ApplySpherePlacement()
        {
            var center = SphereCenter;
            // Nothing is written while the centre is unchanged. When it changes, the prediction
            // collider and the camera offset move with it.
            if (_sphere.center == center) return;
            _sphere.center = center;
            if (_predictionBody != null) _predictionBody.GetComponent<SphereCollider>().center = center;
            View.transform.localPosition = CameraOffset;
        }

        /// <summary>Copies the inventory's body slots into the replicated body parts.</summary>
        private void RefreshBodyMirror()
        {
            var inventory = OwnInventory;
            // Needs all six body slots, or nothing is mirrored.
            if (inventory == null || inventory.SlotCount < 6) return;
            MirrorSlot(ref _bodyHead, inventory, 0);
            MirrorSlot(ref _bodyTorso, inventory, 1);
            MirrorSlot(ref _bodyLeftArm, inventory, 2);
            MirrorSlot(ref _bodyRightArm, inventory, 3);
            MirrorSlot(ref _bodyLeftLeg, inventory, 4);
            MirrorSlot(ref _bodyRightLeg, inventory, 5);
            // Losing an arm can make the held item impossible to hold, and it is then unequipped.
            if (Holding && !CanHold(HeldItemType)) UnequipHeldItem();
        }

        private static void MirrorSlot(ref SyncVar<ItemType> mirror, InventoryEntity inventory, int slot)
        {
            var item = inventory.GetSlot(slot).itemType;
            // The mirror is written only when the slot's item differs.
            if (mirror.Value != item) mirror.Value = item;
        }

        protected override void MovementUpdate()
        {
            if (EntityManager.IsServer)
            {
                // The server mirrors the body and validates the latch before any movement reads
                // them.
                RefreshBodyMirror();
                RefreshLatch();
            }

            // Remote clients only keep the sphere aligned with the replicated torso height. They
            // do not simulate.
            if (!EntityManager.IsServer && !IsLocalControlled)
            {
                ApplySpherePlacement();
                return;
            }

            UpdateBodyScroll();
            ApplySpherePlacement();
            if (IsLocalControlled && !EntityManager.IsServer)
            {
                // The local client runs its own physics scene: it creates the body on demand,
                // copies the tick state in, simulates one tick and copies the result back,
                // mirroring PreSimulate and PostSimulate on the server.
                if (_predictionBody == null)
                {
                    (_predictionPhysics, _predictionBody) = ClimberPredictionPhysics.CreateBody(_unityPhys.ServerId, SphereRadius, SphereCenter);
                    _predictionBody.angularDamping = AngularDamping;
                }

                _predictionBody.position = _position.Value;
                _predictionBody.rotation = BodyRotation;
                _predictionBody.linearVelocity = _velocity.Value;
                _predictionBody.angularVelocity = _angularVelocity.Value;
                ConfigureBodyPhysics(_predictionBody);
                _predictionPhysics.Simulate(EntityManager.DeltaTimeF);
                _position.Value = _predictionBody.position;
                _bodyRotation.Value = _predictionBody.rotation;
                _velocity.Value = _predictionBody.linearVelocity;
                _angularVelocity.Value = _predictionBody.angularVelocity;
            }

            // Grips run first because the attached flags decide RotationFree, leg probing and
            // climb versus ground movement.
            UpdateGrips();
            UpdateBodyRotation();
            var wasGrounded = _isGrounded.Value;
            var fallSpeed = _velocity.Value.y;
            // Leg support runs before movement, which branches on the freshly computed grounded
            // state.
            var grounded = UpdateLegSupport();
            _isGrounded.Value = grounded;
            if (grounded)
            {
                _ticksSinceGrounded.Value = 0;
                _isJumping.Value = false;
            }
            else
            {
                _ticksSinceGrounded.Value++;
                _legsSettled.Value = false;
            }

            var simulates = EntityManager.IsServer || IsLocalControlled;
            // On landing, a negative fall speed kicks the pelvis downward. Rising or level
            // landings add nothing.
            if (simulates && grounded && !wasGrounded) PelvisImpulse(ClimberPose.PelvisLandingTransfer * Mathf.Min(0f, fallSpeed));

            var velocityBefore = _velocity.Value;
            // The body climbs only when it is airborne and gripping. A grounded body walks even
            // while a hand grips.
            if (!grounded && _attachedFlags.Value != 0) ClimbMovement();
            else GroundMovement();
            // Tether pulls come after movement, so they act on top of the wish velocity.
            ApplyGrabPull();

            if (simulates)
            {
                // Horizontal acceleration for the lean, taken from this tick's movement velocity
                // change, clamped and then smoothed.
                var acceleration = (_velocity.Value - velocityBefore) / EntityManager.DeltaTimeF;
                acceleration.y = 0f;
                acceleration = Vector3.ClampMagnitude(acceleration, ClimberPose.MaxLeanAccel);
                _leanAccel.Value = Vector3.Lerp(_leanAccel.Value, acceleration, ClimberPose.LeanAccelSmoothing);
                var planar = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
                var speed = planar.magnitude;
                // Above 0.3 units per second the move direction follows the velocity. Below that
                // it keeps its heading and only its length eases toward the speed, so the gait
                // keeps its orientation while slowing down.
                if (speed > 0.3f)
                {
                    _moveDir.Value = Vector3.Lerp(_moveDir.Value, planar, ClimberPose.MoveDirSmoothing);
                }
                else
                {
                    var heading = _moveDir.Value.sqrMagnitude > 1e-4f ? _moveDir.Value.normalized : Vector3.zero;
                    var magnitude = Mathf.Lerp(_moveDir.Value.magnitude, speed, ClimberPose.MoveDirSmoothing);
                    _moveDir.Value = heading * magnitude;
                }

                _airborne.Value = Mathf.MoveTowards(_airborne.Value, grounded ? 0f : 1f, ClimberPose.AirPoseRatePerTick);
            }

            if (simulates)
            {
                UpdateGait();
                UpdatePelvisSpring(grounded ? -VaultDropNow() : 0f);
                UpdateArmSwing();
            }

            // The server poses hurtboxes at the exact tick for hit detection.
            if (EntityManager.IsServer) PoseHurtboxes(false, EntityManager.Tick);
        }

        /// <summary>The scroll input lowers the torso on the ground and raises the legs while hanging or airborne.</summary>
        private void UpdateBodyScroll()
        {
            // The scroll input is a byte, so 0 to 255 maps to a target from 0 to 1.
            var target = _currentInput.bodyLowered / 255f;
            var attached = _attachedFlags.Value != 0;
            if (!attached && _isGrounded.Value)
            {
                // While a jump charges, the charge owns the torso lowering. The scroll only lowers
                // the torso when no charge is running.
                if (!_jumpCharging.Value) _torsoLowered.Value = Mathf.MoveTowards(_torsoLowered.Value, target, LegMovePerTick);
                _legsRaised.Value = Mathf.MoveTowards(_legsRaised.Value, 0f, LegMovePerTick);
                return;
            }

            // In the air without a grip, the torso straightens at the faster extend rate. Hanging
            // keeps whatever lowering it had.
            if (!attached) _torsoLowered.Value = Mathf.MoveTowards(_torsoLowered.Value, 0f, JumpExtendPerTick);
            _legsRaised.Value = Mathf.MoveTowards(_legsRaised.Value, target, LegMovePerTick);
        }

        /// <summary>
        /// Free to rotate, the body is sprung upright and, while hanging, turned toward the look yaw;
        /// otherwise it is driven to face the look direction.
        /// </summary>
        private void UpdateBodyRotation()
        {
            if (RotationFree)
            {
                // The cross product of the body's up and world up scales with the sine of the
                // tilt, giving a spring that rights the body.
                var righting = Vector3.Cross(BodyRotation * Vector3.up, Vector3.up);
                _angularVelocity.Value += righting * (RightingSpring * EntityManager.DeltaTimeF);
                if (_attachedFlags.Value != 0)
                {
                    var facing = BodyRotation * Vector3.forward;
                    facing.y = 0f;
                    if (facing.sqrMagnitude > 0.01f)
                    {
                        var look = Quaternion.Euler(0f, _look.Value.x, 0f) * Vector3.forward;
                        var yawError = Vector3.SignedAngle(facing, look, Vector3.up);
                        // The yaw error is in degrees and is converted to radians before the
                        // spring gain and dt are applied.
                        _angularVelocity.Value += Vector3.up * (yawError * Mathf.Deg2Rad * YawSpring * EntityManager.DeltaTimeF);
                    }
                }

                return;
            }

            var target = Quaternion.Euler(0f, CurrentFacingYaw(_look.Value.x), 0f);
            // Within 0.5° the rotation snaps to the target. Otherwise it closes 13.4% of the gap
            // per tick, and angular velocity is zeroed.
            _bodyRotation.Value = Quaternion.Angle(BodyRotation, target) < 0.5f
                ? target
                : Quaternion.Slerp(BodyRotation, target, DrivenRotationSmoothing);
            _angularVelocity.Value = Vector3.zero;
        }

        /// <summary>Sphere-casts down from the torso for ground; the error is the ground's height relative to the body.</summary>
        private bool ProbeLegSupport(out float error)
        {
            error = 0f;
            // The probe reaches PlantProbeDistance below a torso height floored at 0.36. For
            // example, a torso at 0.6 reaches 0.95.
            var torsoY = Mathf.Max(TorsoCenterY, 0.36f);
            var reach = torsoY + PlantProbeDistance;
            // When gripping or airborne, the scroll input shortens the probe, down to a floor of
            // 0.45, so raising the legs lets a hanging body clear the ground.
            if (_attachedFlags.Value != 0 || !_isGrounded.Value)
                reach = Mathf.Max(0.45f, reach * (1f - _currentInput.bodyLowered / 255f));

            var origin = _unityPhys.ToWorld(_position.Value + BodyRotation * new Vector3(0f, torsoY, 0f));
            // The cast distance is reduced by the 0.23 radius, so the sphere's bottom reaches
            // exactly the reach depth.
            if (!Physics.SphereCast(origin, 0.23f, Vector3.down, out var hit, reach - 0.23f,
                    GameGeneral.ALL_GROUND_LAYER_MASK, QueryTriggerInteraction.Ignore))
            {
                _groundError = 0f;
                _groundContact = _position.Value;
                return false;
            }

            _groundContact = _unityPhys.ToLocal(hit.point);
            // The error is negative when the ground lies below the body origin and positive when
            // the body has sunk below it.
            error = _groundContact.y - _position.Value.y;
            _groundError = error;
            return true;
        }

        /// <summary>Pushes an unsupported body off a lip the sphere is resting on.</summary>
        private void SlideOffLip()
        {
            var center = _unityPhys.ToWorld(_position.Value + BodyRotation * SphereCenter);
            // A 0.45 sweep inside the 0.5 body sphere finds an edge that the sphere rests on.
            if (!Physics.SphereCast(center, 0.45f, Vector3.down, out var hit, LipSweepDistance,
                    GameGeneral.ALL_GROUND_LAYER_MASK, QueryTriggerInteraction.Ignore))
                return;

            var away = center - hit.point;
            away.y = 0f;
            // A contact straight below the centre gives no horizontal direction, so no push is
            // applied.
            if (away.sqrMagnitude < 1e-4f) return;
            _velocity.Value += away.normalized * (LipSlideAcceleration * EntityManager.DeltaTimeF);
        }

        private Vector3 FootGround(int foot, Vector3 home, Vector3 hipTravel = default)
        {
            // hipTravel shifts the hip to where it will be when the swinging foot lands.
            var hip = _position.Value + hipTravel + BodyRotation *
                      (Vector3.up * TorsoCenterY + ClimberPartRegistry.JointOffsetFromTorso(4 + foot));
            return GroundUnder(home, hip, ClimberPose.EffectiveLegReach(LimbReach(2 + foot)));
        }

        /// <summary>
        /// The ground under a placement: the surface below it when that lies near the body's own
        /// ground, otherwise the body's ground height pulled toward its contact point. Never lower
        /// than the limb can reach from its joint.
        /// </summary>
        private Vector3 GroundUnder(Vector3 home, Vector3 joint, float reach)
        {
            var bodyGround = _position.Value.y + _groundError;
            var origin = _unityPhys.ToWorld(new Vector3(home.x, _position.Value.y + TorsoCenterY, home.z));
            var found = false;
            // The ray starts at torso height above the placement and reaches TorsoCenterY + 0.35 +
            // 0.5 down, so it can find ground up to the window below the body's own ground.
            if (Physics.Raycast(origin, Vector3.down, out var hit, TorsoCenterY + PlantProbeDistance + FootGroundWindow, FootRayMask,
                    QueryTriggerInteraction.Ignore))
            {
                var groundY = _unityPhys.ToLocal(hit.point).y;
                // Ground more than half a unit away from the body's ground height, such as a ledge
                // top or a pit, is ignored.
                if (Mathf.Abs(groundY - bodyGround) <= FootGroundWindow)
                {
                    home.y = groundY;
                    found = true;
                }
            }

            if (!found)
            {
                var toContact = _groundContact - home;
                toContact.y = 0f;
                var distance = toContact.magnitude;
                // Without usable ground, the placement is pulled to within 0.1 horizontally of the
                // body's contact point and set at the body's ground height.
                if (distance > FootHalfWidth) home += toContact * ((distance - FootHalfWidth) / distance);
                home.y = bodyGround;
            }

            var offset = home - joint;
            offset.y = 0f;
            // The lowest point the limb can reach at this horizontal offset. For example, reach
            // 0.8 and offset 0.48 give a drop of 0.64 below the joint.
            var drop = Mathf.Sqrt(Mathf.Max(0f, reach * reach - offset.sqrMagnitude));
            home.y = Mathf.Max(home.y, joint.y - drop);
            return home;
        }

        private void PelvisImpulse(float velocityChange)
        {
            var spring = _pelvisSpring.Value;
            // An impulse changes only the spring's velocity. UpdatePelvisSpring integrates it into
            // the offset.
            spring.y += velocityChange;
            _pelvisSpring.Value = spring;
        }

        private float VaultDropNow()
        {
            FillBodyInputs(ref _vaultInputs, false);
            // Passed negated as the spring's rest offset while grounded, so the pelvis sinks by
            // the vault drop.
            return ClimberPose.VaultDrop(in _vaultInputs, TorsoCenterY);
        }

        private void UpdatePelvisSpring(float rest)
        {
            var spring = _pelvisSpring.Value;
            var dt = EntityManager.DeltaTimeF;
            // Damped spring stepped semi-implicitly: velocity is updated first, then the offset
            // from the new velocity. The offset is clamped to the solver's range.
            spring.y += (-ClimberPose.PelvisSpringK * (spring.x - rest) - ClimberPose.PelvisSpringDamping * spring.y) * dt;
            spring.x = Mathf.Clamp(spring.x + spring.y * dt, ClimberPose.PelvisOffsetMin, ClimberPose.PelvisOffsetMax);
            _pelvisSpring.Value = spring;
        }

        /// <summary>Swings each free arm against the opposite leg's stride.</summary>
        private void UpdateArmSwing()
        {
            var forward = BodyRotation * Vector3.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, forward);
            var direction = _moveDir.Value;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : forward;
            var along = Vector3.Dot(direction, forward);
            // Backward motion is reflected across the side axis, so the stride axis always points
            // forward and leg offsets keep the same sign when backing up.
            var stride = along >= 0f ? direction : direction - 2f * along * forward;
            var lateral = Mathf.Abs(Vector3.Dot(direction, side));
            var speed = _moveDir.Value.magnitude;
            var walkBlend = Mathf.Clamp01(speed / ClimberPose.WalkStanceFullPace);
            // Each leg's foot offset from its hip along the stride, with the strafe stagger
            // removed. A missing or latched leg contributes 0.
            var leftLeg = LimbUsable(2)
                ? Vector3.Dot(FootEffector(0, false) - (_position.Value + BodyRotation * LimbJointLocal(2)) -
                              ClimberPose.StrafeStagger(0, direction, forward, side, walkBlend), stride)
                : 0f;
            var rightLeg = LimbUsable(3)
                ? Vector3.Dot(FootEffector(1, false) - (_position.Value + BodyRotation * LimbJointLocal(3)) -
                              ClimberPose.StrafeStagger(1, direction, forward, side, walkBlend), stride)
                : 0f;
            var hip = TorsoCenterY + ClimberPartRegistry.JointOffsetFromTorso(4).y;
            var running = ClimberPose.RunBlend(ClimberPose.Froude(speed, hip));
            var grounded = 1f - _airborne.Value;
            for (var arm = 0; arm < 2; arm++)
            {
                // Each arm is driven by the opposite leg. The swing fades out in the air and is 0
                // for an unusable or gripping arm.
                var target = LimbUsable(arm) && !LimbAttached(arm)
                    ? ClimberPose.ArmSwingTarget(arm == 0 ? rightLeg : leftLeg, arm == 0 ? leftLeg : rightLeg, running, lateral) * grounded
                    : 0f;
                var state = arm == 0 ? _armSwingLeft.Value : _armSwingRight.Value;
                StepArmSpring(ref state, target);
                if (arm == 0) _armSwingLeft.Value = state;
                else _armSwingRight.Value = state;
            }
        }

        private void StepArmSpring(ref Vector2 state, float target)
        {
            var dt = EntityManager.DeltaTimeF;
            // Same semi-implicit spring as the pelvis, but without clamping.
            state.y += (ClimberPose.ArmSwingSpringK * (target - state.x) - ClimberPose.ArmSwingDamping * state.y) * dt;
            state.x += state.y * dt;
        }

        public void FillBodyInputs(ref ClimberPose.BodyInputs inputs, bool interpolated)
        {
            // Interpolated fields give render-time values. Grounded state and body parts always
            // use the current tick.
            var lowered = interpolated ? _torsoLowered.InterpolatedValue : _torsoLowered.Value;
            var look = interpolated ? _look.InterpolatedValue : _look.Value;
            var pelvis = interpolated ? _pelvisSpring.InterpolatedValue : _pelvisSpring.Value;
            inputs.BaseWorld = _unityPhys.ToWorld(interpolated ? _position.InterpolatedValue : _position.Value);
            inputs.Velocity = interpolated ? _velocity.InterpolatedValue : _velocity.Value;
            inputs.Yaw = interpolated ? VisualBodyRotation : BodyRotation;
            inputs.LookPitch = look.y;
            inputs.HeadLookOffset = interpolated ? _headLookOffset.InterpolatedValue : _headLookOffset.Value;
            inputs.TorsoY = BaseTorsoCenterY(1f - lowered);
            inputs.PelvisOffset = pelvis.x;
            inputs.LeanAccel = interpolated ? _leanAccel.InterpolatedValue : _leanAccel.Value;
            inputs.MoveDir = interpolated ? _moveDir.InterpolatedValue : _moveDir.Value;
            inputs.Grounded = _isGrounded.Value;
            inputs.Airborne = interpolated ? _airborne.InterpolatedValue : _airborne.Value;
            inputs.ProneArch = interpolated ? _proneArch.InterpolatedValue : _proneArch.Value;
            inputs.ArmSwingLeft = interpolated ? _armSwingLeft.InterpolatedValue.x : _armSwingLeft.Value.x;
            inputs.ArmSwingRight = interpolated ? _armSwingRight.InterpolatedValue.x : _armSwingRight.Value.x;
            inputs.FootLeft = _unityPhys.ToWorld(FootEffector(0, interpolated));
            inputs.FootRight = _unityPhys.ToWorld(FootEffector(1, interpolated));
            inputs.AnchorLeft = _unityPhys.ToWorld(interpolated ? _anchorLeftHand.InterpolatedValue : _anchorLeftHand.Value);
            inputs.AnchorRight = _unityPhys.ToWorld(interpolated ? _anchorRightHand.InterpolatedValue : _anchorRightHand.Value);
            // Hands planted by the legless gaits count as attached, so the solver reaches them to
            // their anchors.
            inputs.AttachedFlags = (byte)(_attachedFlags.Value | _handPlants.Value);
            inputs.LatchedLimb = LatchedLimb;
            var latched = inputs.LatchedLimb;
            // A latched arm reaches to the latch anchor and is flagged attached. A latched leg
            // already has its foot effector on the anchor.
            if (latched >= 0 && latched < 2)
            {
                var anchor = _unityPhys.ToWorld(interpolated ? _latchAnchor.InterpolatedValue : _latchAnchor.Value);
                if (inputs.LatchedLimb == 0) inputs.AnchorLeft = anchor;
                else inputs.AnchorRight = anchor;
                inputs.AttachedFlags |= (byte)(1 << inputs.LatchedLimb);
            }

            inputs.ArmLeft = _bodyLeftArm.Value != ItemType.Empty;
            inputs.ArmRight = _bodyRightArm.Value != ItemType.Empty;
            inputs.LegLeft = _bodyLeftLeg.Value != ItemType.Empty;
            inputs.LegRight = _bodyRightLeg.Value != ItemType.Empty;
        }

        public void FillHoldInputs(ref ClimberPose.BodyInputs inputs, bool interpolated)
        {
            // Render time adds the lerp factor to the tick, so the held-item animation moves
            // smoothly between ticks.
            FillHoldInputs(ref inputs, interpolated,
                interpolated ? EntityManager.Tick + EntityManager.LerpFactor : EntityManager.Tick);
        }

        private void FillHoldInputs(ref ClimberPose.BodyInputs inputs, bool interpolated, float tick)
        {
            inputs.Hold.Active = false;
            // Hold posing stays off unless an item is held and the rig has clips loaded.
            if (!Holding || _heldRig == null || !_heldRig.HasClips) return;

            var fireElapsed = ItemFireElapsed(interpolated);
            var look = interpolated ? _look.InterpolatedValue : _look.Value;
            var aim = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;
            // The aim is expressed in the torso's frame. Yaw is limited to ±90° to each side, and
            // pitch comes from the aim's vertical component.
            var torsoAim = Quaternion.Inverse(ClimberPose.TorsoRotation(in inputs)) * aim;
            var yaw = Mathf.Clamp(Mathf.Atan2(torsoAim.x, torsoAim.z) * Mathf.Rad2Deg, -90f, 90f);
            var pitch = Mathf.Asin(Mathf.Clamp(torsoAim.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The tick is converted to seconds for the rig's clip timing.
            _heldRig.FillHold(ref inputs, fireElapsed, _fireCount.Value, tick * NetworkGeneral.SecondsPerTick, yaw, pitch, HoldHand == 0, TwoHanded);
        }

        /// <summary>Holding a grip key grabs an interactable or a ledge edge under the crosshair and keeps the grip; releasing it lets go.</summary>
        private void UpdateGrips()
        {
            for (var hand = 0; hand < HandCount; hand++)
            {
                var usable = LimbUsable(hand);
                // An arm that is unusable, has its grip key up or carries the held item lets go.
                // An unusable arm without the item can still click-use an interactable, but cannot
                // hold it.
                if (!usable || !GripHeld(hand) || HandOccupied(hand))
                {
                    Release(hand);
                    if (!usable && !HandOccupied(hand) && GripClicked(hand) && !InventoryOpen) UseInteractable(hand, false);
                }
                else if (LimbAttached(hand))
                {
                    // An existing grip keeps its anchor and only follows a gripped corpse part.
                    FollowGrab(hand);
                }
                else if (!InventoryOpen && !UseInteractable(hand, true))
                {
                    // While the key stays held with nothing gripped, this retries every tick, so
                    // sweeping the crosshair over an edge grabs it.
                    EyeRay(_look.Value, out var eye, out var direction);
                    if (ClimberGrabEdges.TryFindEdge(eye, direction, out var point, out var edge, out var normal))
                    {
                        SetLimbAnchor(hand, _unityPhys.ToLocal(point));
                        var frame = ClimberPose.GripFrame(edge, normal, point - eye);
                        if (hand == 0) _gripFrameLeft.Value = frame;
                        else _gripFrameRight.Value = frame;
                        // The anchor and grip frame are written before the attached bit, so the
                        // grip is complete within the tick it takes.
                        _attachedFlags.Value |= (byte)(1 << hand);
                    }
                }
            }
        }

        /// <summary>
        /// Uses or grips the interactable under the crosshair. Corpse parts are gripped rather than
        /// interacted with. Returns false when nothing is in reach.
        /// </summary>
        private bool UseInteractable(int limb, bool canHold)
        {
            EyeRay(_look.Value, out var eye, out var direction);
            if (!ClimberGrabEdges.TryFindInteractable(eye, direction, GrabReach(limb), out var point, out var normal, out var link,
                    out var collider))
                return false;

            var corpse = link.Interactable as BaseRagdollEntity;
            byte part = 0;
            // Only corpse parts that resolve and are not loose are gripped. Anything else is an
            // interaction.
            var grabsCorpse = corpse != null && corpse.TryResolvePart(collider, out part, out var loose) && !loose;
            // Plain interactables trigger only on a key click and only on the server.
            if (!grabsCorpse && GripClicked(limb) && EntityManager.IsServer) link.Interactable.Interact(this);
            // Returns true with no grip when holding is not allowed or the corpse part has come
            // off. Either way, the edge search in UpdateGrips is skipped.
            if (!canHold || grabsCorpse && !corpse.PartAttached(part)) return true;

            SetLimbAnchor(limb, _unityPhys.ToLocal(point));
            var frame = ClimberPose.GripFrame(Vector3.Cross(normal, Vector3.up), normal, point - eye);
            if (limb == 0) _gripFrameLeft.Value = frame;
            else _gripFrameRight.Value = frame;
            _attachedFlags.Value |= (byte)(1 << limb);
            // The grip point is stored in the part's local space, so FollowGrab can carry it along
            // as the corpse moves.
            if (grabsCorpse) SetGrab(limb, corpse, part, corpse.PartTransform(part).InverseTransformPoint(point));
            return true;
        }

        /// <summary>Moves a corpse grip's anchor with the gripped part, releasing it once the part is gone.</summary>
        private void FollowGrab(int limb)
        {
            if (!HoldsCorpse(limb)) return;
            var part = GrabbedPart(limb);
            // The grip follows the part only while the corpse exists, is not destroyed and still
            // has that part attached.
            if (EntityManager.TryGetEntityById<BaseRagdollEntity>(Grabbed(limb), out var corpse) && !corpse.IsDestroyed &&
                corpse.PartAttached(part))
            {
                var partTransform = corpse.PartTransform(part);
                if (partTransform != null)
                {
                    SetLimbAnchor(limb, _unityPhys.ToLocal(partTransform.TransformPoint(GrabOffset(limb))));
                    return;
                }
            }

            Release(limb);
        }

        private void EyeRay(Vector2 look, out Vector3 eye, out Vector3 direction)
        {
            // Eye position matches CameraHeight. Direction uses look pitch (negated for Euler) and
            // yaw.
            eye = _unityPhys.ToWorld(_position.Value + BodyRotation * (Vector3.up * CameraHeight));
            direction = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;
        }

        protected override bool TryFindInteractableUnderCrosshair(Vector2 look, out IInteractable interactable, out GameObject root)
        {
            EyeRay(look, out var eye, out var direction);
            // Uses the larger of the two grab reaches, so the crosshair shows anything either hand
            // could use.
            var reach = Mathf.Max(GrabReach(0), GrabReach(1));
            if (ClimberGrabEdges.TryFindInteractable(eye, direction, reach, out _, out _, out var link, out _))
            {
                interactable = link.Interactable;
                root = link.gameObject;
                return true;
            }

            interactable = null;
            root = null;
            return false;
        }

        /// <summary>
        /// Removes the part of the wish that would stretch a taut hand tether or latch; corpse
        /// tethers and anchored latches record it as pull effort instead.
        /// </summary>
        private Vector3 ClampWishToTethers(Vector3 wish)
        {
            _latchEffort = 0f;
            for (var limb = 0; limb < HandCount; limb++)
            {
                _pullEffort[limb] = 0f;
                if (!LimbAttached(limb)) continue;
                var joint = _position.Value + BodyRotation * LimbJointLocal(limb);
                var toAnchor = LimbAnchor(limb) - joint;
                var distance = toAnchor.magnitude;
                if (distance <= LimbReach(limb) || distance < 1e-3f) continue;
                // Unit vector pointing away from the anchor. A wish component along it would
                // stretch the tether further.
                var toward = -toAnchor / distance;
                var inward = Vector3.Dot(wish, toward);
                if (inward <= 0f) continue;
                // Ledge grips remove the stretching component. For example, wish (1,0,0) directly
                // away from the anchor becomes zero. A corpse grip keeps the wish and records
                // effort 1, so the pull hauls the corpse instead.
                if (HoldsCorpse(limb)) _pullEffort[limb] = Mathf.Clamp01(inward / wish.magnitude);
                else wish -= toward * inward;
            }

            if (Latched)
            {
                // Unlike the hand tethers, this vector points toward the latch, so stretching
                // shows as a positive dot with its negation.
                var toward = _latchAnchor.Value - LatchJointLocal(_latchSlot.Value);
                var distance = toward.magnitude;
                if (distance > LatchReach(_latchSlot.Value) && distance > 1e-3f)
                {
                    var inward = Vector3.Dot(wish, -toward / distance);
                    if (inward > 0f)
                    {
                        // An anchored latch keeps the wish and records strain effort. An
                        // unanchored one has its stretching component cancelled.
                        if (LatchAnchored) _latchEffort = Mathf.Clamp01(inward / wish.magnitude);
                        else wish += toward / distance * inward;
                    }
                }
            }

            return wish;
        }

        /// <summary>Spring-then-ceiling along each stretched tether; corpse tethers pull harder and haul the corpse back.</summary>
        private void ApplyGrabPull()
        {
            for (var limb = 0; limb < HandCount; limb++)
            {
                SetPullTension(limb, 0f);
                if (!LimbAttached(limb)) continue;
                var joint = _position.Value + BodyRotation * LimbJointLocal(limb);
                var toAnchor = LimbAnchor(limb) - joint;
                var distance = toAnchor.magnitude;
                // Only a tether stretched past the limb's reach pulls.
                var excess = distance - LimbReach(limb);
                if (excess <= 0f) continue;
                var holds = HoldsCorpse(limb);
                // For example, excess 0.2 gives 40 × 0.2 = 8 units/s². From excess 0.75 a ledge
                // grip is capped at 30, and from 1.5 a corpse grip is capped at 60.
                var acceleration = Mathf.Min(PullSpring * excess,
                    holds ? CorpsePullMaxAccel : PullMaxAccel);
                var pull = toAnchor / distance;
                _velocity.Value += pull * (acceleration * EntityManager.DeltaTimeF);
                // The corpse feels the opposite of the body's pull, reaching CorpsePullForce when
                // the body's pull hits the corpse cap.
                if (holds) HaulCorpse(limb, -pull * (CorpsePullForce * acceleration / CorpsePullMaxAccel), excess);
            }

            LatchStrain = 0f;
            // Only an anchored latch pulls the body. An unanchored latch drags it through
            // LatchDrag in GroundMovement instead.
            if (!LatchAnchored) return;
            var latchOffset = _latchAnchor.Value - LatchJointLocal(_latchSlot.Value);
            var latchExcess = latchOffset.magnitude - LatchReach(_latchSlot.Value);
            if (latchExcess <= 0f) return;
            var draw = Mathf.Min(PullSpring * latchExcess, CorpsePullMaxAccel);
            _velocity.Value += latchOffset.normalized * (draw * EntityManager.DeltaTimeF);
            // Strain is the recorded effort times the stretch, saturating at StrainSlack. For
            // example, effort 1 and excess 0.25 give 0.5.
            LatchStrain = _latchEffort * Mathf.Clamp01(latchExcess / StrainSlack);
        }

        /// <summary>
        /// Records the tether's tension and, on the server, pulls and strains the gripped corpse part.
        /// </summary>
        private void HaulCorpse(int limb, Vector3 force, float excess)
        {
            // Tension needs both the body trying to pull away and the tether being stretched.
            // Clients record it for audio, and only the server moves the corpse.
            var tension = _pullEffort[limb] * Mathf.Clamp01(excess / StrainSlack);
            SetPullTension(limb, tension);
            if (!EntityManager.IsServer) return;
            if (!EntityManager.TryGetEntityById<BaseRagdollEntity>(Grabbed(limb), out var corpse)) return;
            var part = GrabbedPart(limb);
            corpse.Pull(part, force, _unityPhys.ToWorld(LimbAnchor(limb)));
            corpse.Strain(part, tension * CorpsePullForce * EntityManager.DeltaTimeF);
        }

        /// <summary>Horizontal drag toward a latch the latcher does not anchor, scaled by how far past its reach it is stretched.</summary>
        private Vector3 LatchDrag()
        {
            if (!Latched || LatchAnchored) return Vector3.zero;
            var slot = _latchSlot.Value;
            var pull = _latchAnchor.Value - LatchJointLocal(slot);
            var distance = pull.magnitude - LatchReach(slot);
            if (distance <= 0f) return Vector3.zero;
            var lateral = new Vector3(pull.x, 0f, pull.z);
            if (lateral.sqrMagnitude < 1e-6f) return Vector3.zero;
            // Ramps linearly to LatchDragSpeed across the slack. For example, an excess of 0.15
            // over a slack of 0.3 drags at 0.25 units per second.
            return lateral.normalized * (LatchDragSpeed * Mathf.Clamp01(distance / LatchSlack(slot)));
        }

        private void ClimbMovement()
        {
            var input = _currentInput.GetMovementVector();
            // Forward includes look pitch, so looking up while pressing forward climbs. Jump and
            // crouch add straight up and down.
            var forward = Quaternion.Euler(-_look.Value.y, _look.Value.x, 0f) * Vector3.forward;
            var right = Quaternion.Euler(0f, _look.Value.x, 0f) * Vector3.right;
            var wish = forward * input.y + right * input.x;
            if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Jump)) wish += Vector3.up;
            if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Crouch)) wish += Vector3.down;
            wish = ClampWishToTethers(wish);

            if (wish.sqrMagnitude > 1e-4f)
            {
                wish.Normalize();
                var current = Vector3.Dot(_velocity.Value, wish);
                // Speed is added only until the wish component reaches ClimbSpeed, and never more
                // than the gap per tick.
                if (current < ClimbSpeed)
                    _velocity.Value += wish * Mathf.Min(ClimbAcceleration * EntityManager.DeltaTimeF,
                        ClimbSpeed - current);
            }

            // Drag scales the whole velocity, including gravity's share, by 1 − 1.5·dt each tick.
            // It is floored at zero for large dt.
            _velocity.Value *= Mathf.Max(0f, 1f - ClimbDrag * EntityManager.DeltaTimeF);
        }

        private void GroundMovement()
        {
            var legs = LegCount;
            // Two legs run at full speed, one at half and hand walking at 0.7. Lunging, prone and
            // hanging bodies get 0 here and move only through BurstTarget and LatchDrag.
            var scale = legs switch
            {
                2 => 1f,
                1 => OneLegSpeedScale,
                _ => Mode == LeglessMode.HandWalk ? CrawlSpeedScale : 0f,
            };
            if (legs > 0)
            {
                // Lowering the torso or legs bent by the ground slow the walk.
                var bend = Mathf.Clamp01(_groundError / 0.78f);
                scale *= Mathf.Lerp(1f, LoweredSpeedScale, Mathf.Max(_torsoLowered.Value, bend));
                if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Dash)) scale *= SprintSpeedScale;
            }
            else if (Mode == LeglessMode.HandWalk)
            {
                if (_currentInput.stickyHeldKeys.HasFlag(GameKeys.Dash)) scale *= SprintSpeedScale;
            }

            // Tethers clamp first: a limb that cannot support you cannot drive you either.
            var input = _currentInput.GetMovementVector();
            var wish = Quaternion.Euler(0f, _look.Value.x, 0f) * new Vector3(input.x, 0f, input.y).normalized;
            wish = ClampWishToTethers(wish);
            var grounded = _isGrounded.Value;
            // Jump input is handled before horizontal motion. Launch changes only vertical
            // velocity, which the horizontal update below keeps.
            UpdateJumpCharge(grounded, legs);
            var velocity = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
            var accel = grounded ? GroundAcceleration : AirAcceleration;
            // Only horizontal velocity is eased toward the target. Air control uses the lower
            // acceleration.
            velocity = Vector3.MoveTowards(velocity, wish * (MaxSpeed * scale) + LatchDrag() + BurstTarget(wish),
                accel * EntityManager.DeltaTimeF);
            _velocity.Value = new Vector3(velocity.x, _velocity.Value.y, velocity.z);
        }

        /// <summary>Jump key charges torso descent while grounded and held; tap still jumps immediately; both scale off the tap height by legs.</summary>
        private void UpdateJumpCharge(bool isGrounded, int legs)
        {
            var held = _currentInput.stickyHeldKeys.HasFlag(GameKeys.Jump);
            // Hand walking can also jump. Lunging, prone and hanging bodies cannot.
            var canLaunch = legs > 0 || Mode == LeglessMode.HandWalk;
            if (!_jumpCharging.Value)
            {
                if (isGrounded && canLaunch && _currentInput.clickedKeys.HasFlag(GameKeys.Jump))
                {
                    // A held key starts a charge from the current lowering. A tap launches at once
                    // with the tap factor reduced by how lowered the torso already is.
                    _jumpChargeStart.Value = _torsoLowered.Value;
                    if (held) _jumpCharging.Value = true;
                    else Launch(JumpTapFactor * (1f - _torsoLowered.Value), legs);
                }

                return;
            }

            // Leaving the ground or losing the means to launch cancels the charge without a jump.
            if (!isGrounded || !canLaunch)
            {
                _jumpCharging.Value = false;
                return;
            }

            if (held) _torsoLowered.Value = Mathf.MoveTowards(_torsoLowered.Value, 1f, JumpChargePerTick);
            var fullyCharged = _torsoLowered.Value >= 1f - 1e-4f;
            if (held && !fullyCharged) return;

            // Dropped the charge or hit the bound - either way we release.
            _jumpCharging.Value = false;
            // Only crouch gained during the charge earns the bonus. For example, starting at 0.4
            // and charging to 1 gives 1/3 × 0.6 + 7/6 × 0.6 = 0.9.
            var crouch = _torsoLowered.Value - _jumpChargeStart.Value;
            Launch(
                JumpTapFactor * (1f - _jumpChargeStart.Value) + JumpChargeBonus * crouch,
                legs);
        }

        private void Launch(float factor, int legs)
        {
            // One leg halves the factor and hands scale it to 0.4. Factors of 0.01 or less do not
            // launch at all.
            if (legs == 1) factor *= OneLegJumpScale;
            else if (legs == 0) factor *= HandJumpScale; // no feet, but the hands still drive the launch
            if (factor <= 0.01f) return;
            // Velocity is added to, not set, so existing vertical speed carries into the jump.
            _velocity.Value += Vector3.up * (JumpForce * Mathf.Sqrt(factor));
            _isJumping.Value = true;
            _isGrounded.Value = false;
            _ticksSinceGrounded.Value = 1;
        }

        /// <summary>
        /// Holds the body above the probed ground with a spring that stiffens once settled and
        /// weakens with fewer legs; returns whether the body is supported.
        /// </summary>
        private bool UpdateLegSupport()
        {
            // A rising jump is left alone so the support spring does not fight the launch.
            if (_isJumping.Value && _velocity.Value.y > 1e-2f) return false;
            // Without ground under the torso, the body may slide off a lip it rests on and counts
            // as unsupported.
            if (!ProbeLegSupport(out var support))
            {
                SlideOffLip();
                return false;
            }

            // Small drops while grounded snap the body down instead of falling.
            if (_isGrounded.Value && !_isJumping.Value && support < 0f && support > -SnapDownDistance)
            {
                // Grounded bodies snap down onto drops shallower than SnapDownDistance, and any
                // downward speed is cancelled.
                _position.Value += Vector3.up * support;
                _groundError = 0f;
                support = 0f;
                if (_velocity.Value.y < 0f) _velocity.Value = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
            }
            // Lunging, prone and hanging bodies get no spring. They count as supported when the
            // ground is no more than 0.1 below the origin, leaving the sphere to rest on physics.
            if (LegCount == 0 && Mode != LeglessMode.HandWalk) return support >= -0.1f;

            if (Mathf.Abs(support) < SettledTolerance) _legsSettled.Value = true;
            var settled = _legsSettled.Value;

            var strength = LegCount == 1 ? OneLegSupportScale : LegCount == 0 ? HandSupportScale : 1f;
            var stiffness = (settled ? SupportSpringSettled : SupportSpring) * strength;
            var damping = (settled ? SupportDampingSettled : SupportDamping) * Mathf.Sqrt(strength);
            // Gravity is subtracted, so the spring holds the body up against it. For example, with
            // gravity of -9.81, two unsettled legs, support 0.1 and no vertical speed give 30 ×
            // 0.1 + 9.81 = 12.81, within the cap of 25.
            var acceleration = stiffness * support - damping * _velocity.Value.y - Physics.gravity.y;
            var cap = (settled ? MaxLegAccelerationSettled : MaxLegAcceleration) * strength;
            acceleration = Mathf.Clamp(acceleration, -cap, cap);
            _velocity.Value += Vector3.up * (acceleration * EntityManager.DeltaTimeF);
            return true;
        }

        public EntitySharedReference SpawnRagdoll()
        {
            // Pose from the current networked state before the seed reads it.
            PoseHurtboxes(false, EntityManager.Tick);
            var seed = new ModularRagdollSeed
            {
                Layout = ModularRagdollLayout.Climber, Torsos = 1, Velocity = _velocity.Value, Inventory = InventoryRef, Game = GameType,
            };
            // Head and torso parts go into the ragdoll's own slot layout, using its first torso's
            // slots.
            seed.Parts[0] = BodyPart(0);
            seed.Parts[ModularCentipedeBody.TorsoSlot(0)] = BodyPart(1);
            seed.TorsoPosition[0] = _hurtPose.TorsoCenter;
            seed.TorsoRotation[0] = _hurtPose.TorsoRotation;
            seed.HeadRotation = _hurtPose.HeadRotation;
            // Every limb slot is filled, even with an empty part, but only present limbs receive
            // joint, elbow and target positions.
            for (var limb = 0; limb < LimbCount; limb++)
            {
                seed.Parts[ModularCentipedeBody.SocketSlot(0, limb)] = LimbPart(limb);
                if (LimbExists(limb))
                    seed.SetLimb(ModularCentipedeBody.EffectorIndex(0, limb), _hurtPose.Joint[limb], _hurtPose.Elbow[limb], _hurtPose.Target[limb]);
            }

            return ServerManager.AddEntity<ModularRagdollEntity>(r => r.Initialize(seed));
        }

        protected override void SetAnimation()
        {
        }

        protected override void VisualUpdate()
        {
            base.VisualUpdate();
            // The camera sits at eye height above the interpolated torso, turned with the
            // interpolated body rotation.
            View.transform.position = UnityObject.transform.position +
                                      VisualBodyRotation * (Vector3.up * EyeHeightAbove(VisualTorsoCenterY));
            PoseHurtboxes(true, EntityManager.Tick + EntityManager.LerpFactor);
            _rig?.Pose();
            if (_tearAudio == null)
                _tearAudio = new LimbTearAudio(GameType, UnityObject.transform, HandCount, CorpseTension, LimbAnchorWorld);
            _tearAudio.Update(Time.deltaTime);
        }

        protected override void OnLagCompensationStart()
        {
            base.OnLagCompensationStart();
            // Hurtboxes are posed at the viewer's tick for rewound hit checks, then restored to
            // the current tick when compensation ends.
            PoseHurtboxes(false, _lagCompBatcher.ViewerTick);
        }

        protected override void OnLagCompensationEnd()
        {
            base.OnLagCompensationEnd();
            PoseHurtboxes(false, EntityManager.Tick);
        }

        protected override void MapCrossedState(in PortalMap map)
        {
            // Crossing a portal drops every grip, corpse hold and latch. Points and directions
            // kept in the body's state are carried through the portal's mapping.
            _attachedFlags.Value = 0;
            for (var hand = 0; hand < HandCount; hand++) SetGrab(hand, default, 0, Vector3.zero);
            ClearLatch();
            _bodyRotation.Value = map.Rotation(_bodyRotation.Value);
            _angularVelocity.Value = map.Direction(_angularVelocity.Value);
            _moveDir.Value = map.Direction(_moveDir.Value);
            _leanAccel.Value = map.Direction(_leanAccel.Value);
            _footEffectorLeft.Value = map.Point(_footEffectorLeft.Value);
            _footEffectorRight.Value = map.Point(_footEffectorRight.Value);
            _gaitPlantedLeft.Value = map.Point(_gaitPlantedLeft.Value);
            _gaitPlantedRight.Value = map.Point(_gaitPlantedRight.Value);
            _gaitStepFromLeft.Value = map.Point(_gaitStepFromLeft.Value);
            _gaitStepFromRight.Value = map.Point(_gaitStepFromRight.Value);
        }

        protected override void OnDestroy()
        {
            // The server registration made in CreateBody is undone, and the client prediction body
            // and the rigs are destroyed.
            if (EntityManager.IsServer) _unityPhys.UnregisterSyncedBody(this);
            if (_predictionBody != null) UnityEngine.Object.Destroy(_predictionBody.gameObject);
            _rig?.Destroy();
            _heldRig?.Destroy();
            _tearAudio?.Destroy();
            base.OnDestroy();
        }
    }
}
