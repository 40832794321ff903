using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// The visible modular centipede: one pruned armature clone per torso and one per
    /// occupied limb socket, posed every frame from the pawn's state, with a servo
    /// sound per limb driven by the rotation of its middle joint.
    /// </summary>
    public sealed class ModularCentipedeRig
    {
        /// <summary>Exponential smoothing rate for the displayed foot targets.</summary>
        private const float FootSmoothingPerSecond = 20f;

        /// <summary>
        /// A foot farther than this from its smoothed position snaps to the target
        /// instead of gliding toward it.
        /// </summary>
        private const float FootSnapDistance = 1.5f;

        /// <summary>Number of body part slots compared for rebuilds.</summary>
        private const int PartCount = 31;

        /// <summary>Limb sockets on each torso.</summary>
        private const int SocketsPerTorso = 4;

        /// <summary>
        /// The pawn whose streamed state is read every frame; its body parts decide when the clones
        /// are rebuilt.
        /// </summary>
        private readonly ModularCentipedePawn _pawn;
        private GameObject _root;
        /// <summary>
        /// Kept separate from _built so the first Pose always builds, even when every part matches
        /// the blank array.
        /// </summary>
        private bool _builtOnce;
        /// <summary>
        /// Cleared on every rebuild so the first pose afterward only records joint rotations.
        /// </summary>
        private bool _servoSeeded;
        /// <summary>
        /// Snapshot of the pawn's body parts at the last rebuild, compared slot by slot in
        /// ConfigChanged.
        /// </summary>
        private readonly ItemType[] _built = new ItemType[PartCount];
        /// <summary>
        /// Indexed by torso number, because BuildTorso runs in torso order and Pose reads
        /// _torsos[t] alongside TorsoPosition(t).
        /// </summary>
        private readonly List<TorsoClone> _torsos = new List<TorsoClone>();
        private readonly List<SocketClone> _sockets = new List<SocketClone>();

        /// <summary>
        /// One torso's clone: its hips bone and that bone's rest pose relative to the torso center,
        /// plus the head bone on the front torso.
        /// </summary>
        private sealed class TorsoClone
        {
            public Transform Hips;
            public Vector3 HipsRestOffset;
            public Quaternion HipsRestRotation;
            /// <summary>Front torso only: the bone that follows the gaze.</summary>
            public Transform Head;
            public Quaternion HeadRestRotation;
        }

        /// <summary>One leg or arm socket: its armature clone rides a holder under the rig root.</summary>
        private sealed class SocketClone
        {
            public int Torso;
            public int Socket;
            public int Limb;
            /// <summary>Holder the socket's armature clone rides on.</summary>
            public Transform Holder;
            public readonly LimbBoneChain Chain = new LimbBoneChain();
            /// <summary>Shoulder position at rest, in the armature's local space.</summary>
            public Vector3 UpperRestLocal;
            public ClimberPartDefinition Def;
            public bool IsArm;
            /// <summary>Rest contact frame of the chain end, relative to the armature.</summary>
            public Quaternion EndRestContact;
            /// <summary>Rest rotation of the chain end, relative to the armature.</summary>
            public Quaternion EndRestRotation;
            public AudioSource Servo;
            /// <summary>
            /// Middle-joint rotation from the last posed frame, used to measure how far the joint
            /// turned.
            /// </summary>
            public Quaternion ServoPrevious;
            /// <summary>Presentation-rate foot target the limb reaches for.</summary>
            public Vector3 SmoothedFoot;
            /// <summary>
            /// False on a fresh clone, so the first pose snaps the foot instead of gliding from the
            /// origin.
            /// </summary>
            public bool SmoothValid;
        }

        public ModularCentipedeRig(ModularCentipedePawn pawn)
        {
            _pawn = pawn;
        }

        /// <summary>
        /// Runs once per frame. It rebuilds on a loadout change, then poses the torsos, then the
        /// limbs, then the servos, so the servos read this frame's joint rotations.
        /// </summary>
        public void Pose()
        {
            if (_pawn.CoreAddressable.GameObject == null) return;
            if (ConfigChanged()) Rebuild(_pawn.CoreAddressable.GameObject.transform);
            if (_root == null) return;

            for (var t = 0; t < _torsos.Count; t++)
            {
                var clone = _torsos[t];
                var position = _pawn.Phys.ToWorld(_pawn.TorsoPosition(t, true));
                var rotation = ModularCentipedePose.DisplayRotation(t, _pawn.TorsoRotation(t, true));
                clone.Hips.SetPositionAndRotation(
                    position + rotation * clone.HipsRestOffset,
                    rotation * clone.HipsRestRotation);

                // Only torso 0 gets a head bone, so this is null on every other torso.
                if (clone.Head != null)
                {
                    // The head looks along the gaze unless the gaze runs along the torso's up axis.
                    var up = ModularCentipedePawn.UpOf(rotation);
                    var flat = Vector3.ProjectOnPlane(_pawn.Gaze(true), up);
                    // A threshold of 0.0001 on the squared length is a length of 0.01. Below it
                    // the gaze is nearly parallel to up, and LookRotation would have no stable
                    // roll.
                    var lookDirection = flat.sqrMagnitude > 0.0001f
                        ? _pawn.Gaze(true)
                        : ModularCentipedePawn.ForwardOf(rotation);
                    clone.Head.rotation =
                        Quaternion.LookRotation(lookDirection, up) * clone.HeadRestRotation;
                }
            }

            var dt = Time.deltaTime;
            // Frame-rate independent blend. At dt = 1/60 it is 1 - e^(-0.333) ≈ 0.28, so the foot
            // closes about 28% of the gap each frame. At dt = 0 it is 0, and the foot holds still.
            var blend = 1f - Mathf.Exp(-FootSmoothingPerSecond * dt);

            foreach (var s in _sockets)
            {
                var torsoPosition = _pawn.Phys.ToWorld(_pawn.TorsoPosition(s.Torso, true));
                var torsoRotation = _pawn.TorsoRotation(s.Torso, true);
                var rotation = ModularCentipedePose.DisplayRotation(s.Torso, torsoRotation);
                var shoulder = ModularCentipedePose.SocketWorld(torsoPosition, rotation, s.Socket);
                // The pole's up comes from the simulated torso rotation, while placement uses the
                // display rotation.
                var up = ModularCentipedePawn.UpOf(torsoRotation);
                var outward = rotation * Vector3.right * ModularCentipedeBody.SocketSide(s.Socket);

                // Follow the foot target smoothly; a large jump (reconcile or teleport) snaps instead.
                var rawFoot = _pawn.Phys.ToWorld(_pawn.Foot(s.Limb, true));
                // A new SocketClone starts with SmoothValid false, so every foot snaps on the
                // first pose after a rebuild.
                if (!s.SmoothValid || (rawFoot - s.SmoothedFoot).magnitude > FootSnapDistance)
                {
                    s.SmoothedFoot = rawFoot;
                    s.SmoothValid = true;
                }
                else
                {
                    s.SmoothedFoot = Vector3.Lerp(s.SmoothedFoot, rawFoot, blend);
                }

                // Places the holder so the armature's rest shoulder, scaled by rotation, lands
                // exactly on the socket.
                s.Holder.SetPositionAndRotation(
                    shoulder - rotation * s.UpperRestLocal, rotation);
                // Pins the upper bone to the socket exactly, whatever drift the holder placement
                // leaves.
                s.Chain.Upper.position = shoulder;

                ModularCentipedePose.SolveLimb(
                    shoulder, s.SmoothedFoot, in s.Def,
                    ModularCentipedePose.LimbPole(up, outward), rotation * Vector3.right,
                    out var elbow, out var stretch);
                s.Chain.Pose(s.SmoothedFoot, elbow, stretch * ModularCentipedeBody.LimbScale, ModularCentipedePawn.ForwardOf(rotation),
                    s.IsArm ? -1f : 1f);

                // Aim the chain end's contact frame from the elbow toward the smoothed target.
                var along = s.SmoothedFoot - elbow;
                var aim = Vector3.ProjectOnPlane(along, up);
                // If the elbow sits straight above or below the target, the aim falls back to the
                // socket's outward side.
                if (aim.sqrMagnitude < 0.0001f) aim = Vector3.ProjectOnPlane(outward, up);
                // Maps the rest contact frame onto the aim frame, then reapplies the bone's rest
                // rotation, so the bone keeps its rest offset from its own contact frame.
                s.Chain.End.rotation =
                    Quaternion.LookRotation(aim.normalized, up) *
                    Quaternion.Inverse(s.EndRestContact) * s.EndRestRotation;
            }

            UpdateServos(dt);
        }

        /// <summary>
        /// Drive each socket's servo sound from the rotation of its middle joint
        /// (lower bone relative to upper bone). The first pose after a rebuild only
        /// seeds `ServoPrevious`, since there is nothing to compare it against yet.
        /// </summary>
        private void UpdateServos(float dt)
        {
            // A paused or zero-length frame neither seeds nor drives the servos.
            if (dt <= 0f) return;

            foreach (var s in _sockets)
            {
                // Lower bone relative to upper bone, so the torso's own motion does not count as
                // joint rotation.
                var revolute = Quaternion.Inverse(s.Chain.Upper.rotation) * s.Chain.Lower.rotation;
                if (!_servoSeeded)
                {
                    s.ServoPrevious = revolute;
                    continue;
                }

                ClimberServoAudio.DriveServo(
                    s.Servo, ref s.ServoPrevious, revolute, dt, ClimberServoAudio.OuterPitchShift, true, GameType.Climber);
            }

            // Set after the loop, so a rebuild with no sockets still counts as seeded.
            _servoSeeded = true;
        }

        private bool ConfigChanged()
        {
            // Before the first build there is no snapshot to compare against, so always rebuild.
            if (!_builtOnce) return true;
            for (var p = 0; p < PartCount; p++)
            {
                if (_built[p] != _pawn.BodyPart(p)) return true;
            }

            return false;
        }

        private void Rebuild(Transform parent)
        {
            // Object.Destroy takes effect at the end of the frame, so the old root lingers for one
            // frame beside the new one.
            if (_root != null) Object.Destroy(_root);
            _torsos.Clear();
            _sockets.Clear();
            // The snapshot is taken before the prefab lookup. A missing prefab therefore logs once
            // per loadout change, not every frame, and with the lists cleared Pose has nothing to
            // move.
            _servoSeeded = false;
            _builtOnce = true;
            for (var p = 0; p < PartCount; p++) _built[p] = _pawn.BodyPart(p);

            var armaturePrefab = AddressableCache.GetAssetSync(AddressableName.Climber__Parts__Armature);
            if (armaturePrefab == null)
            {
                Debug.LogError("[ModularCentipedeRig] armature prefab missing, run Tools/Bake Climber Parts");
                return;
            }

            _root = new GameObject("ModularCentipedeRig");
            _root.transform.SetParent(parent, false);

            var torsoCount = _pawn.TorsoCount;
            // Torsos are built before sockets and in torso order, which keeps the _torsos index
            // equal to the torso number.
            for (var t = 0; t < torsoCount; t++) BuildTorso(armaturePrefab, t);

            // Only active sockets that hold a part get a limb.
            for (var t = 0; t < torsoCount; t++)
            {
                for (var s = 0; s < SocketsPerTorso; s++)
                {
                    // Which sockets exist depends on the torso count as well as the torso and
                    // socket.
                    if (!ModularCentipedeBody.SocketActive(t, s, torsoCount))
                        continue;
                    var part = _pawn.SocketPart(t, s);
                    if (part == ItemType.Empty)
                        continue;
                    BuildSocket(armaturePrefab, t, s, part);
                }
            }

            // Runs after every clone exists, so the style reaches all of them.
            EntityStyle.ApplyTo(_root, GameType.Climber, _pawn.Phys.ServerId, false);
        }

        /// <summary>
        /// One torso armature: the torso's part (and, on the front torso, the head part) is
        /// attached, then every bone but those parts' bones, the hips and the head is pruned.
        /// </summary>
        private void BuildTorso(GameObject armaturePrefab, int torso)
        {
            var holder = new GameObject($"Torso{torso}").transform;
            holder.SetParent(_root.transform, false);
            var armature = ClimberPartClones.InstantiateArmature(armaturePrefab, holder);
            // Bone position and rotation in the armature's own space, independent of where the
            // holder sits.
            Vector3 P(Transform t) => armature.InverseTransformPoint(t.position);
            Quaternion R(Transform t) => Quaternion.Inverse(armature.rotation) * t.rotation;
            var bones = ClimberPartClones.BoneTable(armature);

            // The torso's center lies midway between the shoulder and hip midpoints.
            var shoulders = (P(bones[ClimberArmature.UpperBone(2)]) + P(bones[ClimberArmature.UpperBone(3)])) * 0.5f;
            var hips = (P(bones[ClimberArmature.UpperBone(4)]) + P(bones[ClimberArmature.UpperBone(5)])) * 0.5f;
            var center = (shoulders + hips) * 0.5f;

            var clone = new TorsoClone
            {
                Hips = bones["mixamorig:Hips"],
                HipsRestOffset = P(bones["mixamorig:Hips"]) - center,
                HipsRestRotation = R(bones["mixamorig:Hips"]),
            };

            var kept = new HashSet<string>();
            // AttachPart adds the bone names its part needs to kept, and Prune spares exactly
            // those.
            ClimberPartClones.AttachPart(holder, _pawn.BodyPart(ModularCentipedeBody.TorsoSlot(torso)), kept);

            // Only the front torso carries the head, which follows the gaze.
            if (torso == 0)
            {
                ClimberPartClones.AttachPart(holder, _pawn.BodyPart(0), kept);
                clone.Head = bones["mixamorig:Head"];
                clone.HeadRestRotation = R(clone.Head);
                kept.Add("mixamorig:Head");
            }

            // The hips stay even when no part lists them, because Pose moves them every frame.
            kept.Add("mixamorig:Hips");
            ClimberPartClones.Prune(armature, bones, kept);
            _torsos.Add(clone);
        }

        private void BuildSocket(GameObject armaturePrefab, int torso, int socket, ItemType part)
        {
            var slot = ClimberPartRegistry.SlotOf(part);
            // A part with no registered slot gets no clone, so that socket shows nothing.
            if (slot < 0) return;

            var holder = new GameObject($"Socket{torso}_{socket}").transform;
            holder.SetParent(_root.transform, false);
            var armature = ClimberPartClones.InstantiateArmature(armaturePrefab, holder);
            var bones = ClimberPartClones.BoneTable(armature);

            var effector = ModularCentipedeBody.EffectorIndex(torso, socket);
            var def = ModularCentipedeBody.LimbDefinition(part);

            var clone = new SocketClone
            {
                Torso = torso, Socket = socket, Limb = effector, Holder = holder,
                Def = def, IsArm = ClimberPartRegistry.IsArmSlot(slot),
            };
            // The chain and its rest values are captured while the armature is intact, before
            // Detach and Prune reshape it.
            clone.Chain.Capture(bones, ClimberArmature.UpperBone(slot), ClimberArmature.LowerBone(slot),
                ClimberArmature.EndBone(slot), armature);
            clone.UpperRestLocal = armature.InverseTransformPoint(clone.Chain.Upper.position);
            clone.EndRestRotation = Quaternion.Inverse(armature.rotation) * clone.Chain.End.rotation;
            clone.EndRestContact = RestContactFrame(bones, armature, clone.Chain, slot, clone.IsArm);

            // Keep the part's own bones and the limb chain; prune everything else.
            var kept = new HashSet<string>();
            ClimberPartClones.AttachPart(holder, part, kept);
            kept.Add(ClimberArmature.UpperBone(slot));
            kept.Add(ClimberArmature.LowerBone(slot));
            kept.Add(ClimberArmature.EndBone(slot));
            clone.Chain.Detach(holder);
            clone.Chain.DetachEnd(holder);
            ClimberPartClones.Prune(armature, bones, kept);

            // The servo rides the lower bone, which the kept set preserves.
            clone.Servo = ClimberServoAudio.MakeServoSource(clone.Chain.Lower, GameType.Climber);
            _sockets.Add(clone);
        }

        /// <summary>
        /// Rest contact frame of the chain end, in armature space: a leg faces along its toe
        /// on the ground plane; an arm points along its middle finger, rolled by the
        /// thumb-to-pinky direction.
        /// </summary>
        private static Quaternion RestContactFrame(
            Dictionary<string, Transform> bones, Transform armature, LimbBoneChain chain, int partSlot, bool isArm)
        {
            // Slots 2 and 4 count as left; every other slot counts as right.
            var left = partSlot == 2 || partSlot == 4;
            var side = left ? "Left" : "Right";
            Vector3 P(Transform t) => armature.InverseTransformPoint(t.position);
            Transform Bone(string name) =>
                bones.TryGetValue("mixamorig:" + side + name, out var b) ? b : null;

            if (!isArm)
            {
                var toe = Bone("ToeBase");
                // Without a toe bone, the leg faces the armature's forward axis.
                var forward = toe != null
                    ? (P(toe) - P(chain.End)).normalized
                    : Vector3.forward;
                return Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, Vector3.up), Vector3.up);
            }

            var middle = Bone("HandMiddle3");
            var thumb = Bone("HandThumb1");
            var pinky = Bone("HandPinky1");
            // Without a middle finger bone, the arm points along the forearm, from the lower bone
            // to the end.
            var z = middle != null
                ? (P(middle) - P(chain.End)).normalized
                : (P(chain.End) - P(chain.Lower)).normalized;
            var y = thumb != null && pinky != null
                ? Vector3.ProjectOnPlane(P(thumb) - P(pinky), z).normalized
                : Vector3.right;
            // Mirrored on the left, so both hands end up with the same handedness.
            var x = Vector3.Cross(z, y).normalized * (left ? -1f : 1f);
            return Quaternion.LookRotation(z, -x);
        }

        public void Destroy()
        {
            // Once nulled, Pose returns early until a loadout change triggers a rebuild.
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
