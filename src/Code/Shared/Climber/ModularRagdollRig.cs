/*
 * Poses a modular ragdoll by stamping one armature clone per filled torso and per filled active
 * socket, pruning each clone to the bones it owns, then writing those bones every frame from the
 * entity's simulated torso, head and limb angles. Pose compares the entity's parts with the last
 * built set, rebuilds the whole rig when any slot differs, and only then moves torsos and limbs.
 * Each limb uses a LimbBoneChain, which must Capture its rest values before Detach and DetachEnd,
 * and is posed from an elbow and target that the rig computes. ModularRagdollSeed holds the
 * starting pose, and LimbTearAudio drives looping tear sounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// The puppeteer for a Modular Ragdoll.
    ///
    /// Every segment is stamped from the ONE armature, and each bone is
    /// written by exactly one clone, so no per-frame code has to arbitrate:
    ///   - TORSO i owns the hips, and torso 0 also carries the head and keeps
    ///     the head bone.
    ///   - SOCKET holder (i, j) owns the limb's upper, lower and end bones,
    ///     which are detached and driven as a separate chain.
    /// </summary>
    public sealed class ModularRagdollRig
    {
        /// <summary>
        /// Rate for the hand's exponential blend toward lying flat. At 60 fps the per-frame factor
        /// is 1 - e^(-12·0.0167) ≈ 0.18, so the total blend time does not depend on frame rate.
        /// </summary>
        const float FlatBlendPerSecond = 12f;

        /// <summary>
        /// One built torso. Its hips are placed from a rest offset measured in armature space. Head
        /// is set only on torso 0, and only when a head part exists.
        /// </summary>
        sealed class TorsoClone
        {
            public int Torso;
            public Transform Hips;
            /// <summary>
            /// Rest hips position minus the torso centre (the midpoint of the shoulder and thigh
            /// midpoints). Pose rotates it by the live torso rotation.
            /// </summary>
            public Vector3 HipsRestOffset;
            public Quaternion HipsRestRotation;
            public Transform Head;
            public Quaternion HeadRestRotation;
        }

        sealed class SocketClone
        {
            public int Torso;
            public int Socket;
            /// <summary>
            /// Effector index from EffectorIndex, used to read this limb's angles and stretch from
            /// the entity.
            /// </summary>
            public int Limb;
            public Transform Holder;
            /// <summary>
            /// Rest position of the upper bone in armature space. Pose moves the holder back by it
            /// so the clone's rest shoulder lands on the joint.
            /// </summary>
            public Vector3 UpperRestLocal;
            public ClimberPartDefinition Def;
            public bool IsArm;
            public readonly LimbBoneChain Chain = new LimbBoneChain();
            /// <summary>
            /// End bone rotation relative to the lower bone at rest. Pose reapplies it so a leg's
            /// foot or an unflattened hand keeps its rest angle.
            /// </summary>
            public Quaternion EndRestLocal;
            /// <summary>
            /// Set only for arms: the end bone's rest rotation relative to the hand's forward/palm
            /// frame.
            /// </summary>
            public Quaternion FlatLocal;
            public Vector3 PalmLocal;
            /// <summary>
            /// Flat blend in 0..1, kept across frames so the hand eases in and out.
            /// </summary>
            public float FlatBlend;
        }

        readonly ModularRagdollEntity _entity;
        readonly Transform _parent;
        GameObject _root;

        /// <summary>
        /// Forces the first Pose to rebuild; otherwise it would compare against the default-filled
        /// _built array.
        /// </summary>
        bool _builtOnce;
        /// <summary>
        /// Snapshot of every slot's part at the last rebuild; any difference from the entity
        /// triggers a full rebuild.
        /// </summary>
        readonly ItemType[] _built = new ItemType[ModularCentipedeBody.SlotCount];
        readonly List<TorsoClone> _torsos = new List<TorsoClone>();
        readonly List<SocketClone> _sockets = new List<SocketClone>();

        public ModularRagdollRig(ModularRagdollEntity entity, Transform parent)
        {
            _entity = entity;
            _parent = parent;
        }

        /// <summary>
        /// Call once per frame. A rebuild happens before posing so the lists match the current
        /// parts. The early return covers a rebuild that found no armature prefab.
        /// </summary>
        public void Pose()
        {
            if (ConfigChanged())
                Rebuild();
            if (_root == null)
                return;

            foreach (var t in _torsos)
            {
                // Hips go to the torso centre plus the rotated rest offset, matching how
                // BuildTorso measured the offset.
                var torsoPos = _entity.Phys.ToWorld(_entity.TorsoPosition(t.Torso, true));
                var torsoRot = _entity.TorsoRotation(t.Torso, true);
                t.Hips.SetPositionAndRotation(
                    torsoPos + torsoRot * t.HipsRestOffset,
                    torsoRot * t.HipsRestRotation);
                if (t.Head != null)
                    t.Head.rotation = _entity.HeadRotation(true) * t.HeadRestRotation;
            }

            foreach (var s in _sockets)
            {
                var torsoPos = _entity.Phys.ToWorld(_entity.TorsoPosition(s.Torso, true));
                var torsoRot = _entity.TorsoRotation(s.Torso, true);
                // Segment positions are derived by hanging each segment straight down, rotated by
                // the simulated angle. With UpperLength 0.5 and stretch 1.2, the elbow is 0.6 from
                // the joint.
                var joint = ModularCentipedePose.SocketWorld(torsoPos, torsoRot, s.Socket);
                var upper = _entity.UpperRotation(s.Limb, true);
                var lower = _entity.LowerRotation(s.Limb, true);
                var stretch = _entity.LimbStretch(s.Limb, true);

                // Segment positions come from the SIMULATED angles, not the bones'.
                var elbow = joint + upper * Vector3.down * (s.Def.UpperLength * stretch);
                var target = elbow + lower * Vector3.down * (s.Def.LowerLength * stretch);

                // The holder carries the pruned remains and part meshes and follows the torso. The
                // detached upper bone is then placed on the joint directly.
                s.Holder.SetPositionAndRotation(joint - torsoRot * s.UpperRestLocal, torsoRot);
                s.Chain.Upper.position = joint;
                // The hinge is the torso's right axis. frontSign flips the bend side, -1 for arms
                // and +1 for legs.
                s.Chain.Pose(target, elbow, _entity.LimbScale * stretch,
                    torsoRot * Vector3.right, s.IsArm ? -1f : 1f);

                // A leg's end keeps its rest pose relative to the lower bone; a
                // hand blends toward lying flat while the entity says it does.
                var faceEnd = s.Chain.Lower.rotation * s.EndRestLocal;
                if (!s.IsArm)
                {
                    s.Chain.End.rotation = faceEnd;
                    continue;
                }

                var lies = _entity.HandLiesFlat(s.Limb, s.Chain.End.position, out var handUp);
                // Exponential approach toward 1 while HandLiesFlat reports true, and toward 0
                // otherwise.
                s.FlatBlend = Mathf.Lerp(s.FlatBlend, lies ? 1f : 0f,
                    1f - Mathf.Exp(-FlatBlendPerSecond * Time.deltaTime));
                // A near-zero blend skips building the flat frame and uses the rest-relative pose.
                if (s.FlatBlend < 0.001f)
                {
                    s.Chain.End.rotation = faceEnd;
                    continue;
                }
                // Builds the flat frame from the lower segment direction, the surface up that
                // HandLiesFlat returned, and the current palm direction. FlatLocal turns that
                // frame back into an end bone rotation.
                var flat = ClimberPose.FlatHandFrame(
                    lower * Vector3.down, handUp, faceEnd * s.PalmLocal) * s.FlatLocal;
                s.Chain.End.rotation = Quaternion.Slerp(faceEnd, flat, s.FlatBlend);
            }
        }

        /// <summary>
        /// Compares all SlotCount slots, so any part swap or removal on any slot counts as a
        /// change.
        /// </summary>
        bool ConfigChanged()
        {
            if (!_builtOnce)
                return true;
            for (var slot = 0; slot < ModularCentipedeBody.SlotCount; slot++)
            {
                if (_built[slot] != _entity.Part(slot))
                    return true;
            }
            return false;
        }

        void Rebuild()
        {
            if (_root != null)
                Object.Destroy(_root);
            _torsos.Clear();
            _sockets.Clear();

            // The snapshot is taken before the prefab check. A missing prefab therefore logs once
            // per configuration instead of every frame.
            _builtOnce = true;
            for (var slot = 0; slot < ModularCentipedeBody.SlotCount; slot++)
                _built[slot] = _entity.Part(slot);

            var armaturePrefab = AddressableCache.GetAssetSync(AddressableName.Climber__Parts__Armature);
            if (armaturePrefab == null)
            {
                Debug.LogError("[ModularRagdollRig] armature prefab missing, run Tools/Bake Climber Parts");
                return;
            }

            _root = new GameObject("ModularRagdollRig");
            _root.transform.SetParent(_parent, false);

            // Empty torso parts build nothing. Their sockets are skipped below too, even if those
            // sockets hold parts.
            var torsos = _entity.Torsos;
            for (var torso = 0; torso < torsos; torso++)
            {
                if (_entity.Part(ModularCentipedeBody.TorsoSlot(torso)) == ItemType.Empty)
                    continue;
                BuildTorso(armaturePrefab, torso);
            }
            for (var torso = 0; torso < torsos; torso++)
            {
                for (var socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                {
                    if (!ModularCentipedeBody.SocketActive(torso, socket, torsos))
                        continue;
                    if (_entity.Part(ModularCentipedeBody.TorsoSlot(torso)) == ItemType.Empty)
                        continue;
                    var part = _entity.Part(ModularCentipedeBody.SocketSlot(torso, socket));
                    if (part == ItemType.Empty)
                        continue;
                    BuildSocket(armaturePrefab, torso, socket, part);
                }
            }
            // Style is applied once, after every clone exists, so it reaches all of them.
            EntityStyle.ApplyTo(_root, _entity.Game, _entity.Phys.ServerId, false);
        }

        void BuildTorso(GameObject armaturePrefab, int torso)
        {
            var holder = new GameObject($"Torso{torso}").transform;
            holder.SetParent(_root.transform, false);
            var armature = ClimberPartClones.InstantiateArmature(armaturePrefab, holder);

            // Helpers that express a bone's position and rotation in the armature's own space,
            // independent of where the holder sits.
            Vector3 P(Transform t) => armature.InverseTransformPoint(t.position);
            Quaternion R(Transform t) => Quaternion.Inverse(armature.rotation) * t.rotation;

            var bones = ClimberPartClones.BoneTable(armature);
            var hipsPos = P(bones["mixamorig:Hips"]);
            // Averages the upper bones of part slots 2 and 3, and of 4 and 5, the part slots that
            // sockets 0–3 trace to via SocketBodySlot.
            var shoulderMid = (P(bones[ClimberArmature.UpperBone(2)]) + P(bones[ClimberArmature.UpperBone(3)])) * 0.5f;
            var thighMid = (P(bones[ClimberArmature.UpperBone(4)]) + P(bones[ClimberArmature.UpperBone(5)])) * 0.5f;
            var centre = (shoulderMid + thighMid) * 0.5f;

            var clone = new TorsoClone
            {
                Torso = torso,
                Hips = bones["mixamorig:Hips"],
                HipsRestOffset = hipsPos - centre,
                HipsRestRotation = R(bones["mixamorig:Hips"])
            };

            // Bone names in keep survive Prune; the hips and, on torso 0, the head are added
            // before pruning.
            var keep = new HashSet<string>();
            ClimberPartClones.AttachPart(holder, _entity.Part(ModularCentipedeBody.TorsoSlot(torso)), keep);

            if (torso == 0 && _entity.Part(ModularCentipedeBody.Head) != ItemType.Empty)
            {
                ClimberPartClones.AttachPart(holder, _entity.Part(ModularCentipedeBody.Head), keep);
                clone.Head = bones["mixamorig:Head"];
                clone.HeadRestRotation = R(clone.Head);
                keep.Add("mixamorig:Head");
            }

            keep.Add("mixamorig:Hips");
            ClimberPartClones.Prune(armature, bones, keep);
            _torsos.Add(clone);
        }

        void BuildSocket(GameObject armaturePrefab, int torso, int socket, ItemType part)
        {
            // A part with no registry slot (negative) gets no clone, so that limb is not drawn.
            var slot = ClimberPartRegistry.SlotOf(part);
            if (slot < 0)
                return;

            var holder = new GameObject($"Socket{torso}_{socket}").transform;
            holder.SetParent(_root.transform, false);
            var armature = ClimberPartClones.InstantiateArmature(armaturePrefab, holder);
            var bones = ClimberPartClones.BoneTable(armature);

            var clone = new SocketClone
            {
                Torso = torso,
                Socket = socket,
                Limb = ModularCentipedeBody.EffectorIndex(torso, socket),
                Holder = holder,
                Def = _entity.LimbDefinition(part),
                IsArm = ClimberPartRegistry.IsArmSlot(slot)
            };
            // Capture runs while the bones still sit in the armature hierarchy, so its rest
            // rotations and lengths come from the armature's rest pose.
            clone.Chain.Capture(bones, ClimberArmature.UpperBone(slot), ClimberArmature.LowerBone(slot),
                ClimberArmature.EndBone(slot), armature);
            clone.UpperRestLocal = armature.InverseTransformPoint(clone.Chain.Upper.position);
            clone.EndRestLocal = Quaternion.Inverse(clone.Chain.Lower.rotation) * clone.Chain.End.rotation;

            // An arm records its hand's flat frame and palm direction relative
            // to the end bone, so Pose can blend the hand toward lying flat.
            if (clone.IsArm)
            {
                // Registry slot 2 maps to hand side 0; any other arm slot maps to side 1.
                var side = slot == 2 ? 0 : 1;
                var endRot = Quaternion.Inverse(armature.rotation) * clone.Chain.End.rotation;
                ClimberArmature.HandGeometry(side, bones, clone.Chain.End,
                    t => armature.InverseTransformPoint(t.position), out var forward, out _, out var palm);
                // FlatLocal maps a LookRotation(forward, palm) hand frame back to the end bone
                // rotation, so Pose can multiply a live flat frame by it.
                clone.FlatLocal = Quaternion.Inverse(Quaternion.LookRotation(forward, palm)) * endRot;
                // Palm direction in the end bone's local space; Pose rotates it by faceEnd to get
                // the current palm.
                clone.PalmLocal = Quaternion.Inverse(endRot) * palm;
            }

            var keep = new HashSet<string>();
            ClimberPartClones.AttachPart(holder, part, keep);
            keep.Add(ClimberArmature.UpperBone(slot));
            keep.Add(ClimberArmature.LowerBone(slot));
            keep.Add(ClimberArmature.EndBone(slot));
            // Reparents the chain bones to the holder with world pose kept, so Pose can write each
            // one without its parent's transform interfering.
            clone.Chain.Detach(holder);
            clone.Chain.DetachEnd(holder);
            ClimberPartClones.Prune(armature, bones, keep);
            _sockets.Add(clone);
        }

        public void Destroy()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
        }
    }

    /// <summary>
    /// One ragdoll's starting pose and parts, worked out before the entity is
    /// built.
    /// </summary>
    public sealed class ModularRagdollSeed
    {
        /// <summary>
        /// Parts and Stacks are indexed by body slot, torso arrays by torso (up to MaxTorsos), and
        /// limb arrays by EffectorIndex (up to MaxLimbs).
        /// </summary>
        public ModularRagdollLayout Layout;
        public int Torsos;
        public readonly ItemType[] Parts = new ItemType[ModularCentipedeBody.SlotCount];
        public readonly ItemStack[] Stacks = new ItemStack[ModularCentipedeBody.SlotCount];
        public readonly Vector3[] TorsoPosition = new Vector3[ModularCentipedeBody.MaxTorsos];
        public readonly Quaternion[] TorsoRotation = new Quaternion[ModularCentipedeBody.MaxTorsos];
        public Quaternion HeadRotation = Quaternion.identity;
        public readonly Quaternion[] UpperRotation = new Quaternion[ModularCentipedeBody.MaxLimbs];
        public readonly Quaternion[] LowerRotation = new Quaternion[ModularCentipedeBody.MaxLimbs];
        public Vector3 Velocity;
        public LiteEntitySystem.EntitySharedReference Inventory;
        public GameType Game;

        // A limb segment's rest direction is straight down from its joint.
        public static Quaternion SegmentRotation(Vector3 from, Vector3 to) =>
            Quaternion.FromToRotation(Vector3.down, (to - from).normalized);

        /// <summary>
        /// Stores each segment as the rotation taking straight down onto it. A joint at the origin
        /// and an elbow at (1,0,0) give a rotation turning down onto +x.
        /// </summary>
        public void SetLimb(int limb, Vector3 joint, Vector3 elbow, Vector3 end)
        {
            UpperRotation[limb] = SegmentRotation(joint, elbow);
            LowerRotation[limb] = SegmentRotation(elbow, end);
        }
    }

    /// <summary>
    /// Two bones hanging on one joint, plus the end bone, looked up by name and
    /// posed from a caller-given elbow and target.
    /// </summary>
    public sealed class LimbBoneChain
    {
        public Transform Upper;
        public Transform Lower;
        public Transform End;
        public Quaternion LowerRestFrame;
        public Quaternion LowerRestRotation;
        /// <summary>
        /// Rest frame of the upper segment and the bone's rest rotation. Pose keeps the bone's
        /// rotation relative to that frame as the segment turns.
        /// </summary>
        Quaternion _upperRestFrame;
        Quaternion _upperRestRotation;
        Vector3 _upperScaleAxis;
        Vector3 _lowerScaleAxis;
        /// <summary>
        /// Lower-to-end distance at rest, used to place a detached end bone.
        /// </summary>
        float _lowerRestLength;
        bool _endDetached;

        /// <summary>
        /// The Dictionary indexer throws if any of the three names is absent from the bone table.
        /// </summary>
        public void Capture(Dictionary<string, Transform> bones, string upperName, string lowerName,
            string endName, Transform armature)
        {
            Vector3 P(Transform t) => armature.InverseTransformPoint(t.position);
            Quaternion R(Transform t) => Quaternion.Inverse(armature.rotation) * t.rotation;

            Upper = bones[upperName];
            Lower = bones[lowerName];
            End = bones[endName];
            _upperRestRotation = R(Upper);
            LowerRestRotation = R(Lower);
            _upperRestFrame = ClimberPose.SegmentRotation(Vector3.forward, (P(Lower) - P(Upper)).normalized);
            LowerRestFrame = ClimberPose.SegmentRotation(Vector3.forward, (P(End) - P(Lower)).normalized);

            // Stretch each bone along ITS OWN long axis: mixamo bones are not
            // all aimed the same way, so "along Y" would squash a hand.
            _upperScaleAxis = DominantAxis(Upper.InverseTransformDirection(Lower.position - Upper.position));
            _lowerScaleAxis = DominantAxis(Lower.InverseTransformDirection(End.position - Lower.position));
            _lowerRestLength = (P(End) - P(Lower)).magnitude;
        }

        /// <summary>
        /// After this the upper and lower bones are siblings, so Pose must set the lower bone's
        /// position itself.
        /// </summary>
        public void Detach(Transform root)
        {
            Upper.SetParent(root, true);
            Lower.SetParent(root, true);
        }

        /// <summary>
        /// Detaches the end bone too, so Pose places it along the lower
        /// segment at the bone's rest length.
        /// </summary>
        public void DetachEnd(Transform root)
        {
            End.SetParent(root, true);
            _endDetached = true;
        }

        /// <summary>
        /// The caller places Upper.position first. Stretch 1.2 along an up axis gives a local scale
        /// of (1, 1.2, 1).
        /// </summary>
        public void Pose(Vector3 target, Vector3 elbow, float stretch, Vector3 hinge, float frontSign)
        {
            Upper.localScale = Vector3.one + _upperScaleAxis * (stretch - 1f);
            Lower.localScale = Vector3.one + _lowerScaleAxis * (stretch - 1f);

            var shoulder = Upper.position;
            var dir = (target - shoulder).normalized;
            // The part of the elbow offset perpendicular to the shoulder-target line. It fixes
            // which way both segments face.
            var bend = Vector3.ProjectOnPlane(elbow - shoulder, dir);
            Upper.rotation = SegmentRotation((elbow - shoulder).normalized, bend, hinge, frontSign)
                             * Quaternion.Inverse(_upperRestFrame) * _upperRestRotation;
            Lower.SetPositionAndRotation(elbow, SegmentRotation((target - elbow).normalized, bend, hinge, frontSign)
                                                * Quaternion.Inverse(LowerRestFrame) * LowerRestRotation);
            if (_endDetached)
                End.position = elbow + (target - elbow).normalized * (_lowerRestLength * stretch);
        }

        // Uses the bend as the front direction, signed per limb; with no
        // usable bend it falls back to the direction crossed with the hinge.
        public static Quaternion SegmentRotation(Vector3 dir, Vector3 bend, Vector3 hinge, float frontSign)
        {
            // The fallback applies when the bend is shorter than 0.01 (squared 1e-4), as on a
            // straight limb with the elbow on the line.
            var fallback = Vector3.Cross(dir, hinge);
            return ClimberPose.SegmentRotation(bend.sqrMagnitude > 1e-4f ? bend * frontSign : fallback, dir);
        }

        // The largest LOCAL component picks the axis.
        static Vector3 DominantAxis(Vector3 local)
        {
            // Ties go to X, then Y.
            var x = Mathf.Abs(local.x);
            var y = Mathf.Abs(local.y);
            var z = Mathf.Abs(local.z);
            if (x >= y && x >= z)
                return Vector3.right;
            return y >= z ? Vector3.up : Vector3.forward;
        }
    }

    /// <summary>
    /// Looping tearing sound, one source per channel, placed at that channel's
    /// position and played at a volume that follows its tension.
    /// </summary>
    public sealed class LimbTearAudio
    {
        /// <summary>
        /// Full tension maps to a volume of 0.9.
        /// </summary>
        const float TearVolume = 0.9f;
        /// <summary>
        /// Volume smoothing rate: at 60 fps each frame moves about 1 - e^-0.1 ≈ 9.5% of the way.
        /// </summary>
        const float SmoothingPerSecond = 6f;

        /// <summary>
        /// Shared by all instances. It loads synchronously on first use, blocking until the load
        /// completes.
        /// </summary>
        static AudioClip _clip;

        readonly GameType _game;
        readonly Transform _parent;
        readonly System.Func<int, float> _tension;
        readonly System.Func<int, Vector3> _position;
        readonly AudioSource[] _sources;

        public LimbTearAudio(GameType game, Transform parent, int channels,
            System.Func<int, float> tension, System.Func<int, Vector3> position)
        {
            _game = game;
            _parent = parent;
            _tension = tension;
            _position = position;
            _sources = new AudioSource[channels];
        }

        static AudioClip Clip()
        {
            if (_clip == null)
                _clip = UnityEngine.AddressableAssets.Addressables
                    .LoadAssetAsync<AudioClip>(AddressableNames.ToPath(AddressableName.Climber__Audio__LimbTearingLoop))
                    .WaitForCompletion();
            return _clip;
        }

        /// <summary>
        /// Sources are created only when a channel first needs sound. A failed creation ends this
        /// update and retries on the next. Sources keep playing at near-zero volume rather than
        /// stopping.
        /// </summary>
        public void Update(float dt)
        {
            for (var i = 0; i < _sources.Length; i++)
            {
                var target = _tension(i) * TearVolume;
                var source = _sources[i];
                if (source == null)
                {
                    if (target <= 0f)
                        continue;
                    source = _sources[i] = MakeSource(i);
                    if (source == null)
                        return;
                }

                if (source.outputAudioMixerGroup == null)
                    source.outputAudioMixerGroup = AudioEventManager.GroupFor(_game, AudioCategory.Sfx);
                // Position updates only while the target is positive, so a fading sound stays
                // where the tension last was.
                if (target > 0f)
                    source.transform.position = _position(i);
                source.volume = Mathf.Lerp(source.volume, target,
                    1f - Mathf.Exp(-SmoothingPerSecond * dt));
            }
        }

        /// <summary>
        /// Returns null when the clip failed to load or the parent is gone. The source is 3D with
        /// linear rolloff from 1 to 15 and no doppler, and starts playing silent.
        /// </summary>
        AudioSource MakeSource(int channel)
        {
            var clip = Clip();
            if (clip == null || _parent == null)
                return null;

            var holder = new GameObject($"TearAudio{channel}");
            holder.transform.SetParent(_parent, false);
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 15f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = AudioEventManager.GroupFor(_game, AudioCategory.Sfx);
            source.volume = 0f;
            source.Play();
            return source;
        }

        /// <summary>
        /// Destroys each source's GameObject and clears its entry, so a later Update would create
        /// new sources on demand.
        /// </summary>
        public void Destroy()
        {
            for (var i = 0; i < _sources.Length; i++)
            {
                if (_sources[i] != null)
                    Object.Destroy(_sources[i].gameObject);
                _sources[i] = null;
            }
        }
    }
}
