/*
 * Runs a multi-torso crawler that walks over any surface on IK legs, and bites or latches onto
 * victims. Each simulated tick, MovementUpdate runs a fixed sequence: it mirrors the inventory
 * into the synced `_body` (server only), recounts limbs to get hover height and a speed factor,
 * and applies latch tearing. It then moves the leading torso with surface probes, sweeps and
 * depenetration, and places the other torsos along a ring buffer of the leader's path. Last, it
 * updates the gaze, steps each foot and reposes colliders and hurtboxes. The synced torso,
 * rotation and foot values are the one source for hurtbox posing, the client rig and the ragdoll
 * seed. Latching flips which end leads through SetReversed, which rebuilds the path buffer so the
 * followers stay continuous.
 */
using System;
using Code.Shared;
using LiteEntitySystem;
using LiteEntitySystem.Extensions;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// A chain of torso segments, one inventory slot per socket. Each present limb is
    /// two-bone IK: a foot held on a surface point until the body carries it past its reach,
    /// then swung over to a fresh foothold and planted. The leading torso moves over any
    /// surface and the rest follow its trail. The head looks along a synced gaze. The pawn
    /// bites, or latches onto a victim's part and tears at it.
    /// </summary>
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class ModularCentipedePawn : BasePlayablePawnLogic, IRagdollSpawner, ILimbLatcher
    {
        // --- Hurtboxes -------------------------------------------------------
        // A per-body collider tree, rebuilt only when the body changes. The pieces are posed
        // from the torsos and feet each update: a collapsed limb takes its hurtbox with it.

        readonly Transform[] _hurtTorso = new Transform[MaxTorsos];
        /// <summary>
        /// Upper-limb hurtbox per effector index; null when that socket held no part at the last
        /// rebuild, and PoseHurtboxes skips those indices.
        /// </summary>
        readonly Transform[] _hurtUpper = new Transform[MaxLimbs];
        /// <summary>
        /// Lower-limb hurtbox per effector index, created and cleared together with the matching
        /// `_hurtUpper` entry.
        /// </summary>
        readonly Transform[] _hurtLower = new Transform[MaxLimbs];
        /// <summary>
        /// Limb definition captured at rebuild time, so posing solves the knee with the same
        /// lengths the capsules were sized for, even after `_limbDef` changes.
        /// </summary>
        readonly ClimberPartDefinition[] _hurtDef = new ClimberPartDefinition[MaxLimbs];
        /// <summary>
        /// Snapshot of `_body` taken at the last rebuild; HurtboxConfigChanged compares it slot by
        /// slot against the live synced array.
        /// </summary>
        readonly ItemType[] _hurtBuilt = new ItemType[ModularCentipedeBody.SlotCount];
        /// <summary>Present body, mirrored from the inventory on the server.</summary>
        readonly SyncArray<ItemType> _body = new SyncArray<ItemType>(ModularCentipedeBody.SlotCount);
        /// <summary>
        /// Torso count at the last rebuild; posing loops over this rather than the live TorsoCount,
        /// so it only touches torso capsules that exist.
        /// </summary>
        int _hurtTorsos;
        Transform _hurtRoot;
        Transform _hurtHead;
        /// <summary>
        /// Stays false until the first rebuild, which forces a build even when `_body` still equals
        /// the default-filled snapshot.
        /// </summary>
        bool _hurtBuiltOnce;

        /// <summary>
        /// Places every hurtbox from the synced state. Interpolated values are used for visuals;
        /// raw values are used for simulation and lag compensation. A rebuild runs first whenever
        /// the body layout changed, so the arrays indexed below always match the current parts.
        /// </summary>
        void PoseHurtboxes(bool interpolated)
        {
            // Without the Unity object there is nothing to parent the collider tree to.
            if (UnityObject == null)
                return;
            if (HurtboxConfigChanged())
                RebuildHurtboxes();
            for (int t = 0; t < _hurtTorsos; t++)
            {
                // Torso positions are stored in the physics scene's local space and must be
                // converted to world space before driving transforms.
                Vector3 torsoWorld = _unityPhys.ToWorld(TorsoPosition(t, interpolated));
                Quaternion rotation = ModularCentipedePose.DisplayRotation(t, TorsoRotation(t, interpolated));
                _hurtTorso[t].SetPositionAndRotation(torsoWorld, rotation);
                // Only torso 0 carries the head capsule, even while reversed.
                if (t == 0)
                    _hurtHead.SetPositionAndRotation(ModularCentipedePose.HeadPivot(torsoWorld, rotation), rotation);
                Vector3 up = UpOf(rotation);
                Vector3 right = rotation * Vector3.right;
                for (int s = 0; s < SocketsPerTorso; s++)
                {
                    if (!ModularCentipedeBody.SocketActive(t, s, _hurtTorsos))
                        continue;
                    int index = ModularCentipedeBody.EffectorIndex(t, s);
                    // The socket is active but was empty when the tree was built, so it has no
                    // capsule to pose.
                    if (_hurtUpper[index] == null)
                        continue;
                    Vector3 socket = ModularCentipedePose.SocketWorld(torsoWorld, rotation, s);
                    Vector3 foot = _unityPhys.ToWorld(Foot(index, interpolated));
                    Vector3 side = right * ModularCentipedeBody.SocketSide(s);
                    Vector3 knee;
                    float scale;
                    // The same solve used for the ragdoll. The returned scale stretches both
                    // segments along their local Y, the axis the capsules hang along.
                    ModularCentipedePose.SolveLimb(socket, foot, in _hurtDef[index],
                        ModularCentipedePose.LimbPole(up, side), right,
                        out knee, out scale);
                    _hurtUpper[index].localScale = new Vector3(1f, scale, 1f);
                    _hurtLower[index].localScale = new Vector3(1f, scale, 1f);
                    // Capsules are built hanging along local -Y, so rotating down onto the
                    // socket-to-knee direction lays the upper segment from socket to knee. The
                    // lower segment runs from knee to foot in the same way.
                    _hurtUpper[index].SetPositionAndRotation(socket,
                        Quaternion.FromToRotation(Vector3.down, (knee - socket).normalized));
                    _hurtLower[index].SetPositionAndRotation(knee,
                        Quaternion.FromToRotation(Vector3.down, (foot - knee).normalized));
                }
            }
        }

        /// <summary>
        /// Returns true on the first call and on any slot whose part differs from the snapshot, so
        /// adding or losing a single limb triggers a full rebuild.
        /// </summary>
        bool HurtboxConfigChanged()
        {
            if (!_hurtBuiltOnce)
                return true;
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
            {
                if (_hurtBuilt[i] != _body[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Throws away the whole collider tree and builds a new one for the current body. The
        /// snapshot and torso count are taken first, and posing later relies on both.
        /// </summary>
        void RebuildHurtboxes()
        {
            if (_hurtRoot != null)
                UnityEngine.Object.Destroy(_hurtRoot.gameObject);
            _hurtBuiltOnce = true;
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
                _hurtBuilt[i] = _body[i];
            _hurtTorsos = TorsoCount;
            _hurtRoot = new GameObject("Hurtboxes").transform;
            _hurtRoot.SetParent(UnityObject.transform, false);
            // The link on the root lets a hit on any child capsule be traced back to this pawn;
            // the bite code resolves a HurtboxLink parent to its Owner.
            _hurtRoot.gameObject.AddComponent<HurtboxLink>().Owner = this;
            int layer = LayerMask.NameToLayer("Hurtbox");
            _hurtHead = MakeHurtCapsule("Head", layer, 0.12f, 0.30f, Vector3.zero);
            // Entries past the torso count are nulled, so no transform from the destroyed tree
            // stays referenced.
            for (int t = 0; t < MaxTorsos; t++)
                _hurtTorso[t] = t < _hurtTorsos
                    ? MakeHurtCapsule($"Torso{t}", layer, ClimberPartRegistry.TorsoRadius, 0.72f, Vector3.zero)
                    : null;
            // All limb entries are cleared first, so sockets that are now empty or inactive stay
            // null rather than keeping destroyed transforms.
            for (int i = 0; i < MaxLimbs; i++)
            {
                _hurtUpper[i] = null;
                _hurtLower[i] = null;
            }
            for (int t = 0; t < _hurtTorsos; t++)
            {
                for (int s = 0; s < SocketsPerTorso; s++)
                {
                    if (!ModularCentipedeBody.SocketActive(t, s, _hurtTorsos))
                        continue;
                    ItemType part = SocketPart(t, s);
                    if (part == ItemType.Empty)
                        continue;
                    int index = ModularCentipedeBody.EffectorIndex(t, s);
                    var definition = ModularCentipedeBody.LimbDefinition(part);
                    _hurtDef[index] = definition;
                    // Parts whose slot is an arm slot get a slightly thinner capsule than leg
                    // parts.
                    float radius = ClimberPartRegistry.IsArmSlot(ClimberPartRegistry.SlotOf(part)) ? 0.09f : 0.1f;
                    // Worn for the part's full length so a knee blow lands on the body, not past it.
                    _hurtUpper[index] = MakeHurtCapsule($"Limb{index}Upper", layer, radius,
                        definition.UpperLength + radius, new Vector3(0f, -definition.UpperLength / 2f, 0f));
                    // Worked example: with UpperLength 0.5 and radius 0.1, the capsule is 0.6 tall
                    // and centred at y -0.25, so it spans from +0.05 to -0.55 below its pivot. It
                    // covers the whole segment plus a rounded cap at each end.
                    _hurtLower[index] = MakeHurtCapsule($"Limb{index}Lower", layer, radius,
                        definition.LowerLength + radius, new Vector3(0f, -definition.LowerLength / 2f, 0f));
                }
            }
        }

        /// <summary>
        /// `_hurtRoot` must already exist, because every capsule is parented under it so that
        /// destroying the root removes them all.
        /// </summary>
        Transform MakeHurtCapsule(string name, int layer, float radius, float height, Vector3 center)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_hurtRoot, false);
            var col = go.AddComponent<CapsuleCollider>();
            // Triggers never block movement. The bite overlap finds them only because it queries
            // with QueryTriggerInteraction.Collide.
            col.isTrigger = true;
            col.radius = radius;
            col.height = height;
            col.center = center;
            return go.transform;
        }
        // --- Tuning ----------------------------------------------------------

        const int MaxTorsos = 6;
        /// <summary>
        /// Equals the fourteen synced foot variables `_foot0` through `_foot13`; Foot and SetFoot
        /// map any index above 12 to the last one.
        /// </summary>
        const int MaxLimbs = 14;
        /// <summary>
        /// Socket index 0 to 3 per torso; socket ^ 1 pairs the two sides, and socket ± 2 pairs
        /// front and hip sockets in NeighbourSwinging.
        /// </summary>
        const int SocketsPerTorso = 4;
        const float MaxSpeed = 3.5f;
        const float TurnDegreesPerSecond = 180f;
        /// <summary>
        /// Velocity multiplier applied each tick when forward is not held: 3.5 becomes 2.45, then
        /// 1.715, so the body glides to a stop over a few ticks.
        /// </summary>
        const float DecayPerTick = 0.7f;
        const float ProbeRadius = 0.2f;
        /// <summary>
        /// Extra probe length past the hover height, so the body stays attached over small dips
        /// instead of dropping at once.
        /// </summary>
        const float ProbeSlack = 0.6f;
        const float SweepRadius = 0.3f;
        const float SweepSkin = 0.05f;
        const float DepenetrationRadius = 0.25f;
        /// <summary>
        /// A surface normal whose dot with world up is below -0.5 faces more than 120 degrees away
        /// from up, that is, it is an underside.
        /// </summary>
        const float UndersideDot = -0.5f;
        const float BelowFloorSlack = 0.5f;
        /// <summary>
        /// Caps how far the leader may be pushed toward or away from the surface along its normal
        /// in one tick.
        /// </summary>
        const float HeightStepPerTick = 0.15f;
        const float UpSmoothing = 0.35f;
        const float FallUpSmoothing = 0.1f;
        /// <summary>
        /// Step thresholds are fractions of each limb's reach: step after drifting 0.35 reach,
        /// stride at most 0.6 reach, and step regardless of neighbours past 0.8 reach.
        /// </summary>
        const float StepThresholdReach = 0.35f;
        const float StrideReach = 0.6f;
        const float OverdueReach = 0.8f;
        /// <summary>
        /// A swing lasts 4 ticks at rest and 3 at full charge, blended by Lerp and RoundToInt in
        /// UpdateLimbs.
        /// </summary>
        const int SwingTicksMax = 4;
        const int SwingTicksMin = 3;
        /// <summary>
        /// Charge fills from 0 to 1 in 40 ticks of charging and drains back in 8 ticks.
        /// </summary>
        const float ChargeGainPerTick = 0.025f;
        const float ChargeLossPerTick = 0.125f;
        /// <summary>
        /// At full charge, speed is multiplied by 2.2.
        /// </summary>
        const float ChargeSpeedBonus = 1.2f;
        const float ChargeTurnDegrees = 12f;
        /// <summary>
        /// At full charge, the turn rate drops from 180 to 90 degrees per second.
        /// </summary>
        const float ChargeTurnSlow = 0.5f;
        const float StepLift = 0.15f;
        const float SplayReach = 0.45f;
        const float ForeAftReach = 0.25f;
        const float FootProbeRise = 0.3f;
        const float HangDropReach = 0.5f;
        const float HangOutReach = 0.4f;
        const float BiteRange = 1.2f;
        const ushort BiteDamage = 15;
        const int BiteCooldownTicks = 20;
        /// <summary>
        /// At full tension this accumulates one point of tear damage every two ticks.
        /// </summary>
        const float TearDamagePerTick = 0.5f;
        const float MouthOffset = 0.2f;
        const float LatchBreakDistance = 1.5f;
        const float LatchSelectReach = 1.8f;
        /// <summary>
        /// Passed to TryPickLatchSlot together with LatchSelectReach; both distances are measured
        /// from the mouth's world position.
        /// </summary>
        const float LatchGrabReach = 1f;
        /// <summary>
        /// Minimum ticks between step sounds across all feet, so several feet landing together play
        /// one sound.
        /// </summary>
        const int StepSoundMinTicks = 3;

        // --- State -----------------------------------------------------------

        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation0;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation1;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation2;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation3;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation4;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Quaternion> _torsoRotation5;
        /// <summary>
        /// Torso 0 has no position variable of its own; its position is the base class's
        /// `_position`, so this list starts at index 1.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _torsoPosition1;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _torsoPosition2;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _torsoPosition3;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _torsoPosition4;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _torsoPosition5;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot0;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot1;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot2;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot3;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot4;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot5;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot6;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot7;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot8;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot9;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot10;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot11;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot12;
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.LagCompensated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _foot13;
        /// <summary>
        /// True while the leader has a surface under it; also copied into the base grounded flag
        /// every MoveLeader call.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysPredict)] SyncVar<bool> _attached;
        /// <summary>
        /// Head look direction; left at zero it makes Gaze fall back to torso 0's forward.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated | SyncFlags.AlwaysPredict)] SyncVar<Vector3> _gaze;
        /// <summary>
        /// Latch state is synced so predicting clients agree on Latched and on the tether clamp.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysPredict)] SyncVar<EntitySharedReference> _latchTarget;
        [SyncVarFlags(SyncFlags.AlwaysPredict)] SyncVar<byte> _latchSlot;
        /// <summary>
        /// Tension quantised to a byte: 0 is slack and 255 is fully stretched; LatchTension
        /// converts it back to 0..1.
        /// </summary>
        [SyncVarFlags(SyncFlags.AlwaysPredict)] SyncVar<byte> _latchTension;

        // Body geometry, driven from the head each step.
        Vector3 _up = Vector3.up;
        /// <summary>
        /// Heading of the leader, kept projected into the plane of `_up` after every move.
        /// </summary>
        Vector3 _forward = Vector3.forward;

        /// <summary>Held height above a surface, from the present limbs' reach.</summary>
        float _hover = ModularCentipedeBody.MinHover;

        /// <summary>Point the head looks at when not latched; null looks along the body.</summary>
        public Vector3? GazeTarget;

        /// <summary>The victim a bite tries to latch onto.</summary>
        public BasePlayablePawnLogic AttackTarget;

        /// <summary>
        /// Kinematic body that carries the torso spheres and depenetration sphere.
        /// </summary>
        Rigidbody _rb;
        readonly SphereCollider[] _spheres = new SphereCollider[MaxTorsos];
        /// <summary>A trigger sphere used only as the shape for depenetration queries.</summary>
        SphereCollider _depenetrationSphere;
        /// <summary>
        /// Client-only visual rig, created in OnConstructed and posed in VisualUpdate; it stays
        /// null on the server.
        /// </summary>
        ModularCentipedeRig _rig;

        /// <summary>Torso count as of the last limb refresh.</summary>
        int _torsos;
        /// <summary>Limbs present on the body as of the last limb refresh.</summary>
        int _presentLimbs;
        /// <summary>Present fraction of the body's sockets, scaling its speed.</summary>
        float _limbFactor;

        // --- Feet ------------------------------------------------------------

        readonly bool[] _limbPresent = new bool[MaxLimbs];
        /// <summary>
        /// Definitions indexed by effector; a definition is also stored for empty sockets but is
        /// only read when `_limbPresent` is set.
        /// </summary>
        readonly ClimberPartDefinition[] _limbDef = new ClimberPartDefinition[MaxLimbs];
        /// <summary>
        /// False while a limb hangs or has just lost its foothold; the next foothold found plants
        /// it at once, without a swing.
        /// </summary>
        readonly bool[] _planted = new bool[MaxLimbs];
        /// <summary>
        /// Where the foot rests, or during a swing the target it is moving to.
        /// </summary>
        readonly Vector3[] _plantedAt = new Vector3[MaxLimbs];
        /// <summary>
        /// Start point of the current swing, used as the Lerp origin.
        /// </summary>
        readonly Vector3[] _stepFrom = new Vector3[MaxLimbs];
        /// <summary>
        /// Ticks left in the current swing; zero means the foot is not moving. NeighbourSwinging
        /// reads this value.
        /// </summary>
        readonly int[] _stepTicks = new int[MaxLimbs];
        /// <summary>
        /// Length of the current swing in ticks, used to turn the remaining ticks into progress.
        /// </summary>
        readonly int[] _stepTotal = new int[MaxLimbs];
        /// <summary>
        /// Smoothed up vector per follower torso. The leader's up lives in `_up` and is copied here
        /// only when the lead end changes.
        /// </summary>
        readonly Vector3[] _torsoUp = new Vector3[MaxTorsos];
        /// <summary>
        /// Tick of the last step sound; a ushort, so the difference in UpdateLimbs wraps correctly
        /// when the tick counter wraps.
        /// </summary>
        ushort _lastStepSoundTick;

        /// <summary>
        /// Set once, on the first surface contact. `_floorY` then holds the leader's height at that
        /// moment and serves as the reference for the fall despawn and the underside rejection.
        /// </summary>
        bool _hasFloor;
        float _floorY;
        /// <summary>The charge in [0,1]: grows while dashing straight ahead, decays otherwise.</summary>
        float _charge;

        // --- Hang-back wake --------------------------------------------------

        /// <summary>Samples of the leader's path, TrailSampleSpacing apart.</summary>
        const int TrailLength = 64;
        /// <summary>
        /// With 64 samples 0.2 apart, the buffer holds about 12.8 units of path for the followers.
        /// </summary>
        const float TrailSampleSpacing = 0.2f;
        readonly Vector3[] _trailPosition = new Vector3[TrailLength];
        readonly Vector3[] _trailUp = new Vector3[TrailLength];
        /// <summary>
        /// Ring index of the newest sample; older samples lie backward from it, modulo TrailLength.
        /// </summary>
        int _trailHead;
        /// <summary>
        /// Number of valid samples, capped at TrailLength; once full, each push overwrites the
        /// oldest.
        /// </summary>
        int _trailCount;

        // --- Latch and bite --------------------------------------------------

        int _biteCooldown;
        /// <summary>True while latched: the tail end leads and the body backs away.</summary>
        bool _reversed;
        /// <summary>
        /// Fractional tear damage carried between ticks, so low tension still adds up to whole
        /// damage points.
        /// </summary>
        float _tearCarry;
        LimbTearAudio _tearAudio;

        // --- Destruction -----------------------------------------------------

        /// <summary>
        /// Past this depth under the first floor found, the body is falling into the void and
        /// despawns.
        /// </summary>
        const float FallDespawnDepth = 30f;

        /// <summary>
        /// All setup happens in the base constructor; the pawn's own state is set up later by
        /// CreateBody and SpawnAt.
        /// </summary>
        public ModularCentipedePawn(EntityParams entityParams) : base(entityParams)
        {
        }

        public override GameType GameType => GameType.Climber;
        protected override AddressableName CoreAssetPath => AddressableName.Climber__Pawns__Climber_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Climber__Pawns__Climber_Visual;
        protected override InventoryPresetType InventoryPreset => InventoryPresetType.ModularCentipedeBody;

        public override bool InteractsByKey => false;

        protected override ushort DefaultMaxHealth => 150;

        /// <summary>
        /// Lets other code convert between this pawn's local physics space and world space.
        /// </summary>
        public UnityPhysicsManager Phys => _unityPhys;

        /// <summary>
        /// The alive state is read before the base call, so the blow that kills still bleeds.
        /// Bleeding runs only on the server, for hits of 10 or more that carry a hit point; a
        /// 15-damage hit bleeds at 15 / 25 = 0.6.
        /// </summary>
        public override void ModifyHealth(ushort damage, DamageType damageType,
            PredictableEntityLogic damageSource, Vector3 hitDirection = default, Vector3 hitPoint = default, Collider hitCollider = null)
        {
            bool wasAlive = !IsDead;
            base.ModifyHealth(damage, damageType, damageSource, hitDirection, hitPoint, hitCollider);
            if (EntityManager.IsServer && wasAlive && damage >= 10 && hitPoint != default)
                Bleed(hitPoint, hitDirection, damage / 25f);
        }
        // The body carries its own orientation in the torso rotations.
        protected override float CurrentFacingYaw(float lookYaw) => 0f;
        protected override void SetAnimation() { }
        /// <summary>
        /// Only stores the packet; MoveLeader and ProcessInput read it on the next simulation step.
        /// </summary>
        public override void SetInput(PlayerInputPacket inputPacket) => _currentInput = inputPacket;

        /// <summary>
        /// The visual rig exists only where something is rendered.
        /// </summary>
        protected override void OnConstructed()
        {
            base.OnConstructed();
            if (!EntityManager.IsServer)
                _rig = new ModularCentipedeRig(this);
        }

        /// <summary>
        /// The server releases the latch first so the victim's latch state is cleared, then the
        /// client-side rig and tear audio are torn down.
        /// </summary>
        protected override void OnDestroy()
        {
            if (EntityManager.IsServer)
                ReleaseLatch();
            _rig?.Destroy();
            _tearAudio?.Destroy();
            base.OnDestroy();
        }

        /// <summary>
        /// True while the mouth is fixed on a slot of a victim. The body walks on regardless,
        /// with the step clamped to where the tether allows.
        /// </summary>
        public bool Latched => _latchTarget.Value.IsValid;

        /// <summary>The latched victim, or default when not latched.</summary>
        public EntitySharedReference LatchTarget => _latchTarget.Value;

        /// <summary>
        /// The pawn never anchors; its latch only clamps movement through ClampToTether.
        /// </summary>
        public bool Anchored => false;

        /// <summary>0..1 strain between the mouth and the victim's joint.</summary>
        public float LatchTension => _latchTension.Value / 255f;

        /// <summary>
        /// Normally torso 0 leads; while latched the last torso leads and the body walks tail-first
        /// away from the victim.
        /// </summary>
        int Leader => _reversed ? TorsoCount - 1 : 0;

        public Vector3 LeaderPosition => TorsoPosition(Leader, false);

        /// <summary>
        /// Null when not latched, or when the reference no longer resolves to a ClimberPawn.
        /// </summary>
        public ClimberPawn LatchVictim
        {
            get
            {
                if (!Latched || !EntityManager.TryGetEntityById<ClimberPawn>(_latchTarget.Value, out var victim))
                    return null;
                return victim;
            }
        }

        /// <summary>
        /// Mouth point in local physics space: the head pivot of torso 0 pushed MouthOffset along
        /// torso 0's forward.
        /// </summary>
        public Vector3 MouthLocal(bool interpolated)
        {
            Quaternion rotation = ModularCentipedePose.DisplayRotation(0, TorsoRotation(0, interpolated));
            return ModularCentipedePose.HeadPivot(TorsoPosition(0, interpolated), rotation) + ForwardOf(rotation) * MouthOffset;
        }

        /// <summary>
        /// Sets both sides of the latch, then reverses the body. Clearing `_tearCarry` stops damage
        /// left over from an earlier latch from landing at once.
        /// </summary>
        void Latch(ClimberPawn victim, int bodySlot)
        {
            _latchTarget.Value = victim;
            _latchSlot.Value = (byte)bodySlot;
            _tearCarry = 0f;
            victim.SetLatch(this, bodySlot);
            SetReversed(true);
        }

        /// <summary>
        /// Only clears the victim's side if it still reports a latch, then resets the synced fields
        /// and lets the head end lead again.
        /// </summary>
        void ReleaseLatch()
        {
            if (!Latched)
                return;
            ClimberPawn victim = LatchVictim;
            if (victim != null && victim.Latched)
                victim.ClearLatch();
            _latchTarget.Value = default;
            _latchSlot.Value = 0;
            _latchTension.Value = 0;
            SetReversed(false);
        }

        /// <summary>
        /// Runs once per simulated tick. It breaks the latch when the victim is gone, dead,
        /// migrating, latched to another slot, or has lost the part. Otherwise it turns
        /// mouth-to-joint strain into tension and accumulates tear damage.
        /// </summary>
        void UpdateLatch(float dt)
        {
            if (!Latched)
                return;
            ClimberPawn victim = LatchVictim;
            int slot = _latchSlot.Value;
            if (victim == null || victim.IsDead || victim.IsMigrating || victim.LatchSlot != slot
                || victim.BodyPart(slot) == ItemType.Empty)
            {
                ReleaseLatch();
                return;
            }
            Vector3 mouth = MouthLocal(false);
            Vector3 joint = victim.LatchJointLocal(slot);
            Vector3 offset = mouth - joint;
            float distance = offset.magnitude;
            float reach = victim.LatchReach(slot);
            float slack = victim.LatchSlack(slot);
            // Breaks once the mouth is more than LatchBreakDistance past the fully stretched
            // length: with reach 1 and slack 0.5, that is beyond 3 units.
            if (distance > reach + slack + LatchBreakDistance)
            {
                ReleaseLatch();
                return;
            }
            // Worked example: reach 1, slack 0.5 and distance 1.25 give tension 0.5, stored as
            // 128; the carry then grows by 0.25 per tick, so one damage lands every four ticks.
            float tension = Mathf.Clamp01((distance - reach) / slack);
            _latchTension.Value = (byte)Mathf.RoundToInt(tension * 255f);
            _tearCarry += TearDamagePerTick * tension;
            if (_tearCarry < 1f)
                return;
            // Only the whole part is dealt; the fraction stays in `_tearCarry` for the next tick.
            ushort damage = (ushort)_tearCarry;
            _tearCarry -= damage;
            // The pull points from the joint toward the mouth, with up as a fallback when the two
            // coincide.
            Vector3 pull = distance > 0.001f ? offset / distance : Vector3.up;
            // A true result from WearPart ends the latch.
            if (victim.WearPart(slot, damage, pull))
                ReleaseLatch();
        }

        /// <summary>
        /// Limbits the leader's step by the slack left on the tether: allowed = reach + slack -
        /// current distance. Example: reach 1, slack 0.5 and current distance 1.3 leave 0.2, so a
        /// 0.5 step is scaled down to 0.2 along the same direction. At or beyond full stretch, the
        /// step shrinks to zero.
        /// </summary>
        Vector3 ClampToTether(Vector3 start, Vector3 position)
        {
            ClimberPawn victim = LatchVictim;
            if (victim == null)
                return position;
            int slot = _latchSlot.Value;
            float current = (MouthLocal(false) - victim.LatchJointLocal(slot)).magnitude;
            float allowed = Mathf.Max(0f, victim.LatchReach(slot) + victim.LatchSlack(slot) - current);
            Vector3 move = position - start;
            float length = move.magnitude;
            if (length <= allowed)
                return position;
            return start + move * (allowed / length);
        }

        /// <summary>
        /// Switches which end leads and rebuilds the path buffer to lie along the current body. The
        /// followers then sample their present positions instead of jumping to the old leader's
        /// path. Heading, up, charge and velocity are also reset for the new lead end.
        /// </summary>
        void SetReversed(bool reversed)
        {
            if (_reversed == reversed)
                return;
            // The outgoing leader's up is held in `_up`, so it is saved into `_torsoUp` before
            // Leader changes meaning.
            _torsoUp[Leader] = _up;
            _reversed = reversed;
            int torsos = TorsoCount;
            int leader = Leader;
            int tail = reversed ? 0 : torsos - 1;
            int step = reversed ? 1 : -1;

            // Rebuild the wake along the body from the new tail to the new leader.
            _trailCount = 0;
            // Samples run from the new tail to the new leader, so the newest entry ends at the
            // leader. Example: two torsos 0.5 apart push samples at 0.2 and 0.4 along the gap,
            // then the torso itself.
            Vector3 previous = TorsoPosition(tail, false);
            Vector3 previousUp = _torsoUp[tail];
            PushTrail(previous, previousUp);
            for (int t = tail + step; t != leader + step; t += step)
            {
                Vector3 current = TorsoPosition(t, false);
                Vector3 currentUp = _torsoUp[t];
                float length = (current - previous).magnitude;
                for (float d = TrailSampleSpacing; d < length; d += TrailSampleSpacing)
                    PushTrail(Vector3.Lerp(previous, current, d / length), Vector3.Slerp(previousUp, currentUp, d / length));
                PushTrail(current, currentUp);
                previous = current;
                previousUp = currentUp;
            }

            if (_torsoUp[leader].sqrMagnitude > 0.5f)
                _up = _torsoUp[leader].normalized;
            // A lone torso has no neighbour to measure from, so the old heading is simply turned
            // around.
            Vector3 forward = torsos > 1
                ? TorsoPosition(leader, false) - TorsoPosition(leader - step, false)
                : -_forward;
            forward = Vector3.ProjectOnPlane(forward, _up);
            if (forward.sqrMagnitude > 1e-6f)
                _forward = forward.normalized;
            // The new lead end starts from rest, with no inherited dash or momentum.
            _charge = 0f;
            _velocity.Value = Vector3.zero;
        }

        public ItemType BodyPart(int slot) => _body[slot];

        /// <summary>
        /// Counts consecutive filled torso slots from slot 0; the first empty torso slot ends the
        /// chain, and torsos after it do not count.
        /// </summary>
        public int TorsoCount
        {
            get
            {
                int count = 0;
                while (count < MaxTorsos && _body[ModularCentipedeBody.TorsoSlot(count)] != ItemType.Empty)
                    count++;
                return count;
            }
        }

        public ItemType SocketPart(int torso, int socket) => _body[ModularCentipedeBody.SocketSlot(torso, socket)];

        /// <summary>
        /// Torso 0, and any index outside 1 to 5, reads the base class's `_position`.
        /// </summary>
        public Vector3 TorsoPosition(int torso, bool interpolated)
        {
            switch (torso)
            {
                case 1: return interpolated ? _torsoPosition1.InterpolatedValue : _torsoPosition1.Value;
                case 2: return interpolated ? _torsoPosition2.InterpolatedValue : _torsoPosition2.Value;
                case 3: return interpolated ? _torsoPosition3.InterpolatedValue : _torsoPosition3.Value;
                case 4: return interpolated ? _torsoPosition4.InterpolatedValue : _torsoPosition4.Value;
                case 5: return interpolated ? _torsoPosition5.InterpolatedValue : _torsoPosition5.Value;
                default: return interpolated ? _position.InterpolatedValue : _position.Value;
            }
        }

        /// <summary>
        /// Mirrors TorsoPosition: torso 0, and any index outside 1 to 5, writes the base class's
        /// `_position`.
        /// </summary>
        void SetTorsoPosition(int torso, Vector3 value)
        {
            switch (torso)
            {
                case 1: _torsoPosition1.Value = value; return;
                case 2: _torsoPosition2.Value = value; return;
                case 3: _torsoPosition3.Value = value; return;
                case 4: _torsoPosition4.Value = value; return;
                case 5: _torsoPosition5.Value = value; return;
                default: _position.Value = value; return;
            }
        }

        /// <summary>
        /// Passed through ValidOr, so a rotation still at its all-zero default reads as identity
        /// rather than a degenerate quaternion.
        /// </summary>
        public Quaternion TorsoRotation(int torso, bool interpolated)
        {
            Quaternion rotation;
            switch (torso)
            {
                case 1: rotation = interpolated ? _torsoRotation1.InterpolatedValue : _torsoRotation1.Value; break;
                case 2: rotation = interpolated ? _torsoRotation2.InterpolatedValue : _torsoRotation2.Value; break;
                case 3: rotation = interpolated ? _torsoRotation3.InterpolatedValue : _torsoRotation3.Value; break;
                case 4: rotation = interpolated ? _torsoRotation4.InterpolatedValue : _torsoRotation4.Value; break;
                case 5: rotation = interpolated ? _torsoRotation5.InterpolatedValue : _torsoRotation5.Value; break;
                default: rotation = interpolated ? _torsoRotation0.InterpolatedValue : _torsoRotation0.Value; break;
            }
            return ValidOr(rotation, Quaternion.identity);
        }

        void SetTorsoRotation(int torso, Quaternion value)
        {
            switch (torso)
            {
                case 1: _torsoRotation1.Value = value; return;
                case 2: _torsoRotation2.Value = value; return;
                case 3: _torsoRotation3.Value = value; return;
                case 4: _torsoRotation4.Value = value; return;
                case 5: _torsoRotation5.Value = value; return;
                default: _torsoRotation0.Value = value; return;
            }
        }

        /// <summary>
        /// Indices 0 to 12 map directly; any other index reads `_foot13`.
        /// </summary>
        public Vector3 Foot(int index, bool interpolated)
        {
            switch (index)
            {
                case 0: return interpolated ? _foot0.InterpolatedValue : _foot0.Value;
                case 1: return interpolated ? _foot1.InterpolatedValue : _foot1.Value;
                case 2: return interpolated ? _foot2.InterpolatedValue : _foot2.Value;
                case 3: return interpolated ? _foot3.InterpolatedValue : _foot3.Value;
                case 4: return interpolated ? _foot4.InterpolatedValue : _foot4.Value;
                case 5: return interpolated ? _foot5.InterpolatedValue : _foot5.Value;
                case 6: return interpolated ? _foot6.InterpolatedValue : _foot6.Value;
                case 7: return interpolated ? _foot7.InterpolatedValue : _foot7.Value;
                case 8: return interpolated ? _foot8.InterpolatedValue : _foot8.Value;
                case 9: return interpolated ? _foot9.InterpolatedValue : _foot9.Value;
                case 10: return interpolated ? _foot10.InterpolatedValue : _foot10.Value;
                case 11: return interpolated ? _foot11.InterpolatedValue : _foot11.Value;
                case 12: return interpolated ? _foot12.InterpolatedValue : _foot12.Value;
                default: return interpolated ? _foot13.InterpolatedValue : _foot13.Value;
            }
        }

        /// <summary>
        /// Mirrors Foot: any index outside 0 to 12 writes `_foot13`.
        /// </summary>
        void SetFoot(int index, Vector3 value)
        {
            switch (index)
            {
                case 0: _foot0.Value = value; return;
                case 1: _foot1.Value = value; return;
                case 2: _foot2.Value = value; return;
                case 3: _foot3.Value = value; return;
                case 4: _foot4.Value = value; return;
                case 5: _foot5.Value = value; return;
                case 6: _foot6.Value = value; return;
                case 7: _foot7.Value = value; return;
                case 8: _foot8.Value = value; return;
                case 9: _foot9.Value = value; return;
                case 10: _foot10.Value = value; return;
                case 11: _foot11.Value = value; return;
                case 12: _foot12.Value = value; return;
                default: _foot13.Value = value; return;
            }
        }

        /// <summary>
        /// A unit quaternion has a squared norm of 1. Anything under 0.5, such as the default
        /// (0,0,0,0), is replaced with the fallback.
        /// </summary>
        static Quaternion ValidOr(Quaternion q, Quaternion fallback)
        {
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f)
                return fallback;
            return q;
        }

        /// <summary>
        /// Torso rotations use local -Z as the body's up and local +Y as its forward; every pose
        /// and probe in this class uses these two helpers.
        /// </summary>
        public static Vector3 UpOf(Quaternion torsoRotation) => -(torsoRotation * Vector3.forward);

        public static Vector3 ForwardOf(Quaternion torsoRotation) => torsoRotation * Vector3.up;

        /// <summary>
        /// Normalised synced gaze, or torso 0's forward while the gaze is still zero.
        /// </summary>
        public Vector3 Gaze(bool interpolated)
        {
            Vector3 gaze = interpolated ? _gaze.InterpolatedValue : _gaze.Value;
            if (gaze.sqrMagnitude > 0.5f)
                return gaze.normalized;
            return ForwardOf(TorsoRotation(0, interpolated));
        }

        /// <summary>
        /// Ground layers without CharacterController, so foot, surface and sweep queries ignore
        /// character capsules.
        /// </summary>
        static readonly int FootRayMask = GameGeneral.ALL_GROUND_LAYER_MASK &
            ~LayerMask.GetMask("CharacterController");

        static readonly int HurtboxLayerMask = LayerMask.GetMask("Hurtbox");

        /// <summary>
        /// Shared by every instance; OverlapSphere fills at most 64 and 8 results respectively.
        /// </summary>
        static readonly Collider[] _biteHits = new Collider[64];
        static readonly Collider[] _overlaps = new Collider[8];

        // --- Construction ----------------------------------------------------

        protected override void CreateBody()
        {
            // Adds the kinematic body, one sphere per possible torso, and the depenetration shape.
            // The torso spheres start disabled; SnapBodyToState enables those for torsos that
            // exist.
            _rb = UnityObject.AddComponent<Rigidbody>();
            // Kinematic: the pawn writes its position directly, and the entity's own
            // interpolation smooths it, so no Rigidbody interpolation is stacked on top.
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            for (int t = 0; t < MaxTorsos; t++)
            {
                var sphere = UnityObject.AddComponent<SphereCollider>();
                sphere.radius = 0.36f;
                sphere.enabled = false;
                _spheres[t] = sphere;
            }
            // Trigger sphere used only as the shape for ComputePenetration in Depenetrate; its
            // radius matches the overlap query radius.
            _depenetrationSphere = UnityObject.AddComponent<SphereCollider>();
            _depenetrationSphere.radius = DepenetrationRadius;
            _depenetrationSphere.isTrigger = true;
        }

        protected override void SnapBodyToState()
        {
            // The Unity object sits at torso 0, and each torso sphere's centre is its offset from
            // there; spheres past the torso count are disabled.
            UnityObject.transform.position = _unityPhys.ToWorld(_position.Value);
            int torsos = TorsoCount;
            for (int t = 0; t < MaxTorsos; t++)
            {
                _spheres[t].center = TorsoPosition(t, false) - _position.Value;
                _spheres[t].enabled = t < torsos;
            }
        }

        public void SpawnAt(Vector3 localPosition)
        {
            // Picks a random heading and lays every torso in a straight line behind the spawn
            // point, TorsoSpacing apart. All feet start at the spawn point, and the path buffer is
            // filled so the followers have a full history behind them.
            float yaw = UnityEngine.Random.Range(0f, 359.9f);
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            _position.Value = localPosition;
            _look.Value = new Vector2(yaw, 0f);
            _up = Vector3.up;
            _forward = forward;
            Quaternion rotation = ModularCentipedeBody.TorsoRotation(Vector3.up, forward);
            for (int t = 0; t < MaxTorsos; t++)
            {
                SetTorsoRotation(t, rotation);
                SetTorsoPosition(t, localPosition - forward * (ModularCentipedeBody.TorsoSpacing * t));
                _torsoUp[t] = Vector3.up;
            }
            for (int i = 0; i < MaxLimbs; i++)
                SetFoot(i, localPosition);
            _trailCount = 0;
            // Filling from the farthest sample toward the spawn point leaves the newest sample, at
            // `_trailHead`, at the spawn point itself.
            for (int i = TrailLength - 1; i >= 0; i--)
                PushTrail(localPosition - forward * (TrailSampleSpacing * i), Vector3.up);
            _attached.Value = false;
            _isGrounded.Value = false;
        }

        // --- Locomotion ------------------------------------------------------

        protected override void MovementUpdate()
        {
            // The order matters. The body mirror and limb refresh supply the hover height and
            // speed factor that MoveLeader uses. FollowTrail samples the path MoveLeader just
            // extended. UpdateLimbs works from the torsos already placed, and collider and hurtbox
            // posing comes last.
            if (EntityManager.IsServer)
                RefreshBodyMirror();
            // Clients that do not control this pawn run no simulation and rely on the synced
            // values.
            if (!EntityManager.IsServer && !IsLocalControlled)
                return;
            RefreshLimbs();
            float dt = EntityManager.DeltaTimeF;
            UpdateLatch(dt);
            MoveLeader(dt);
            // Falling FallDespawnDepth below the first floor height destroys the pawn, and nothing
            // further runs this tick.
            if (_hasFloor && _position.Value.y < _floorY - FallDespawnDepth)
            {
                Destroy();
                return;
            }
            FollowTrail();
            UpdateGaze();
            UpdateLimbs(dt);
            SnapBodyToState();
            PoseHurtboxes(false);
        }

        /// <summary>
        /// Copies the inventory into the synced body, writing only the slots that changed. It skips
        /// the copy entirely when the inventory is missing or has fewer slots than the body.
        /// </summary>
        void RefreshBodyMirror()
        {
            InventoryEntity inventory = OwnInventory;
            if (inventory == null || inventory.SlotCount < ModularCentipedeBody.SlotCount)
                return;
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
            {
                ItemType item = inventory.GetSlot(i).itemType;
                if (_body[i] != item)
                    _body[i] = item;
            }
        }

        /// <summary>
        /// Rebuilds the presence and definition tables from the body. Hover comes from the mean
        /// reach of the present limbs, and the speed factor is present limbs over active sockets.
        /// Example: 6 limbs on 8 active sockets gives 0.75, so a walk of 3.5 × 0.75 = 2.625.
        /// </summary>
        void RefreshLimbs()
        {
            _torsos = TorsoCount;
            float totalReach = 0f;
            _presentLimbs = 0;
            for (int i = 0; i < MaxLimbs; i++)
                _limbPresent[i] = false;
            for (int t = 0; t < _torsos; t++)
            {
                for (int s = 0; s < SocketsPerTorso; s++)
                {
                    if (!ModularCentipedeBody.SocketActive(t, s, _torsos))
                        continue;
                    int index = ModularCentipedeBody.EffectorIndex(t, s);
                    ItemType part = SocketPart(t, s);
                    _limbPresent[index] = part != ItemType.Empty;
                    _limbDef[index] = ModularCentipedeBody.LimbDefinition(part);
                    if (_limbPresent[index])
                    {
                        totalReach += _limbDef[index].Reach;
                        _presentLimbs++;
                    }
                }
            }
            _hover = ModularCentipedeBody.Hover(_presentLimbs > 0 ? totalReach / _presentLimbs : 0f);
            _limbFactor = _torsos > 0 ? (float)_presentLimbs / ModularCentipedeBody.ActiveSockets(_torsos) : 0f;
        }

        /// <summary>
        /// Sphere cast from the local-space origin converted to world space; triggers are ignored.
        /// </summary>
        bool ProbeSurface(Vector3 originLocal, Vector3 direction, float distance, out RaycastHit hit)
        {
            return _unityPhys.PhysicsScene.SphereCast(_unityPhys.ToWorld(originLocal), ProbeRadius, direction,
                out hit, distance, FootRayMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Moves a sphere along the step and stops SweepSkin short of the first hit. Example: a 0.1
        /// step that hits at 0.08 stops at 0.03. A hit at distance 0, where the sphere starts
        /// overlapping, leaves the position unmoved, reports no block and keeps `_up` as the
        /// normal.
        /// </summary>
        Vector3 SweepMove(Vector3 position, Vector3 move, out Vector3 blockNormal, out bool blocked)
        {
            blocked = false;
            blockNormal = _up;
            float length = move.magnitude;
            if (length < 1e-5f)
                return position;
            Vector3 direction = move / length;
            if (!_unityPhys.PhysicsScene.SphereCast(_unityPhys.ToWorld(position), SweepRadius, direction,
                    out RaycastHit hit, length + SweepSkin, FootRayMask, QueryTriggerInteraction.Ignore))
                return position + move;
            if (hit.distance > 0f)
                blockNormal = hit.normal;
            blocked = hit.distance > 0f;
            return position + direction * Mathf.Max(0f, hit.distance - SweepSkin);
        }

        /// <summary>
        /// Pushes the point out of up to eight overlapping colliders, one after another. Each push
        /// starts from where the previous one left off.
        /// </summary>
        Vector3 Depenetrate(Vector3 position)
        {
            Vector3 world = _unityPhys.ToWorld(position);
            int count = _unityPhys.PhysicsScene.OverlapSphere(world, DepenetrationRadius, _overlaps, FootRayMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = _overlaps[i];
                if (Physics.ComputePenetration(_depenetrationSphere, world, Quaternion.identity,
                        other, other.transform.position, other.transform.rotation,
                        out Vector3 direction, out float distance))
                    world += direction * distance;
            }
            return _unityPhys.ToLocal(world);
        }

        /// <summary>
        /// Moves the leading torso for one tick. It probes for a surface, adjusts height toward the
        /// hover height, and either falls under gravity or steers and walks along the surface. It
        /// then applies the tether clamp and depenetration, and writes position, rotation, look and
        /// path sample.
        /// </summary>
        void MoveLeader(float dt)
        {
            int leader = Leader;
            Vector3 start = TorsoPosition(leader, false);
            Vector3 position = start;
            Vector2 look = _currentInput.GetSafeLook();
            Vector3 lookDirection = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;
            bool forwardHeld = _currentInput.stickyHeldKeys.HasFlag(GameKeys.Forward);
            Vector3 surfaceUp = _up;
            Vector3 heightCorrection = Vector3.zero;

            // The first probe goes straight down the body's up axis, reaching the hover height
            // plus slack.
            bool onSurface = ProbeSurface(position, -_up, _hover + ProbeSlack, out RaycastHit hit);
            if (!onSurface)
            {
                // Over an edge: look down and back around it.
                Vector3 axis = Vector3.Cross(_up, _forward);
                // At an edge, the probe is tilted from straight down toward the back by 45 and
                // then 90 degrees, about the body's right axis, so it finds the face that wraps
                // around the edge.
                for (int angle = 45; angle <= 90 && !onSurface; angle += 45)
                {
                    Vector3 direction = Quaternion.AngleAxis(angle, axis) * -_up;
                    onSurface = ProbeSurface(position, direction, _hover + ProbeSlack, out hit);
                }
            }
            if (onSurface && hit.distance > 0f)
            {
                // An underside found while more than BelowFloorSlack below the first floor height
                // counts as no surface, so the body falls instead of clinging to it.
                if (Vector3.Dot(hit.normal, Vector3.up) < UndersideDot && _hasFloor
                    && position.y < _floorY - BelowFloorSlack)
                {
                    onSurface = false;
                }
                else
                {
                    surfaceUp = hit.normal;
                    // Height is measured along the surface normal, and the correction is clamped
                    // to ±0.15 per tick. Example: hover 0.5 at a height of 0.9 asks for -0.4, so
                    // only -0.15 is applied this tick.
                    float height = Vector3.Dot(_unityPhys.ToWorld(position) - hit.point, hit.normal);
                    heightCorrection = hit.normal * Mathf.Clamp(_hover - height, -HeightStepPerTick, HeightStepPerTick);
                    // The first contact fixes the reference height used by the despawn depth and
                    // the underside rule.
                    if (!_hasFloor)
                    {
                        _hasFloor = true;
                        _floorY = position.y;
                    }
                }
            }

            if (!onSurface)
            {
                // Falling clears the charge and adds gravity to the synced velocity. Hitting
                // something stops the fall and turns up toward the surface that was hit; in open
                // air, up eases back toward world up.
                _attached.Value = false;
                _charge = 0f;
                _velocity.Value += Physics.gravity * dt;
                position = SweepMove(position, _velocity.Value * dt, out Vector3 blockNormal, out bool blocked);
                if (blocked)
                {
                    surfaceUp = blockNormal;
                    _velocity.Value = Vector3.zero;
                }
                else
                {
                    surfaceUp = Vector3.up;
                }
                _up = Vector3.Slerp(_up, surfaceUp, FallUpSmoothing);
            }
            else
            {
                // On a surface the heading turns toward the look direction projected onto the
                // surface, at a limited rate.
                _attached.Value = true;
                Vector3 steer = Vector3.ProjectOnPlane(lookDirection, _up);
                bool steering = steer.sqrMagnitude > 0.01f;
                bool dashHeld = _currentInput.stickyHeldKeys.HasFlag(GameKeys.Dash);
                // Charging needs forward and dash held, a usable steer direction, and a heading
                // within ChargeTurnDegrees of it; any sharper turn drains the charge.
                bool charging = forwardHeld && dashHeld && steering
                    && Vector3.Angle(_forward, steer) < ChargeTurnDegrees;
                _charge = Mathf.MoveTowards(_charge, charging ? 1f : 0f, charging ? ChargeGainPerTick : ChargeLossPerTick);
                if (steering)
                    _forward = Vector3.RotateTowards(_forward, steer.normalized,
                        TurnDegreesPerSecond * (1f - ChargeTurnSlow * _charge) * Mathf.Deg2Rad * dt, 0f);
                // Example: with limb factor 1 and full charge, speed is 3.5 × 2.2 = 7.7. Releasing
                // forward decays the previous velocity instead of stopping at once.
                float speed = MaxSpeed * _limbFactor * (1f + ChargeSpeedBonus * _charge);
                Vector3 velocity = forwardHeld ? _forward * speed : _velocity.Value * DecayPerTick;
                position = SweepMove(position, velocity * dt, out Vector3 blockNormal, out bool blocked);
                if (blocked)
                    surfaceUp = blockNormal;
                // The height correction is added after the sweep, so it is not collision-checked;
                // Depenetrate below resolves any overlap it causes.
                position += heightCorrection;
                _velocity.Value = velocity;
                _up = Vector3.Slerp(_up, surfaceUp, UpSmoothing);
            }
            _up.Normalize();

            // The tether clamp runs before depenetration, so depenetration has the last word on
            // the final position.
            if (Latched)
                position = ClampToTether(start, position);
            position = Depenetrate(position);

            // The heading is reprojected onto the new up. If the heading became parallel to up, a
            // vector built from the right axis is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(_forward, _up);
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.ProjectOnPlane(Vector3.Cross(_up, Vector3.right), _up);
            _forward = forward.normalized;

            SetTorsoPosition(leader, position);
            _isGrounded.Value = _attached.Value;
            // While reversed, the rotation is built from the opposite heading, so each torso's
            // forward axis still points toward torso 0, as in FollowTrail.
            SetTorsoRotation(leader, ModularCentipedeBody.TorsoRotation(_up, _reversed ? -_forward : _forward));
            // The synced look keeps only the yaw of the heading, with pitch always zero.
            _look.Value = new Vector2(Mathf.Atan2(_forward.x, _forward.z) * Mathf.Rad2Deg, 0f);
            // A new path sample is pushed only after the leader has moved at least one spacing
            // from the newest sample.
            if ((position - _trailPosition[_trailHead]).magnitude >= TrailSampleSpacing)
                PushTrail(position, _up);
        }

        /// <summary>
        /// Aims the head from torso 0's head pivot toward the latched joint when latched, otherwise
        /// toward GazeTarget. It keeps torso 0's forward when there is no target or the target is
        /// within 0.1 of the pivot.
        /// </summary>
        void UpdateGaze()
        {
            Vector3 gaze = ForwardOf(TorsoRotation(0, false));
            Vector3? target = GazeTarget;
            ClimberPawn victim = LatchVictim;
            if (victim != null)
                target = victim.LatchJointLocal(_latchSlot.Value);
            if (target.HasValue)
            {
                Vector3 pivot = ModularCentipedePose.HeadPivot(_position.Value,
                    ModularCentipedePose.DisplayRotation(0, TorsoRotation(0, false)));
                Vector3 toTarget = target.Value - pivot;
                if (toTarget.sqrMagnitude > 0.01f)
                    gaze = toTarget.normalized;
            }
            _gaze.Value = gaze;
        }

        /// <summary>
        /// The first push after a reset writes index 0; later pushes advance the ring and, once
        /// full, overwrite the oldest sample.
        /// </summary>
        void PushTrail(Vector3 position, Vector3 up)
        {
            _trailHead = _trailCount == 0 ? 0 : (_trailHead + 1) % TrailLength;
            _trailPosition[_trailHead] = position;
            _trailUp[_trailHead] = up;
            _trailCount = Mathf.Min(_trailCount + 1, TrailLength);
        }

        /// <summary>
        /// Walks from the leader back through the samples, newest first, subtracting each segment's
        /// length until the distance falls inside one. Example: segments 0.1, 0.2 and 0.2 with
        /// distance 0.5 leave 0.4, then 0.2, which lands exactly on the third sample. A path
        /// shorter than the distance returns the oldest sample.
        /// </summary>
        void SampleTrail(float distance, out Vector3 position, out Vector3 up)
        {
            Vector3 previous = TorsoPosition(Leader, false);
            Vector3 previousUp = _up;
            for (int i = 0; i < _trailCount; i++)
            {
                int slot = (_trailHead - i + TrailLength) % TrailLength;
                Vector3 sample = _trailPosition[slot];
                float length = (previous - sample).magnitude;
                if (distance <= length && length > 1e-5f)
                {
                    float t = distance / length;
                    position = Vector3.Lerp(previous, sample, t);
                    up = Vector3.Slerp(previousUp, _trailUp[slot], t);
                    return;
                }
                distance -= length;
                previous = sample;
                previousUp = _trailUp[slot];
            }
            position = previous;
            up = previousUp;
        }

        /// <summary>
        /// Places each follower n × TorsoSpacing back along the path, counting down from the leader
        /// while reversed. Rotations are set in a second pass, after every position is new. Each
        /// follower faces the torso with the next lower index; torso 0 is a follower only when
        /// reversed and faces away from torso 1.
        /// </summary>
        void FollowTrail()
        {
            int leader = Leader;
            for (int n = 1; n < _torsos; n++)
            {
                int torso = _reversed ? leader - n : n;
                SampleTrail(ModularCentipedeBody.TorsoSpacing * n, out Vector3 position, out Vector3 up);
                _torsoUp[torso] = Vector3.Slerp(_torsoUp[torso], up, UpSmoothing).normalized;
                SetTorsoPosition(torso, position);
            }
            for (int n = 1; n < _torsos; n++)
            {
                int torso = _reversed ? leader - n : n;
                Vector3 forward = Vector3.ProjectOnPlane(torso > 0
                    ? TorsoPosition(torso - 1, false) - TorsoPosition(torso, false)
                    : TorsoPosition(0, false) - TorsoPosition(1, false), _torsoUp[torso]);
                // When the two positions coincide, the torso keeps its previous forward.
                if (forward.sqrMagnitude < 1e-6f)
                    forward = ForwardOf(TorsoRotation(torso, false));
                SetTorsoRotation(torso, ModularCentipedeBody.TorsoRotation(_torsoUp[torso], forward.normalized));
            }
        }

        /// <summary>
        /// Reports whether a neighbouring foot is mid-swing, so adjacent feet avoid lifting
        /// together. The opposite-side socket always counts. Sockets that IsHip marks as hips check
        /// the socket two below on the same torso; the others check the same socket on adjacent
        /// torsos and the socket two above.
        /// </summary>
        bool NeighbourSwinging(int torso, int socket)
        {
            bool Swinging(int t, int s) =>
                t >= 0 && t < _torsos && ModularCentipedeBody.SocketActive(t, s, _torsos)
                && _stepTicks[ModularCentipedeBody.EffectorIndex(t, s)] > 0;

            if (Swinging(torso, socket ^ 1))
                return true;
            if (ModularCentipedeBody.IsHip(socket))
                return Swinging(torso, socket - 2);
            return Swinging(torso - 1, socket) || Swinging(torso + 1, socket) || Swinging(torso, socket + 2);
        }

        /// <summary>
        /// Steps every active foot. Empty sockets park the foot at the socket. A foot with no
        /// ground hangs below and out. A newly found foothold plants at once, and a mid-swing foot
        /// continues along a lifted arc. A planted foot starts a swing once the body has carried
        /// its home point far enough away.
        /// </summary>
        void UpdateLimbs(float dt)
        {
            // Charge 0 gives 4 ticks, charge 1 gives 3, and charge 0.5 gives 3.5, which RoundToInt
            // rounds to 4.
            int swingTicks = Mathf.RoundToInt(Mathf.Lerp(SwingTicksMax, SwingTicksMin, _charge));
            float swingTime = swingTicks * dt;
            Vector3 velocity = _velocity.Value;
            float speed = velocity.magnitude;
            for (int t = 0; t < _torsos; t++)
            {
                Vector3 torsoPosition = TorsoPosition(t, false);
                Quaternion rotation = TorsoRotation(t, false);
                Quaternion display = ModularCentipedePose.DisplayRotation(t, rotation);
                Vector3 up = UpOf(rotation);
                Vector3 forward = ForwardOf(rotation);
                Vector3 right = rotation * Vector3.right;
                for (int s = 0; s < SocketsPerTorso; s++)
                {
                    if (!ModularCentipedeBody.SocketActive(t, s, _torsos))
                        continue;
                    int index = ModularCentipedeBody.EffectorIndex(t, s);
                    Vector3 socket = ModularCentipedePose.SocketWorld(torsoPosition, display, s);
                    if (!_limbPresent[index])
                    {
                        _planted[index] = false;
                        _stepTicks[index] = 0;
                        SetFoot(index, socket);
                        continue;
                    }

                    float reach = _limbDef[index].Reach;
                    float stride = StrideReach * reach;
                    Vector3 side = right * ModularCentipedeBody.SocketSide(s);
                    float foreAft = ModularCentipedeBody.IsHip(s) ? -ForeAftReach : ForeAftReach;
                    // Home is the socket spread sideways by SplayReach and pushed forward for
                    // front sockets or backward for hips, both scaled by the limb's reach.
                    Vector3 home = socket + side * (SplayReach * reach) + forward * (foreAft * reach);
                    // Leads the target by twice the swing time of travel, capped at the stride.
                    // Example: speed 3.5 and a 0.13 s swing give about 0.93, clamped to 0.6 for
                    // reach 1.
                    Vector3 lead = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(velocity, up) * (2f * swingTime), stride);

                    // The probe tries the led point first and falls back to plain home, so
                    // stepping onto a ledge that ends just ahead still finds footing.
                    if (!TryFindFoothold(home + lead, up, reach, out Vector3 foothold)
                        && !TryFindFoothold(home, up, reach, out foothold))
                    {
                        // Nothing underfoot: the limb hangs.
                        _planted[index] = false;
                        _stepTicks[index] = 0;
                        SetFoot(index, socket - up * (HangDropReach * reach) + side * (HangOutReach * reach));
                    }
                    else if (!_planted[index])
                    {
                        // A limb that had no footing plants immediately, with no swing.
                        _planted[index] = true;
                        _plantedAt[index] = foothold;
                        _stepTicks[index] = 0;
                        SetFoot(index, foothold);
                    }
                    else if (_stepTicks[index] > 0)
                    {
                        // The target follows the current foothold each tick, so the swing lands
                        // where the ground is now. Example: with 4 total ticks, 3 left gives
                        // progress 0.25 and lift 0.15 × sin(π/4) ≈ 0.106. The last tick reaches
                        // progress 1, landing exactly on the foothold with no lift.
                        _plantedAt[index] = foothold;
                        _stepTicks[index]--;
                        float progress = 1f - (float)_stepTicks[index] / _stepTotal[index];
                        Vector3 foot = Vector3.Lerp(_stepFrom[index], foothold, Mathf.SmoothStep(0f, 1f, progress))
                            + up * (StepLift * Mathf.Sin(Mathf.PI * progress));
                        SetFoot(index, foot);
                        // The sound plays on landing, limited by the shared tick spacing; the
                        // ushort difference stays correct across tick wraparound.
                        if (_stepTicks[index] == 0
                            && (ushort)(EntityManager.Tick - _lastStepSoundTick) >= StepSoundMinTicks)
                        {
                            _lastStepSoundTick = EntityManager.Tick;
                            PlayNetworkedSound(SoundEffect.ClimberStep, foothold);
                        }
                    }
                    else
                    {
                        // Drift is how far home has moved from the planted point, measured in the
                        // surface plane. The threshold is 0.35 reach or the ground covered in one
                        // swing, whichever is larger, capped at the stride. Example: with reach 1
                        // at rest, a step starts past 0.35 unless a neighbour is swinging; past
                        // 0.8 it starts regardless.
                        float drift = Vector3.ProjectOnPlane(home - _plantedAt[index], up).magnitude;
                        float threshold = Mathf.Min(Mathf.Max(StepThresholdReach * reach, speed * swingTime), stride);
                        bool overdue = drift > OverdueReach * reach;
                        if (drift > threshold && (overdue || !NeighbourSwinging(t, s)))
                        {
                            _stepFrom[index] = _plantedAt[index];
                            _plantedAt[index] = foothold;
                            _stepTicks[index] = swingTicks;
                            _stepTotal[index] = swingTicks;
                        }
                        // On the tick a swing starts, the foot stays at its old spot; movement
                        // begins on the next tick.
                        SetFoot(index, _stepTicks[index] > 0 ? _stepFrom[index] : _plantedAt[index]);
                    }
                }
            }
        }

        /// <summary>
        /// The ray starts FootProbeRise above the point along up and runs FootProbeRise plus reach
        /// downward. It accepts ground from 0.3 above the point down to one reach below it.
        /// </summary>
        bool TryFindFoothold(Vector3 homeAir, Vector3 up, float reach, out Vector3 foothold)
        {
            Vector3 origin = _unityPhys.ToWorld(homeAir + up * FootProbeRise);
            if (_unityPhys.PhysicsScene.Raycast(origin, -up, out RaycastHit hit, FootProbeRise + reach,
                    FootRayMask, QueryTriggerInteraction.Ignore))
            {
                foothold = _unityPhys.ToLocal(hit.point);
                return true;
            }
            foothold = default;
            return false;
        }

        // --- Bite ------------------------------------------------------------

        protected override void ProcessInput()
        {
            // Server only, and never while latched. While the cooldown runs, fire presses are
            // dropped rather than queued.
            if (!EntityManager.IsServer || Latched)
                return;
            if (_biteCooldown > 0)
            {
                _biteCooldown--;
                return;
            }
            if (!_currentInput.clickedKeys.HasFlag(GameKeys.Fire))
                return;

            // A latch on the chosen enemy ClimberPawn is tried first; a successful latch skips the
            // plain bite.
            if (AttackTarget is ClimberPawn victim && !victim.IsDead && victim.Faction != Faction
                && victim.TryPickLatchSlot(_unityPhys.ToWorld(MouthLocal(false)), LatchSelectReach, LatchGrabReach,
                    out int slot, false))
            {
                Latch(victim, slot);
                return;
            }

            Vector3 forward = ForwardOf(TorsoRotation(0, false));
            // The bite sphere is centred 0.6 ahead of torso 0 with radius 1.2, and gathers hurtbox
            // triggers only.
            Vector3 center = _unityPhys.ToWorld(_position.Value + forward * 0.6f);
            int count = _unityPhys.PhysicsScene.OverlapSphere(center, BiteRange, _biteHits, HurtboxLayerMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                if (HurtboxColliderExtensions.ClassifyHit(_biteHits[i], this, out IHurtboxParent parent)
                    != HitClassification.NonOwnerHurtbox)
                    continue;
                // A hit on a collider tree resolves through its HurtboxLink to the owner;
                // otherwise the parent itself is taken as the pawn.
                BasePlayablePawnLogic pawn = parent is HurtboxLink link
                    ? link.Owner as BasePlayablePawnLogic
                    : parent as BasePlayablePawnLogic;
                // ClimberPawns are never bitten here, only latched. Only the first living enemy
                // hit takes damage, and that hit starts the cooldown.
                if (pawn != null && !(pawn is ClimberPawn) && pawn.Faction != Faction && !pawn.IsDead)
                {
                    parent.ModifyHealth(BiteDamage, DamageType.Normal, null, forward, _biteHits[i].ClosestPoint(center), null);
                    _biteCooldown = BiteCooldownTicks;
                    return;
                }
            }
        }

        // --- Ragdoll ---------------------------------------------------------

        public EntitySharedReference SpawnRagdoll()
        {
            // Builds a ragdoll seed from the present body: part list, torso poses, head rotation
            // from torso 0, and each present limb's socket, knee and foot. The knee uses the same
            // solve as the hurtboxes, and the stretch scale is discarded.
            int torsos = TorsoCount;
            var seed = new ModularRagdollSeed
            {
                Layout = ModularRagdollLayout.Centipede,
                Torsos = torsos,
                Velocity = _velocity.Value,
                Inventory = InventoryRef,
                Game = GameType
            };
            // The parts are copied from the synced body, not the inventory, so the seed matches
            // what was being simulated.
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
                seed.Parts[i] = _body[i];
            for (int t = 0; t < torsos; t++)
            {
                Vector3 torsoWorld = _unityPhys.ToWorld(TorsoPosition(t, false));
                Quaternion rotation = ModularCentipedePose.DisplayRotation(t, TorsoRotation(t, false));
                seed.TorsoPosition[t] = torsoWorld;
                seed.TorsoRotation[t] = rotation;
                if (t == 0)
                    seed.HeadRotation = rotation;
                Vector3 up = UpOf(rotation);
                Vector3 right = rotation * Vector3.right;
                for (int s = 0; s < SocketsPerTorso; s++)
                {
                    if (!ModularCentipedeBody.SocketActive(t, s, torsos))
                        continue;
                    ItemType part = SocketPart(t, s);
                    if (part == ItemType.Empty)
                        continue;
                    int index = ModularCentipedeBody.EffectorIndex(t, s);
                    ClimberPartDefinition definition = ModularCentipedeBody.LimbDefinition(part);
                    Vector3 socket = ModularCentipedePose.SocketWorld(torsoWorld, rotation, s);
                    Vector3 foot = _unityPhys.ToWorld(Foot(index, false));
                    Vector3 side = right * ModularCentipedeBody.SocketSide(s);
                    ModularCentipedePose.SolveLimb(socket, foot, in definition,
                        ModularCentipedePose.LimbPole(up, side), right,
                        out Vector3 knee, out float _);
                    seed.SetLimb(index, socket, knee, foot);
                }
            }
            return ServerManager.AddEntity<ModularRagdollEntity>(ragdoll => ragdoll.Initialize(seed));
        }

        // --- Visuals ---------------------------------------------------------

        protected override void VisualUpdate()
        {
            // Visuals use interpolated values, so the hurtboxes and rig follow the smoothed pose
            // between ticks.
            base.VisualUpdate();
            PoseHurtboxes(true);
            _rig?.Pose();
            // Tear audio is created on the first visual update and afterwards reads tension and
            // the mouth position through its callbacks each frame.
            if (_tearAudio == null)
                _tearAudio = new LimbTearAudio(GameType, UnityObject.transform, 1,
                    _ => LatchTension,
                    _ => _unityPhys.ToWorld(MouthLocal(true)));
            _tearAudio.Update(Time.deltaTime);
        }

        protected override void OnLagCompensationStart()
        {
            base.OnLagCompensationStart();
            PoseHurtboxes(false);
        }

        protected override void OnLagCompensationEnd()
        {
            base.OnLagCompensationEnd();
            PoseHurtboxes(false);
        }
    }
}
