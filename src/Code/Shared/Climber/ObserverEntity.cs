/*
 * On the server, Update reads the torso's non-interpolated pose each tick and then runs four steps
 * in order. UpdateHead picks the target and turns the gaze. UpdateLatch keeps or ends an existing
 * hold. UpdateReach chooses latch slots and may start a hold. PoseArms solves each stiff arm
 * toward a hand goal and writes its segment transforms. Only the latch state and two quantised arm
 * stretches are sync vars, so clients draw stretched arms and drive tear audio from these alone.
 * Losing the head ends the latch and schedules expiry.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Climber
{
    // An Observer: a ragdoll seed wearing observer parts, planted in place. A torso with a
    // head and two arms, the same bodies and mounts the climber wears.
    //
    // HEAD: a staring head turns toward the nearest visible player; a stalking head turns only
    // while no player is watching it; an insane head snaps to a random gaze every 2-8 ticks.
    //
    // ARMS: while the head has a target, the arms reach for a latch slot on it; a reached slot
    // latches, and the latched arm tears at the victim's part until it comes off, the victim
    // escapes, or the hold goes slack. A dead preset's arms are limp.
    public sealed class ObserverEntity : ModularRagdollEntity, ILimbLatcher
    {
        /// <summary>
        /// Squared to 900 in Candidate; a player at exactly 30 m is rejected because the test is
        /// sqr &gt;= bestSqr.
        /// </summary>
        private const float SightRange = 30f;
        /// <summary>
        /// Squared to 225 in AnyoneWatching; only players this close can freeze a stalking head.
        /// </summary>
        private const float ShyWatchRadius = 15f;
        /// <summary>
        /// Converted to radians per tick in TurnToward; with a 0.02 s tick, the gaze turns at most
        /// 3.6° per tick.
        /// </summary>
        private const float HeadTurnDegreesPerSecond = 180f;
        /// <summary>
        /// Random.Range with ints excludes its max, which is why UpdateHead adds 1, giving 2 to 8
        /// ticks inclusive.
        /// </summary>
        private const int JitterMinTicks = 2;
        private const int JitterMaxTicks = 8;
        /// <summary>
        /// Rolled per latch and turned into a tick count: at a 0.02 s tick, 3–6 s becomes 150–300
        /// consecutive slack ticks before letting go.
        /// </summary>
        private const float HoldMinSeconds = 3f;
        private const float HoldMaxSeconds = 6f;
        /// <summary>
        /// A victim strain below 0.3 counts as a slack tick; any tick at or above it resets the
        /// count.
        /// </summary>
        private const float SlackTension = 0.3f;
        /// <summary>
        /// 100 ticks after a release during which WantsGrab stays false.
        /// </summary>
        private const int GrabCooldownTicks = 100;
        /// <summary>
        /// Scaled by strain each tick; at full strain a whole damage point is due every 2 ticks.
        /// </summary>
        private const float TearDamagePerTick = 0.5f;
        /// <summary>
        /// Multiplied by strain and the tick length to give the strain handed to the latched arm's
        /// lower segment.
        /// </summary>
        private const float ArmStrainForce = 45f;
        /// <summary>
        /// Linear damping applied to arm bodies once they are unpinned; pinned bodies get 0.
        /// </summary>
        private const float LimpDamping = 2f;
        /// <summary>
        /// Extra distance allowed beyond the victim's latch reach plus slack before the hold snaps.
        /// </summary>
        private const float LatchBreakDistance = 1.5f;
        /// <summary>
        /// TryPickLatchSlot searches within twice the arm's reach for a slot to reach toward.
        /// </summary>
        private const float ReachScale = 2f;
        /// <summary>
        /// A slot counts as grabbed within reach + 0.05.
        /// </summary>
        private const float GrabSlack = 0.05f;
        /// <summary>
        /// Hand speed in m/s when chasing a slot or being dragged; a held latch moves the hand
        /// instantly instead.
        /// </summary>
        private const float HandMovePerSecond = 2f;
        /// <summary>
        /// The slower speed for an undisturbed hand drifting back to its rest point.
        /// </summary>
        private const float HandReturnPerSecond = 0.5f;
        /// <summary>
        /// Rest probes cast from 0.5 above the shoulder height down through the wrist reach plus
        /// another 0.5.
        /// </summary>
        private const float HandProbeUp = 0.5f;
        private const float HandProbeDown = 0.5f;
        /// <summary>
        /// HandLiesFlat casts from 0.05 above the wrist for 0.17 in total, so ground at most 0.12
        /// below the wrist counts.
        /// </summary>
        private const float FlatHandDepth = 0.12f;
        private const float WristProbeUp = 0.05f;
        /// <summary>
        /// Seconds between losing the head and expiry.
        /// </summary>
        private const float HeadlessLifetimeSeconds = 60f;
        /// <summary>
        /// Index of the only torso; seeds are built with Torsos = 1.
        /// </summary>
        private const int Torso = 0;

        /// <summary>
        /// The line-of-sight and ground probes share this mask, so bodies on the
        /// CharacterController and Ragdoll layers neither block sight nor serve as ground for a
        /// resting hand.
        /// </summary>
        private static readonly int SightMask =
            GameGeneral.ALL_GROUND_LAYER_MASK & ~LayerMask.GetMask("CharacterController", "Ragdoll");

        /// <summary>
        /// A default reference means not latched: Latched tests IsValid, and ReleaseLatch writes
        /// default back.
        /// </summary>
        private LiteEntitySystem.SyncVar<EntitySharedReference> _latchTarget;
        private LiteEntitySystem.SyncVar<byte> _latchSlot;
        /// <summary>
        /// Index of the latching arm, 0 or 1; it is only meaningful while Latched.
        /// </summary>
        private LiteEntitySystem.SyncVar<byte> _latchHand;
        /// <summary>
        /// Victim strain quantised to 0–255; LatchTension maps it back to 0–1 for clients and the
        /// tear audio.
        /// </summary>
        private LiteEntitySystem.SyncVar<byte> _latchTension;
        /// <summary>
        /// Arm stretch stored as (stretch − 1) × 64 and interpolated so clients draw smoothly
        /// lengthening arms.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private LiteEntitySystem.SyncVar<byte> _stretch0;
        [SyncVarFlags(SyncFlags.Interpolated)] private LiteEntitySystem.SyncVar<byte> _stretch1;

        // ---- server-side ------------------------------------------------------

        protected override float LifetimeSeconds => 0f;
        /// <summary>
        /// The observer never bursts.
        /// </summary>
        protected override bool CanBurst => false;

        /// <summary>
        /// Set in Initialize; its Alive and Head values gate turning, grabbing and going limp.
        /// </summary>
        private ObserverPreset _preset;
        private Vector3 _gaze;      // head's gaze direction, world (unit)
        /// <summary>
        /// Tick at which an insane head next picks a random gaze; it is compared wrap-safely
        /// because ticks are ushort.
        /// </summary>
        private ushort _jitterUntil;

        /// <summary>
        /// Rebuilt each tick by UpdateHead; it is null when the head is gone, the preset is not
        /// alive, or nobody qualifies.
        /// </summary>
        private ClimberPawn _target;
        /// <summary>
        /// Number of consecutive slack ticks this latch tolerates, rolled in Latch.
        /// </summary>
        private int _holdNeeded;
        /// <summary>
        /// Consecutive ticks the victim's strain has stayed under SlackTension.
        /// </summary>
        private int _slackTicks;
        /// <summary>
        /// Together with _releaseTick, this gates the grab cooldown; it stays false until the first
        /// release, so the initial tick value of 0 can't block the first grab.
        /// </summary>
        private ushort _releaseTick;
        private bool _released;
        // Fractional tear damage, accumulated until a whole point is due.
        private float _tearCarry;

        /// <summary>
        /// Set by Pull; the direction is unit length and the pull's force magnitude is dropped.
        /// </summary>
        private readonly Vector3[] _pullDirection = new Vector3[2];
        /// <summary>
        /// Tick of each arm's last pull; ArmHeld treats the arm as held on that tick and the next.
        /// </summary>
        private readonly ushort[] _pullTick = new ushort[2];
        private Vector3 _ground;    // world ground contact; the rest plane's fallback (server)
        /// <summary>
        /// True for a preset that is not alive, or after GoLimp; limp arms are left to physics and
        /// cannot grab.
        /// </summary>
        private bool _limp;

        /// <summary>
        /// Per arm, the hand position in world space that PoseArms moves toward its goal each tick.
        /// </summary>
        private readonly Vector3[] _hand = new Vector3[2];
        /// <summary>
        /// False when the arm was not driven last tick, so the next driven tick snaps the hand to
        /// its goal.
        /// </summary>
        private readonly bool[] _handValid = new bool[2];
        /// <summary>
        /// Whether last tick's goal was a rest point, solved with the wrist chain; a change of kind
        /// snaps the hand.
        /// </summary>
        private readonly bool[] _handAtWrist = new bool[2];
        // Per arm, the latch slot the arm reaches for this tick; -1 otherwise.
        private readonly int[] _reachSlot = { -1, -1 };

        /// <summary>
        /// Created lazily in VisualUpdate once Root exists, and destroyed with the body.
        /// </summary>
        private LimbTearAudio _tearAudio;

        public ObserverEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        // ---- shared surface ---------------------------------------------------

        public EntitySharedReference LatchTarget => _latchTarget.Value;
        public bool Anchored => true;

        public bool Latched => _latchTarget.Value.IsValid;
        /// <summary>
        /// For example, a byte of 128 reads as about 0.5.
        /// </summary>
        public float LatchTension => _latchTension.Value / 255f;
        /// <summary>
        /// Null when not latched or when the referenced entity no longer resolves to a ClimberPawn.
        /// </summary>
        ClimberPawn LatchVictim => Latched && EntityManager.TryGetEntityById(_latchTarget.Value, out ClimberPawn v) ? v : null;
        // Slot 0 holds the head.
        bool HeadAttached => Part(0) != ItemType.Empty;

        /// <summary>
        /// An arm counts as attached when its torso socket holds a part.
        /// </summary>
        bool ArmAttached(int limb) => Part(ModularCentipedeBody.SocketSlot(Torso, limb)) != ItemType.Empty;
        /// <summary>
        /// Only stiff arms are posed by PoseArms and may reach, grab or keep a latch.
        /// </summary>
        bool ArmStiff(int limb) => ArmAttached(limb) && !_limp;
        /// <summary>
        /// The ushort difference is wrap-safe: a pull at tick 65535 still reads as held at tick 0,
        /// where the difference is 1.
        /// </summary>
        bool ArmHeld(int limb) => (ushort)(EntityManager.Tick - _pullTick[limb]) <= 1;
        bool LatchingArm(int limb) => Latched && _latchHand.Value == limb;

        /// <summary>
        /// Adds 1 to the byte divided by 64: 0 gives 1.0, 64 gives 2.0 and 255 about 4.98. Clients
        /// pass interpolated = true for smooth visuals.
        /// </summary>
        public override float LimbStretch(int limb, bool interpolated)
        {
            SyncVar<byte> s = limb == 0 ? _stretch0 : _stretch1;
            return 1f + (interpolated ? s.InterpolatedValue : s.Value) / 64f;
        }

        private void SetStretch(int limb, float stretch)
        {
            // The inverse of LimbStretch: 1.5 stores 32. Stretches below 1 clamp to 0 and those
            // above about 4.98 clamp to 255.
            byte q = (byte)Mathf.Clamp(
                Mathf.RoundToInt((stretch - 1f) * 64f), 0, 255);
            if (limb == 0) _stretch0.Value = q;
            else _stretch1.Value = q;
        }

        // ---- lifecycle --------------------------------------------------------

        public void Initialize(ModularRagdollSeed seed, ObserverPreset preset, Vector3 groundWorld)
        {
            // The base seed setup runs first; the preset, starting gaze and ground fallback are
            // stored afterwards.
            Initialize(seed);
            _preset = preset;
            // The head starts at the rest gaze of the seed's torso rotation, so the first turns
            // begin from there.
            _gaze = ObserverPose.RestGaze(seed.TorsoRotation[0]);
            // Used by RestWrist as the point on the fallback rest plane when no ground probe hits.
            _ground = groundWorld;
        }

        // A seed planted at the ground point, randomly turned, with both arms resting on the ground plane.
        public static ModularRagdollSeed SeedAt(Vector3 groundWorld, Vector3 groundNormal, in ObserverPreset preset)
        {
            // The random up and yaw make each planted observer face and lean differently.
            Vector3 up = ObserverPose.RandomUp();
            Quaternion torsoRotation = ObserverPose.PlantRotation(up, Random.Range(0f, 360f));
            Vector3 torsoPosition = ObserverPose.TorsoCenter(groundWorld, torsoRotation);
            var seed = new ModularRagdollSeed { Layout = ModularRagdollLayout.Climber, Torsos = 1, Game = GameType.Climber };
            // The parts are filled from the preset, and empty sockets stay ItemType.Empty, which
            // the arm loop skips.
            ObserverPreset.FillParts(seed.Parts, in preset, ObserverPreset.RollModel);
            seed.TorsoPosition[Torso] = torsoPosition;
            seed.TorsoRotation[Torso] = torsoRotation;
            // The head faces the same rest gaze that Initialize later stores in _gaze, so the pose
            // and the gaze agree.
            seed.HeadRotation = ObserverPose.HeadRotation(ObserverPose.RestGaze(torsoRotation), up);
            for (int limb = 0; limb < 2; limb++)
            {
                // The limb's socket slot picks the arm part; with no arm in the socket there is
                // nothing to pose.
                ItemType part = seed.Parts[ModularCentipedeBody.SocketSlot(Torso, limb)];
                if (part == ItemType.Empty)
                    continue;
                ClimberPartDefinition bodyPart = ClimberPartRegistry.Get(part);
                // Rest poses use the wrist chain, the same chain PoseArms uses for rest goals, so
                // the seeded arm matches the first driven pose.
                ClimberPartDefinition wrist = ObserverPose.WristDefinition(in bodyPart);
                float side = ModularCentipedeBody.SocketSide(limb);
                Vector3 joint = ModularCentipedePose.SocketWorld(torsoPosition, torsoRotation, limb);
                Vector3 probe = ObserverPose.HandRestProbe(joint, torsoRotation, side, wrist.Reach, 1f);
                // The hand is projected onto the ground plane at the far rest probe, then clamped
                // to 98% of wrist reach so it stays just inside what the chain can span.
                Vector3 hand = joint + Vector3.ClampMagnitude(ObserverPose.HandOnPlane(probe, groundWorld, groundNormal) - joint, wrist.Reach * 0.98f);
                // Solves the elbow for the seed; the stretch output is discarded because the seed
                // stores only the joint, elbow and hand points.
                ModularCentipedePose.SolveLimb(joint, hand, in wrist, ObserverPose.ArmPole(torsoRotation, side),
                    torsoRotation * Vector3.right, out Vector3 elbow, out _);
                seed.SetLimb(limb, joint, elbow, hand);
            }
            return seed;
        }

        protected override void OnServerBodyBuilt()
        {
            // The torso and head bodies are made kinematic here, and nothing in this entity unpins
            // them.
            Pin(ModularCentipedeBody.TorsoSlot(Torso), lower: false, pinned: true);  // body stays planted
            Pin(0, lower: false, pinned: true);  // head
            // A preset that is not alive starts limp, and its arms are left unpinned to fall under
            // physics.
            _limp = !_preset.Alive;
            for (int s = 0; s < 2; s++)
                PinArm(s, !_limp);
        }

        private void PinArm(int limb, bool pinned)
        {
            // Each arm has an upper and a lower body, and both must change together or the arm
            // would be half kinematic.
            Pin(ModularCentipedeBody.SocketSlot(Torso, limb), lower: false, pinned);
            Pin(ModularCentipedeBody.SocketSlot(Torso, limb), lower: true, pinned);
        }

        private void Pin(int slot, bool lower, bool pinned)
        {
            // A missing segment, for example on an empty socket, is skipped rather than failing.
            Rigidbody body = SegmentBody(slot, lower);
            if (body == null) return;
            body.isKinematic = pinned;
            // Pinned bodies get no damping; loosened ones get LimpDamping, so a limp arm settles
            // instead of swinging freely.
            body.linearDamping = pinned ? 0f : LimpDamping;
        }

        // A pull on one of this body's arms: the arm's hand is dragged along the pull direction.
        public override void Pull(byte part, Vector3 force, Vector3 worldPoint)
        {
            // Pulls are recorded only on the server, where PoseArms reads them.
            if (!EntityManager.IsServer)
                return;
            // Two part indices share each slot: parts 6 and 7 both map to slot 3.
            int slot = part / 2;
            // Pulls on the torso, the head or another torso's sockets are ignored.
            if (slot < ModularCentipedeBody.SocketStart || ModularCentipedeBody.SocketTorso(slot) != Torso)
                return;
            int limb = ModularCentipedeBody.SocketIndex(slot);
            // Only the two arms are tracked. A force under 0.001 in magnitude (1e-6 squared) is
            // treated as no pull, which also avoids normalising a zero vector.
            if (limb >= 2 || force.sqrMagnitude < 1e-6f)
                return;
            _pullDirection[limb] = force.normalized;
            _pullTick[limb] = EntityManager.Tick;
        }

        public override void ModifyHealth(ushort damage, DamageType damageType, PredictableEntityLogic damageSource,
            Vector3 hitDirection = default, Vector3 hitPoint = default, Collider hitCollider = null)
        {
            // Health is never reduced here. A hit of 10 or more with a known hit point only
            // bleeds, scaled as damage / 25, so 25 damage bleeds at 1.
            if (EntityManager.IsServer && damage >= 10)
            {
                if (hitPoint != default)
                    Bleed(hitPoint, hitDirection, damage / 25f);
            }
        }

        protected override void OnAppendageDetached(int slot)
        {
            // Slot 0 is the head.
            if (slot == 0)
            {
                // Headless: let go, go limp, and expire after a while.
                ReleaseLatch();
                // A Dead head preset skips GoLimp, so only the latch release and the expiry apply
                // to it.
                if (_preset.Head != ObserverHead.Dead)
                    GoLimp();
                ExpireIn(HeadlessLifetimeSeconds);
                return;
            }
            // Losing the arm that holds the latch ends the hold; losing the other arm does not.
            if (Latched && ModularCentipedeBody.SocketSlot(Torso, _latchHand.Value) == slot)
                ReleaseLatch();
        }

        private void GoLimp()
        {
            // Setting _limp makes ArmStiff false for both arms, which stops posing, reaching and
            // any remaining latch on the next UpdateLatch.
            _limp = true;
            for (int limb = 0; limb < 2; limb++)
                Loosen(limb);
        }

        private void Loosen(int limb)
        {
            // An empty socket has no joint or bodies to loosen.
            if (!ArmAttached(limb))
                return;
            // The limb is rejointed before it is unpinned, so it falls under physics through its
            // joints instead of keeping its posed transforms.
            RejointLimb(Torso, limb);
            PinArm(limb, pinned: false);
        }

        // ---- driving ----------------------------------------------------------

        protected override void Update()
        {
            // The base update runs on every peer; everything after it drives physics and sync
            // vars, so it runs on the server only.
            base.Update();
            if (!EntityManager.IsServer) return;

            Quaternion torsoRotation = TorsoRotation(Torso, false);
            Vector3 torsoWorld = _physicsManager.ToWorld(TorsoPosition(Torso, false));
            Vector3 headPivot = ModularCentipedePose.HeadPivot(torsoWorld, torsoRotation);

            // This order matters. UpdateLatch may release and start the cooldown before
            // UpdateReach checks WantsGrab. PoseArms then reads the _reachSlot values UpdateReach
            // set on this same tick.
            UpdateHead(torsoRotation, headPivot);
            UpdateLatch();
            UpdateReach(torsoWorld, torsoRotation);
            PoseArms(torsoWorld, torsoRotation);
        }

        // ---- head -------------------------------------------------------------

        private void UpdateHead(Quaternion torsoRotation, Vector3 headPivot)
        {
            // With no head or a preset that is not alive, the target is cleared, which disables
            // grabbing. The gaze and the head transform are then left untouched.
            float dt = EntityManager.DeltaTimeF;
            if (!HeadAttached || !_preset.Alive)
            {
                _target = null;
                return;
            }

            _target = Candidate(torsoRotation, headPivot);
            // With no target, each turning mode eases the gaze back toward the rest gaze.
            Vector3 toward = _target != null ? Toward(_target, headPivot) : ObserverPose.RestGaze(torsoRotation);

            switch (_preset.Head)
            {
                case ObserverHead.Staring:
                    TurnToward(toward, torsoRotation, dt);
                    break;
                // A watched stalker keeps its current gaze; it neither turns toward its target nor
                // returns to rest.
                case ObserverHead.Stalking:
                    if (!AnyoneWatching(headPivot))
                        TurnToward(toward, torsoRotation, dt);
                    break;
                case ObserverHead.Insane:
                    // Wrap-safe tick comparison: the jitter deadline has been reached.
                    if ((ushort)(EntityManager.Tick - _jitterUntil) < 32768)
                    {
                        _gaze = ObserverPose.RandomGaze(torsoRotation);
                        // The next jitter lands 2 to 8 ticks ahead, and the ushort cast wraps with
                        // the tick counter: at tick 65534 plus 5 it becomes 3.
                        _jitterUntil = (ushort)(EntityManager.Tick + Random.Range(JitterMinTicks, JitterMaxTicks + 1));
                    }
                    break;
            }

            // The head is placed every tick at the pivot, facing the gaze, with the torso's up as
            // the roll reference.
            Transform head = SegmentTransform(0, lower: false);
            if (head != null)
                head.SetPositionAndRotation(headPivot, ObserverPose.HeadRotation(_gaze, ObserverPose.TorsoUp(torsoRotation)));
        }

        private void TurnToward(Vector3 goal, Quaternion torsoRotation, float dt)
        {
            // A magnitude delta of 0 keeps the gaze unit length. ClampGaze then keeps it within
            // the range allowed around the torso.
            _gaze = Vector3.RotateTowards(_gaze, goal, HeadTurnDegreesPerSecond * Mathf.Deg2Rad * dt, 0f);
            _gaze = ObserverPose.ClampGaze(torsoRotation, _gaze);
        }

        private Vector3 Toward(BasePlayablePawnLogic pawn, Vector3 headPivot)
            => (_physicsManager.ToWorld(pawn.HeadPosition) - headPivot).normalized;

        /// <summary>
        /// A player here means a controlled, non-bot pawn that is alive.
        /// </summary>
        static bool IsPlayer(BasePlayablePawnLogic pawn) => pawn.Controller != null && !pawn.Controller.IsBot && !pawn.IsDead;

        // The nearest live player within sight range, inside the head's cone and with a clear line of sight.
        private ClimberPawn Candidate(Quaternion torsoRotation, Vector3 headPivot)
        {
            BasePlayablePawnLogic best = null;
            // Starting at 900 means only pawns within 30 m qualify, and each accepted pawn
            // tightens the bound, so the nearest visible one wins.
            float bestSqr = SightRange * SightRange;

            foreach (var pawn in EntityManager.GetEntities<BasePlayablePawnLogic>())
            {
                if (!IsPlayer(pawn))
                    continue;
                Vector3 delta = _physicsManager.ToWorld(pawn.HeadPosition) - headPivot;
                float sqr = delta.sqrMagnitude;
                // Positions closer than 0.01 are skipped, which also keeps the normalised
                // direction valid.
                if (sqr >= bestSqr || sqr < 0.0001f || !ObserverPose.InCone(torsoRotation, delta))
                    continue;
                // A ray that hits nothing up to the pawn's head means a clear line of sight.
                if (!_physicsManager.PhysicsScene.Raycast(headPivot, delta.normalized, out _, Mathf.Sqrt(sqr), SightMask, QueryTriggerInteraction.Ignore))
                {
                    best = pawn;
                    bestSqr = sqr;
                }
            }
            // If the nearest visible player is not a ClimberPawn, the result is null rather than
            // the next nearest player.
            return best as ClimberPawn;
        }

        // A player within the watch radius who is looking at the head freezes a stalker; bots do not count.
        private bool AnyoneWatching(Vector3 headPivot)
        {
            // The first qualifying player in range who is looking at the head is enough to return
            // true.
            float watchRadiusSqr = ShyWatchRadius * ShyWatchRadius;
            foreach (var pawn in EntityManager.GetEntities<BasePlayablePawnLogic>())
            {
                if (!IsPlayer(pawn))
                    continue;
                Vector3 eye = _physicsManager.ToWorld(pawn.HeadPosition);
                if ((eye - headPivot).sqrMagnitude > watchRadiusSqr) continue;
                if (ObserverPose.Watched(headPivot, eye, pawn.HeadLookDirection))
                    return true;
            }
            return false;
        }

        // ---- arms: hunt, latch, release ---------------------------------------

        private bool Cooling => _released && (ushort)(EntityManager.Tick - _releaseTick) < GrabCooldownTicks;

        /// <summary>
        /// This requires a live, headed, stiff observer that is not holding, not cooling down, and
        /// has a living target that no one else has latched.
        /// </summary>
        private bool WantsGrab => _preset.Alive && HeadAttached && !_limp && !Latched && !Cooling
            && _target != null && !_target.IsDead && !_target.Latched;

        private void UpdateReach(Vector3 torsoPosition, Quaternion torsoRotation)
        {
            // The reach slots are cleared every tick, so an arm reaches only toward slots picked
            // on this tick.
            _reachSlot[0] = _reachSlot[1] = -1;
            if (!WantsGrab)
                return;
            for (int limb = 0; limb < 2; limb++)
            {
                // An arm that is limp, missing or being dragged by a player this tick is skipped.
                if (!ArmStiff(limb) || ArmHeld(limb)) continue;  // held by the player = immune
                float reach = ArmReach(limb);
                Vector3 joint = ModularCentipedePose.SocketWorld(torsoPosition, torsoRotation, limb);
                // The search radius is twice the reach, and the grab distance is reach + 0.05. For
                // an arm with reach 1, slots within 2 are reached toward and slots within 1.05
                // latch.
                bool grabbed = _target.TryPickLatchSlot(joint, reach * ReachScale, reach + GrabSlack, out int slot, true);
                // A slot of 0 without a grab is taken to mean there is nothing to reach toward.
                if (grabbed || slot != 0)
                {
                    _reachSlot[limb] = slot;
                    if (grabbed)
                    {
                        // After the first latch the loop stops, so the other arm does not also
                        // grab this tick.
                        Latch(_target, slot, limb);
                        return;
                    }
                }
            }
        }

        private void Latch(ClimberPawn victim, int slot, int limb)
        {
            _latchTarget.Value = victim;
            _latchSlot.Value = (byte)slot;
            _latchHand.Value = (byte)limb;
            // The hold duration is converted to ticks: 4.5 s at a 0.02 s tick is 225 slack ticks.
            _holdNeeded = Mathf.RoundToInt(Random.Range(HoldMinSeconds, HoldMaxSeconds) / EntityManager.DeltaTimeF);
            _slackTicks = 0;
            _tearCarry = 0f;
            // The victim records the latch too; UpdateLatch releases if the victim's LatchSlot
            // stops matching.
            victim.SetLatch(this, slot);
        }

        private void ReleaseLatch()
        {
            if (!Latched) return;
            ClimberPawn victim = LatchVictim;
            // The victim is cleared only if it still holds a latch, so a victim that already broke
            // free is left as it is.
            if (victim != null && victim.Latched)
                victim.ClearLatch();

            int limb = _latchHand.Value;
            if (ArmStiff(limb))
            {
                // The hand is set at the mouth and marked as a rest hand. On the next tick the
                // rest goal matches that kind, so the hand eases back at HandReturnPerSecond
                // instead of snapping.
                _hand[limb] = _physicsManager.ToWorld(MouthLocal(false));  // frozen in place, not jumped
                _handValid[limb] = true;
                _handAtWrist[limb] = true;
            }

            _latchTarget.Value = default;
            _latchSlot.Value = 0;
            _latchTension.Value = 0;
            // The 100-tick cooldown is measured from this tick.
            _releaseTick = EntityManager.Tick;  // starts the grab cooldown
            _released = true;
        }

        private void UpdateLatch()
        {
            if (!Latched)
                return;
            ClimberPawn victim = LatchVictim;
            int slot = _latchSlot.Value;
            // The latch ends if the victim is gone, dead or migrating, holds a different latch,
            // has lost the latched part, or if the latching arm is no longer stiff.
            if (victim == null || victim.IsDead || victim.IsMigrating || victim.LatchSlot != slot
                || victim.BodyPart(slot) == ItemType.Empty || !ArmStiff(_latchHand.Value))
            {
                ReleaseLatch();  // torn arm, escaped victim, dead body
                return;
            }

            Vector3 mouth = MouthLocal(false);
            Vector3 joint = victim.LatchJointLocal(slot);
            Vector3 span = mouth - joint;
            float distance = span.magnitude;
            // With a latch reach of 1 and slack of 0.1, the hold snaps once the mouth is more than
            // 2.6 from the victim's joint.
            if (distance > victim.LatchReach(slot) + victim.LatchSlack(slot) + LatchBreakDistance)
            {
                ReleaseLatch();
                return;
            }

            float strain = victim.LatchStrain;
            _latchTension.Value = (byte)Mathf.RoundToInt(strain * 255f);
            // Any taut tick resets the slack count, so only an unbroken run of slack ticks ends
            // the hold.
            _slackTicks = strain < SlackTension ? _slackTicks + 1 : 0;
            if (_slackTicks >= _holdNeeded)
            {
                ReleaseLatch();  // the hold went slack long enough: let go
                return;
            }

            // The victim's pull is reported as a strain on the latched arm's lower segment.
            Strain(Handle(ModularCentipedeBody.SocketSlot(Torso, _latchHand.Value), lower: true),
                strain * ArmStrainForce * EntityManager.DeltaTimeF);

            // Tear damage accumulates as a fraction. At strain 0.6 each tick adds 0.3; after four
            // ticks the carry reaches 1.2, so 1 damage is applied and 0.2 is kept.
            _tearCarry += TearDamagePerTick * strain;
            if (_tearCarry < 1f)
                return;
            ushort damage = (ushort)_tearCarry;
            _tearCarry -= damage;

            // The tear pulls from the victim's latch joint toward the mouth; if the two coincide,
            // it pulls upward instead.
            Vector3 direction = distance > 0.001f ? span / distance : Vector3.up;
            if (victim.WearPart(slot, damage, direction))
            {
                ReleaseLatch();  // the part came off: the hold is over
                return;
            }
        }

        // The latched arm's lower-segment tip, in physics-local space. Public: the tear audio reads it.
        public Vector3 MouthLocal(bool interpolated)
        {
            // The lower segment's local down axis, scaled by its length times the current stretch,
            // reaches the tip; the torso position stands in when that segment is missing.
            int limb = _latchHand.Value;
            Transform lower = SegmentTransform(ModularCentipedeBody.SocketSlot(Torso, limb), lower: true);
            if (lower == null) return TorsoPosition(Torso, interpolated);
            ItemType bodyPart = Part(ModularCentipedeBody.SocketSlot(Torso, limb));
            Vector3 mouth = lower.position + (lower.rotation * Vector3.down * (ClimberPartRegistry.Get(bodyPart).LowerLength * LimbStretch(limb, interpolated)));
            return _physicsManager.ToLocal(mouth);
        }

        private float ArmReach(int limb) => ClimberPartRegistry.Get(Part(ModularCentipedeBody.SocketSlot(Torso, limb))).Reach;

        // ---- arms: driving per tick -------------------------------------------

        private void PoseArms(Vector3 torsoPosition, Quaternion torsoRotation)
        {
            // The latch is posed from the victim as resolved at this point in the tick, after
            // UpdateLatch may have released it.
            float dt = EntityManager.DeltaTimeF;
            ClimberPawn target = LatchVictim;
            for (int limb = 0; limb < 2; limb++)
            {
                if (!ArmStiff(limb))
                {
                    // Undriven arms lose their hand state and reset the stretch to 1 (byte 0), so
                    // the next driven tick starts fresh.
                    _handValid[limb] = false;
                    SetStretch(limb, 1f);
                    continue;
                }

                int slot = ModularCentipedeBody.SocketSlot(Torso, limb);
                ClimberPartDefinition bodyPart = ClimberPartRegistry.Get(Part(slot));
                ClimberPartDefinition wrist = ObserverPose.WristDefinition(in bodyPart);
                float side = ModularCentipedeBody.SocketSide(limb);
                Vector3 joint = ModularCentipedePose.SocketWorld(torsoPosition, torsoRotation, limb);
                // A dragged rest hand can be pulled up to 60% of the full arm reach away from its
                // rest point.
                float planeReach = bodyPart.Reach * 0.6f;
                Vector3 goal;

                bool restTarget = false;

                bool holding = target != null && _latchHand.Value == limb;
                // Infinite speed makes MoveTowards land on the goal at once, so a holding hand
                // tracks the victim exactly.
                float handSpeed = holding ? float.PositiveInfinity : HandMovePerSecond;
                Vector3 pole = holding
                    ? ObserverPose.HoldPole(torsoRotation, side)  // hold elbow trails back
                    : ObserverPose.ArmPole(torsoRotation, side);
                if (holding)
                {
                    Vector3 mouth = _physicsManager.ToWorld(target.LatchJointLocal(_latchSlot.Value));
                    // The hand is kept at latch reach from the victim's joint, on the side where
                    // it already is, falling back to the shoulder side or straight down. It is
                    // then held within 2.5 × reach of the shoulder.
                    Vector3 away = _handValid[limb] ? _hand[limb] - mouth : joint - mouth;
                    if (away.sqrMagnitude < 1e-6f)
                        away = Vector3.down;
                    goal = mouth + (away.normalized * target.LatchReach(_latchSlot.Value));
                    goal = joint + Vector3.ClampMagnitude(goal - joint, bodyPart.Reach * 2.5f);
                }
                else if (_reachSlot[limb] >= 0 && _target != null)
                {
                    // The reaching hand heads for the chosen slot, clamped to 98% of the arm's
                    // reach.
                    goal = joint + Vector3.ClampMagnitude(_target.LatchPointWorld(_reachSlot[limb]) - joint, bodyPart.Reach * 0.98f);
                }
                else
                {
                    Vector3 rest = RestWrist(joint, torsoRotation, side, wrist.Reach);
                    goal = ArmHeld(limb)
                        ? joint + Vector3.ClampMagnitude(rest - joint + _pullDirection[limb] * planeReach, wrist.Reach + planeReach)  // dragged along
                        : rest;
                    restTarget = true;
                    if (!ArmHeld(limb))
                        handSpeed = HandReturnPerSecond;
                }

                // A hand with no valid state, or one whose goal kind switched between rest and
                // active, snaps to the new goal.
                if (!_handValid[limb] || restTarget != _handAtWrist[limb])
                {
                    // The target switched kind: the hand moves there directly.
                    _hand[limb] = goal;
                    _handValid[limb] = true;
                }
                else
                {
                    // At 2 m/s and a 0.02 s tick, the hand moves at most 0.04 per tick.
                    _hand[limb] = Vector3.MoveTowards(_hand[limb], goal, handSpeed * dt);
                }
                _handAtWrist[limb] = restTarget;
                // Rest goals are solved with the wrist chain and active goals with the full arm
                // part, matching the reach limits used to set each goal.
                ClimberPartDefinition chain = restTarget ? wrist : bodyPart;
                ModularCentipedePose.SolveLimb(joint, _hand[limb], in chain, pole, torsoRotation * Vector3.right,
                    out Vector3 elbow, out float stretch);
                // The solved stretch is synced so clients draw an arm long enough to meet the
                // hand.
                SetStretch(limb, stretch);
                // The upper segment spans shoulder to elbow and the lower segment spans elbow to
                // hand.
                SegmentTransform(slot, lower: false).SetPositionAndRotation(joint, ModularRagdollSeed.SegmentRotation(joint, elbow));
                SegmentTransform(slot, lower: true).SetPositionAndRotation(elbow, ModularRagdollSeed.SegmentRotation(elbow, _hand[limb]));
            }
        }

        // The resting hand: probes from the far rest point inward for ground within reach;
        // without a hit, the hand rests on the plane through the ground contact.
        private Vector3 RestWrist(Vector3 joint, Quaternion torsoRotation, float side, float wristReach)
        {
            // This is the squared 98% reach: for a wrist reach of 1 the cap is 0.9604.
            float cap = wristReach * wristReach * 0.98f * 0.98f;
            // Probes run from i = 3, the far rest point at fraction 1, inward to i = 0. The first
            // hit within the cap wins, and a hit at i = 0 is accepted even when out of reach.
            for (int i = 3; i >= 0; i--)
            {
                Vector3 probe = ObserverPose.HandRestProbe(joint, torsoRotation, side, wristReach, i / 3f);
                Vector3 from = new Vector3(probe.x, joint.y + HandProbeUp, probe.z);
                if (_physicsManager.PhysicsScene.Raycast(from, Vector3.down, out RaycastHit hit,
                        HandProbeUp + wristReach + HandProbeDown,
                        SightMask, QueryTriggerInteraction.Ignore))
                {
                    Vector3 standing = ObserverPose.HandOnSurface(hit.point, hit.normal);
                    if ((standing - joint).sqrMagnitude <= cap || i == 0)
                        return joint + Vector3.ClampMagnitude(standing - joint, wristReach * 0.98f);
                }
            }
            Vector3 plane = ObserverPose.HandOnPlane(
                ObserverPose.HandRestProbe(joint, torsoRotation, side, wristReach, 1f), _ground, Vector3.up);
            return joint + Vector3.ClampMagnitude(plane - joint, wristReach * 0.98f);
        }

        public override bool HandLiesFlat(int limb, Vector3 wristWorld, out Vector3 normal)
        {
            normal = Vector3.up;
            // The latching hand never lies flat, and in that case the normal stays up.
            if (Latched && _latchHand.Value == limb)
                return false;
            // A hit within 0.12 below the wrist counts as flat ground, and its normal is reported.
            if (!_physicsManager.PhysicsScene.Raycast(wristWorld + (Vector3.up * WristProbeUp), Vector3.down, out RaycastHit hit,
                    WristProbeUp + FlatHandDepth, SightMask, QueryTriggerInteraction.Ignore))
                return false;
            normal = hit.normal;
            return true;
        }

        // ---- visuals ----------------------------------------------------------

        protected override void VisualUpdate()
        {
            // The tear audio reads the interpolated latch tension and mouth position each frame,
            // so it follows the synced values on clients.
            base.VisualUpdate();

            if (Root == null)
                return;
            // The audio is created only once Root exists, because it attaches there.
            _tearAudio ??= new LimbTearAudio(Game, Root, 1, _ => LatchTension, _ => _physicsManager.ToWorld(MouthLocal(true)));
            _tearAudio.Update(Time.deltaTime);
        }

        protected override void DestroyBody()
        {
            // On the server the latch is released first, so the victim's latch is cleared before
            // the body goes away.
            if (EntityManager.IsServer)
                ReleaseLatch();
            _tearAudio?.Destroy();
            base.DestroyBody();
        }
    }
}
