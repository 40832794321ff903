/*
 * Builds a climber's skinned body and poses it every frame from the pawn's state. Rebuild
 * instantiates the armature prefab and the visuals for the six equipped body parts, then records
 * each bone's rest rotations and offsets, which the posing code reads later. Pose rebuilds again
 * whenever the parts change, then fills the pose inputs from the pawn, smooths the feet, and
 * solves through ClimberPose. ApplyPose, PoseHands and PlaceHeldItem write the result onto the
 * bones, and the servo and grip sounds are driven from those posed rotations. Portrait rigs skip
 * audio and first-person materials and pose once, standing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using LiteEntitySystem;

namespace Code.Shared.Climber
{
    /// <summary>Builds the climber's skinned body from the armature prefab and the equipped part visuals, and poses it every frame from the pawn's body and hold inputs.</summary>
    public class ClimberRig
    {
        /// <summary>
        /// The pawn supplies equipped parts, pose inputs, limb attachment and audio context; the
        /// rig never changes it.
        /// </summary>
        private readonly ClimberPawn _pawn;
        /// <summary>
        /// In portrait mode the hands snap instead of blending, no held item or audio is set up,
        /// and the first-person material swap is skipped.
        /// </summary>
        private readonly bool _portrait;
        /// <summary>
        /// Holds every built object; null before the first build or when the armature prefab failed
        /// to load, and Pose does nothing while it is null.
        /// </summary>
        private GameObject _root;
        private Transform _hipsBone;
        /// <summary>
        /// Offset of the hips from the midpoint of the four limb root joints, in armature space, so
        /// the hips can be placed relative to the solved torso centre.
        /// </summary>
        private Vector3 _hipsRestOffset;
        private Quaternion _hipsRestRotation;
        private Transform _headBone;
        private Quaternion _headRestRotation;
        private Transform _chestBone;
        private Quaternion _chestRestRotation;
        private readonly Transform[] _spineBones = new Transform[3];
        /// <summary>
        /// The first array is armature-space rest rotations, used when the torso is posed; the
        /// second is local rest rotations, restored when it is not.
        /// </summary>
        private readonly Quaternion[] _spineRestRotation = new Quaternion[3], _spineRestLocal = new Quaternion[3];
        private readonly Transform[] _clavicles = new Transform[2];
        private readonly Quaternion[] _clavicleRestRotation = new Quaternion[2], _clavicleRestLocal = new Quaternion[2];
        private readonly Transform[] _holdSockets = new Transform[2];
        private readonly Transform[] _footBones = new Transform[2];
        private readonly Quaternion[] _footRestLocal = new Quaternion[2];
        private readonly Transform[] _handBones = new Transform[2];
        /// <summary>
        /// Per hand: rest rotation relative to the forearm, rest rotation in armature space, and
        /// the rest frame built from finger and back-of-hand directions; together they map a grip
        /// frame onto the wrist bone.
        /// </summary>
        private readonly Quaternion[] _handRestLocal = new Quaternion[2], _handRestRotation = new Quaternion[2], _handRestFrame = new Quaternion[2];
        /// <summary>
        /// One finger joint: rest local rotation, curl axis in its own local frame, and full-curl
        /// angle scaled by the hand's curl amount.
        /// </summary>
        private struct FingerJoint { public Transform Bone; public Quaternion RestLocal; public Vector3 AxisLocal; public float CurlDegrees; }
        private readonly List<FingerJoint>[] _fingers = { new List<FingerJoint>(), new List<FingerJoint>() };
        /// <summary>
        /// Smoothed 0..1 weights per hand, carried between frames; grip blends free toward
        /// gripping, flat blends toward a level planted hand.
        /// </summary>
        private readonly float[] _gripBlend = new float[2];
        private readonly float[] _flatBlend = new float[2];
        private const float GripBlendPerSecond = 12f;
        /// <summary>
        /// Curl fractions of each joint's CurlDegrees: 0.3 relaxed, 1 fist when running, 0.85 while
        /// gripping.
        /// </summary>
        private const float RelaxedCurl = 0.3f, FistCurl = 1f, GripCurl = 0.85f;
        // Finger order: Index, Middle, Ring, Pinky, Thumb.
        private static readonly string[] FingerNames = { "Index", "Middle", "Ring", "Pinky", "Thumb" };
        /// <summary>
        /// Full-curl degrees for finger joints 1, 2 and 3 in order; thumb joints use the next
        /// array.
        /// </summary>
        private static readonly float[] FingerCurlDegrees = { 85f, 95f, 60f };
        private static readonly float[] ThumbCurlDegrees = { 30f, 40f, 30f };
        private readonly ClimberPose.BodyPose _pose = new ClimberPose.BodyPose();
        /// <summary>
        /// Kept as a field because PoseHands reads TorsoY and MoveDir after Pose has filled it.
        /// </summary>
        private ClimberPose.BodyInputs _inputs;
        /// <summary>
        /// Indexes 0 and 1 are the left and right arm, 2 and 3 the left and right leg, matching the
        /// side index of hands and feet.
        /// </summary>
        private readonly LimbBoneChain[] _limbs = new LimbBoneChain[4]; // 0-1 arms, 2-3 legs
        private readonly bool[] _limbPresent = new bool[4];
        /// <summary>
        /// False until the first Rebuild, so ConfigChanged forces one build even when every part
        /// slot compares equal.
        /// </summary>
        private bool _builtOnce;
        /// <summary>
        /// The six body-part values the current skeleton was built from, compared each frame
        /// against the pawn's current parts.
        /// </summary>
        private readonly ItemType[] _builtParts = new ItemType[6];
        // Shader properties copied into the `Climber/FirstPersonBody` materials.
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int FirstPersonViewId = Shader.PropertyToID("_FirstPersonView");
        /// <summary>
        /// Caches one adapted material per source material across rebuilds; only Destroy releases
        /// these.
        /// </summary>
        private readonly Dictionary<Material, Material> _firstPersonMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Mesh clones owned by the current rig, destroyed on every rebuild and in Destroy.
        /// </summary>
        private readonly List<Mesh> _firstPersonMeshes = new List<Mesh>();
        private AudioSource _servoHead;
        private Quaternion _servoPrevHead;
        /// <summary>
        /// False after each rebuild, so the first servo update records the previous rotations and
        /// makes no sound.
        /// </summary>
        private bool _servoSeeded;
        private readonly AudioSource[] _servoLower = new AudioSource[4];
        private readonly Quaternion[] _servoPrevLower = new Quaternion[4];
        private readonly AudioSource[] _handAudio = new AudioSource[2];
        /// <summary>
        /// Last seen attached state per hand; a sound plays only when the current state differs
        /// from it.
        /// </summary>
        private readonly bool[] _prevAttached = new bool[2];
        /// <summary>
        /// Loaded once on first use and shared by all rigs.
        /// </summary>
        private static AudioClip[] _gripClips;
        private static AudioClip[] _releaseClips;
        private const float HandSoundVolume = 0.8f;
        /// <summary>
        /// Creates an empty chain for each limb; nothing is built until Rebuild is called by Pose,
        /// RefreshStanding or BuildStanding.
        /// </summary>
        public ClimberRig(ClimberPawn pawn, bool portrait = false)
        {
            _pawn = pawn;
            _portrait = portrait;
            for (var i = 0; i < _limbs.Length; i++) _limbs[i] = new LimbBoneChain();
        }

        /// <summary>The climber standing upright at `position`, for the portrait view.</summary>
        public static GameObject BuildStanding(ClimberPawn pawn, Vector3 position)
        {
            // The portrait root carries the rig, and a ClimberPortraitRig component holds the rig
            // object.
            var go = new GameObject("ClimberPortrait");
            go.transform.position = position;
            var rig = new ClimberRig(pawn, portrait: true);
            rig.Rebuild(go.transform);
            // Skips posing when the armature prefab failed to load and no skeleton exists.
            if (rig._root != null) rig.PoseStanding();
            go.AddComponent<ClimberPortraitRig>().Rig = rig;
            return go;
        }

        /// <summary>Rebuild only when the equipped parts changed; `true` when the skeleton was replaced.</summary>
        public bool RefreshStanding(Transform parent)
        {
            // Unchanged parts leave the existing skeleton and pose in place.
            if (!ConfigChanged()) return false;
            Rebuild(parent);
            if (_root != null) PoseStanding();
            return true;
        }
        /// <summary>
        /// Runs after the first scene load and subscribes for the rest of the session, setting the
        /// global first-person flag before each camera renders.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallCameraGates()
        => RenderPipelineManager.beginCameraRendering += (_, camera) => Shader.SetGlobalFloat(FirstPersonViewId, camera == PersistentCameraController.Camera ? 1f : 0f);

        /// <summary>
        /// Per-frame entry point; it rebuilds under the core object when the parts changed, and the
        /// order matters: inputs are filled before feet are smoothed, both before the solve, and
        /// servos read bone rotations only after the pose is written.
        /// </summary>
        public void Pose()
        {
            // Without a core object there is no parent to build under, so nothing is posed this
            // frame.
            if (_pawn.CoreAddressable.GameObject == null) return;
            if (ConfigChanged()) Rebuild(_pawn.CoreAddressable.GameObject.transform);
            if (_root == null) return;
            _pawn.FillBodyInputs(ref _inputs, true);
            _pawn.FillHoldInputs(ref _inputs, true);
            SmoothFeet();
            ClimberPose.Solve(_inputs, _pose);
            ApplyPose(_pose, _inputs);
            // Idle bob: +1cm at the top of a 4s cycle while standing still, gone by 0.5m/s — pelvis only, feet stay planted.
            var horizontalSpeed = new Vector3(_inputs.Velocity.x, 0f, _inputs.Velocity.z).magnitude;
            // At 0.25 m/s horizontal speed idleBlend is 1 - 0.5 = 0.5, so the bob swings by at
            // most 0.5 cm.
            var idleBlend = 1f - Mathf.Clamp01(horizontalSpeed / 0.5f);
            // Sin of PI/2 times time repeats every 4 seconds, and the offset goes below rest as
            // far as above; it runs after ApplyPose, so only the hips move.
            if (idleBlend > 0f) _hipsBone.position += Vector3.up * (0.01f * idleBlend * Mathf.Sin(Mathf.PI / 2f * Time.time));
            UpdateJointServos();
            UpdateHandSounds();
        }

        // Exponential smoother on top of the tick-rate IK targets; a jump beyond the snap distance resets it.
        private readonly Vector3[] _footSmoothed = new Vector3[2];
        /// <summary>
        /// False until a foot has had its first target, so the first frame snaps instead of
        /// blending from zero.
        /// </summary>
        private readonly bool[] _footSmoothValid = new bool[2];
        private const float FootSmoothingPerSecond = 20f;
        private const float FootSnapDistance = 1.5f;
        private const float FootFlatHeight = 0.06f;
        private void SmoothFeet()
        {
            // Frame-rate independent blend factor: at 60 fps, 1 - exp(-20/60) is about 0.28 of the
            // remaining gap each frame.
            var alpha = 1f - Mathf.Exp(-FootSmoothingPerSecond * Time.deltaTime);
            for (var side = 0; side < 2; side++)
            {
                var target = side == 0 ? _inputs.FootLeft : _inputs.FootRight;
                // A first frame, or a target more than 1.5 m away from the smoothed value, snaps
                // at once so large moves do not slide across the scene.
                if (!_footSmoothValid[side] || (target - _footSmoothed[side]).magnitude > FootSnapDistance)
                {
                    _footSmoothed[side] = target;
                    _footSmoothValid[side] = true;
                }
                else _footSmoothed[side] = Vector3.Lerp(_footSmoothed[side], target, alpha);
                // The smoothed value overwrites the input, so the solver and ApplyPose both see
                // the smoothed foot.
                if (side == 0) _inputs.FootLeft = _footSmoothed[side];
                else _inputs.FootRight = _footSmoothed[side];
            }
        }

        private static AudioClip LoadClip(AddressableName name)
            => Addressables.LoadAssetAsync<AudioClip>(AddressableNames.ToPath(name)).WaitForCompletion();

        /// <summary>
        /// Picks one of three grip clips at random; the array is filled only on first use.
        /// </summary>
        private static AudioClip[] GripClips()
            => _gripClips ?? (_gripClips = new[] { LoadClip(AddressableName.Climber__Audio__Grip1), LoadClip(AddressableName.Climber__Audio__Grip2), LoadClip(AddressableName.Climber__Audio__Grip3) });

        private static AudioClip[] ReleaseClips()
            => _releaseClips ?? (_releaseClips = new[] { LoadClip(AddressableName.Climber__Audio__Release1), LoadClip(AddressableName.Climber__Audio__Release2), LoadClip(AddressableName.Climber__Audio__Release3) });

        // One grip or release sound per hand whenever its attached state flips.
        private void UpdateHandSounds()
        {
            for (var side = 0; side < 2; side++)
            {
                // Side 0 and 1 are the two hands, the same indexes as the arm limbs.
                var attached = _pawn.LimbAttached(side);
                if (attached == _prevAttached[side]) continue;
                // The state is recorded before the source check, so a hand without a source does
                // not replay a stale change later.
                _prevAttached[side] = attached;
                var source = _handAudio[side];
                if (source == null) continue;
                // Fills in the mixer group if it is missing on an existing source.
                if (source.outputAudioMixerGroup == null) source.outputAudioMixerGroup = AudioEventManager.GroupFor(_pawn.GameType, AudioCategory.Sfx);
                var clips = attached ? GripClips() : ReleaseClips();
                // Random.Range with int bounds excludes the upper bound, so every index is valid.
                var clip = clips[Random.Range(0, clips.Length)];
                if (clip != null) source.PlayOneShot(clip, HandSoundVolume);
            }
        }

        /// <summary>
        /// A fully 3D, Doppler-free source with linear falloff from 1 m to 15 m, placed on the
        /// given bone and routed to the pawn's SFX mixer group.
        /// </summary>
        private AudioSource MakeOneShotSource(Transform bone)
        {
            var source = bone.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 15f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = AudioEventManager.GroupFor(_pawn.GameType, AudioCategory.Sfx);
            return source;
        }

        // Head rotation relative to the rig root, elbows and knees relative to their upper bone; the first frame after a rebuild only seeds them.
        private void UpdateJointServos()
        {
            var dt = Time.deltaTime;
            // A paused or zero-length frame gives no rotation rate, so servos are left alone.
            if (dt <= 0f) return;
            // Taking the head relative to the rig root keeps whole-body turning out of the head
            // servo.
            var rootInverse = Quaternion.Inverse(_root.transform.rotation);
            if (!_servoSeeded)
            {
                _servoPrevHead = rootInverse * _headBone.rotation;
                for (var i = 0; i < 4; i++)
                    _servoPrevLower[i] = Quaternion.Inverse(_limbs[i].Upper.rotation) * _limbs[i].Lower.rotation;
                _servoSeeded = true;
                return;
            }
            ClimberServoAudio.DriveServo(_servoHead, ref _servoPrevHead, rootInverse * _headBone.rotation, dt, 1.15f, true, _pawn.GameType);
            // Arm servos count as loaded while a hand is attached, an item is held, or the pawn
            // has no legs; leg servos are always loaded.
            var armsLoaded = _pawn.LimbAttached(0) || _pawn.LimbAttached(1) || _pawn.Holding || !_pawn.HasLegs;
            for (var i = 0; i < 4; i++)
                ClimberServoAudio.DriveServo(_servoLower[i], ref _servoPrevLower[i], Quaternion.Inverse(_limbs[i].Upper.rotation) * _limbs[i].Lower.rotation,
                    dt, 1.3f, i >= 2 || armsLoaded, _pawn.GameType);
        }

        /// <summary>
        /// Writes the solved pose onto the bones: hips, chest, spine and clavicles, then the head,
        /// limb chains, hands, held item and feet; the limbs come before the hands because the hand
        /// rotation reads the posed forearm.
        /// </summary>
        private void ApplyPose(ClimberPose.BodyPose pose, in ClimberPose.BodyInputs inputs)
        {
            // Hips at the torso centre plus the rest offset captured on rebuild.
            _hipsBone.SetPositionAndRotation(pose.TorsoCenter + pose.TorsoRotation * _hipsRestOffset, pose.TorsoRotation * _hipsRestRotation);
            if (_chestBone != null) _chestBone.rotation = pose.ChestRotation * _chestRestRotation;
            // The spine and clavicles are posed only when the solver reports a posed torso.
            if (pose.TorsoPosed)
            {
                for (var i = 0; i < _spineBones.Length; i++)
                    if (_spineBones[i] != null) _spineBones[i].rotation = pose.SpineRotation[i] * _spineRestRotation[i];
                for (var shoulder = 0; shoulder < 2; shoulder++)
                    if (_clavicles[shoulder] != null) _clavicles[shoulder].rotation = pose.ClavicleRotation[shoulder] * _clavicleRestRotation[shoulder];
            }
            else
            {
                // Restore the rest rotations the torso pose wrote on earlier frames.
                for (var i = 0; i < _spineBones.Length - 1; i++)
                    if (_spineBones[i] != null) _spineBones[i].localRotation = _spineRestLocal[i];
                for (var shoulder = 0; shoulder < 2; shoulder++)
                    if (_clavicles[shoulder] != null) _clavicles[shoulder].localRotation = _clavicleRestLocal[shoulder];
                if (_chestBone != null) _chestBone.rotation = pose.ChestRotation * _chestRestRotation;
            }
            _headBone.rotation = pose.HeadRotation * _headRestRotation;
            // The torso's right axis is the bend plane normal for the legs and the pitch axis for
            // the feet.
            var shoulderPlane = pose.TorsoRotation * Vector3.right;
            for (var i = 0; i < 4; i++)
            {
                // The chain root is placed at the solved joint before the chain is posed toward
                // its target and elbow.
                _limbs[i].Upper.position = pose.Joint[i];
                var isArm = i < 2;
                // Arms use the chest's right axis and legs the torso's; the last argument differs
                // in sign between arms and legs.
                _limbs[i].Pose(pose.Target[i], pose.Elbow[i], pose.Stretch[i],
                    isArm ? pose.ChestRotation * Vector3.right : shoulderPlane, isArm ? -1f : 1f);
            }
            // A zero dt makes the portrait hands snap straight to their target blend.
            PoseHands(_portrait ? 0f : Time.deltaTime);
            if (!_portrait)
                PlaceHeldItem();
            for (var side = 0; side < 2; side++)
            {
                if (_footBones[side] == null) continue;
                var legIndex = 2 + side;
                // Rest foot orientation for a shin pointing straight down: the vertical segment
                // rotation with the lower leg's rest frame undone, then the lower leg rest
                // rotation and the foot's rest rotation relative to the shin.
                var restWorld = LimbBoneChain.SegmentRotation(Vector3.down, Vector3.zero, shoulderPlane, 1f)
                              * Quaternion.Inverse(_limbs[legIndex].LowerRestFrame) * _limbs[legIndex].LowerRestRotation * _footRestLocal[side];
                // The other choice follows the shin's current rotation, pitched by the solver's
                // foot angle about the torso's right axis.
                var releasedWorld = Quaternion.AngleAxis(pose.FootPitchDegrees[side], shoulderPlane) * (_limbs[legIndex].Lower.rotation * _footRestLocal[side]);
                var heelHeight = inputs.Foot(side).y - inputs.BaseWorld.y;
                // Heel at base height gives 0 and keeps the rest orientation; a heel 3 cm up gives
                // 0.5, and from 6 cm up, or when Airborne is 1, the foot fully follows the shin.
                var flat = Mathf.Max(Mathf.Clamp01(heelHeight / FootFlatHeight), Mathf.Clamp01(inputs.Airborne));
                // Feet yaw outward with the crouch, around the pelvis-local vertical.
                var yawLead = Quaternion.AngleAxis((side == 0 ? -1f : 1f) * ClimberPose.CrouchToeOutDegrees * ClimberPose.CrouchFraction(inputs.TorsoY),
                                                   pose.TorsoRotation * Vector3.up);
                // The yaw is applied last, so the toe-out turns the foot whichever blend is
                // chosen.
                _footBones[side].rotation = yawLead * Quaternion.Slerp(restWorld, releasedWorld, flat);
            }
        }

        // Moves the held item's holder onto the holding hand's socket; the left hand mirrors it.
        private void PlaceHeldItem()
        {
            // Only ClimberHeldItemRig holders are placed; any other rig type, or no item, leaves
            // the held item alone.
            var heldRig = _pawn.HeldItemRig as ClimberHeldItemRig;
            if (heldRig == null || heldRig.Item == null) return;
            var hand = _pawn.HoldHand;
            var socket = _holdSockets[hand];
            if (socket == null) return;
            var holder = heldRig.HolderTransform;
            holder.SetPositionAndRotation(socket.position, socket.rotation);
            // Hand 0 flips the holder's x scale to mirror the item into the other hand.
            holder.localScale = hand == 0 ? new Vector3(-1f, 1f, 1f) : Vector3.one;
            // Runs after the holder reaches the socket so the item's grip point is aligned with
            // the final hand position.
            HeldItemPlacement.AlignItemToHand(heldRig.Item, heldRig.GripPoint);
        }

        private void PoseStanding()
        {
            // Inputs for a still, grounded body with no attachments at standing torso height, with
            // limbs present as built.
            var inputs = new ClimberPose.BodyInputs
            {
                BaseWorld = _root.transform.position, Yaw = _root.transform.rotation, Velocity = Vector3.zero, LookPitch = 0f, TorsoY = ClimberPartRegistry.TorsoCenterStanding,
                PelvisOffset = 0f, LeanAccel = Vector3.zero, MoveDir = Vector3.zero, Grounded = true, AttachedFlags = 0, LatchedLimb = -1,
                ArmLeft = _limbPresent[0], ArmRight = _limbPresent[1], LegLeft = _limbPresent[2], LegRight = _limbPresent[3]
            };
            // Feet at their stance positions under the body.
            inputs.FootLeft = inputs.BaseWorld + inputs.Yaw * ClimberPose.StanceFootLocal(0, inputs.TorsoY, 0f);
            inputs.FootRight = inputs.BaseWorld + inputs.Yaw * ClimberPose.StanceFootLocal(1, inputs.TorsoY, 0f);
            // Solves and applies once; a portrait stays in this pose until RefreshStanding
            // rebuilds it.
            ClimberPose.Solve(inputs, _pose);
            ApplyPose(_pose, inputs);
        }

        // Captures the wrist's rest rotations and, per finger joint, the curl axis in the joint's local frame. `P` and `R` give armature-space position and rotation.
        private void CaptureHand(int hand, Dictionary<string, Transform> bones, Transform wrist, Transform forearm, System.Func<Transform, Vector3> P, System.Func<Transform, Quaternion> R)
        {
            // Looks up a finger bone by hand, finger name and joint number in the armature's bone
            // map.
            Transform Finger(string finger, int joint) => ClimberArmature.FingerBone(bones, hand, finger, joint);
            _handBones[hand] = wrist;
            // Rest rotation of the wrist relative to the forearm, used to make a free hand follow
            // the forearm.
            _handRestLocal[hand] = Quaternion.Inverse(R(forearm)) * R(wrist);
            _handRestRotation[hand] = R(wrist);
            _fingers[hand].Clear();
            ClimberArmature.HandGeometry(hand, bones, wrist, P, out var fingerTip, out var knuckleTip, out var backOfHand);
            // The hand's rest frame points forward along the fingers with the back of the hand up;
            // PoseHands maps this frame onto the grip frame.
            _handRestFrame[hand] = Quaternion.LookRotation(fingerTip, backOfHand);
            foreach (var finger in FingerNames)
            {
                var curlDegrees = finger == "Thumb" ? ThumbCurlDegrees : FingerCurlDegrees;
                // The thumb uses the direction from the knuckle to the back of the hand as its
                // bend reference; the fingers use the back of the hand alone.
                var knuckleDirection = finger == "Thumb" ? (backOfHand - knuckleTip).normalized : backOfHand;
                for (var joint = 1; joint <= 3; joint++)
                {
                    var bone = Finger(finger, joint);
                    // Joint 3 needs a joint-4 bone as its child, so a finger with fewer bones
                    // records fewer joints.
                    var child = Finger(finger, joint + 1);
                    if (bone == null || child == null) continue;
                    // Curl axis: the segment direction crossed with the knuckle direction.
                    var segment = (P(child) - P(bone)).normalized;
                    var worldAxis = Vector3.Cross(segment, knuckleDirection);
                    // A segment nearly parallel to the knuckle direction gives no usable axis, so
                    // that joint is left uncurled.
                    if (worldAxis.sqrMagnitude < 1e-6f) continue;
                    worldAxis.Normalize();
                    // The axis is stored in the bone's local frame so the curl can be applied
                    // after the rest local rotation.
                    _fingers[hand].Add(new FingerJoint { Bone = bone, RestLocal = bone.localRotation, AxisLocal = Quaternion.Inverse(R(bone)) * worldAxis, CurlDegrees = curlDegrees[joint - 1] });
                }
            }
        }

        // Hands turn toward the grip frame while posed or attached, and lie flat while planted for hand-walking; both blends are smoothed over time.
        private void PoseHands(float dt)
        {
            var torsoYaw = _root.transform.rotation;
            // At 60 fps, 1 - exp(-12/60) is about 0.18 per frame; a negative dt is clamped to 0.
            var blend = 1f - Mathf.Exp(-GripBlendPerSecond * Mathf.Max(dt, 0f));
            for (var hand = 0; hand < 2; hand++)
            {
                var wrist = _handBones[hand];
                if (wrist == null) continue;
                var posed = _pose.HandPosed[hand];
                // A hand grips when the solver posed it or, outside portraits, when the pawn
                // reports it attached.
                var gripping = posed || (!_portrait && _pawn.LimbAttached(hand));
                // Planted while hand-walking.
                var flat = !_portrait && _pawn.HandWalking && _pawn.HandPlanted(hand);
                // With dt of 0 the factor is 1, so the blends jump to their targets instead of
                // freezing.
                _gripBlend[hand] = Mathf.Lerp(_gripBlend[hand], gripping ? 1f : 0f, dt > 0f ? blend : 1f);
                _flatBlend[hand] = Mathf.Lerp(_flatBlend[hand], flat ? 1f : 0f, dt > 0f ? blend : 1f);
                var grip = _gripBlend[hand];
                // Free hand follows the forearm; gripping hand takes the posed rotation, otherwise the pawn's grip frame.
                var freeRotation = _limbs[hand].Lower.rotation * _handRestLocal[hand];
                // A solver-posed hand takes the solver's rotation; otherwise the pawn's grip frame
                // replaces the yaw-rotated rest frame while keeping the wrist's rest rotation
                // relative to that frame.
                var gripRotation = posed ? _pose.HandRotation[hand]
                                         : _pawn.GripFrame(hand) * Quaternion.Inverse(torsoYaw * _handRestFrame[hand]) * (torsoYaw * _handRestRotation[hand]);
                // Level grip frame from the yaw-only torso, used for planted hands.
                var levelYaw = ClimberPose.LevelYaw(_pose.TorsoRotation);
                // Same mapping for a frame built from the yaw-only torso's right, world up and
                // forward, so a planted hand lies level however the torso leans.
                var levelGrip = ClimberPose.GripFrame(levelYaw * Vector3.right, Vector3.up, levelYaw * Vector3.forward)
                                * Quaternion.Inverse(torsoYaw * _handRestFrame[hand]) * (torsoYaw * _handRestRotation[hand]);
                // Blends from free toward grip by the grip weight, then from that toward the level
                // grip by the flat weight.
                wrist.rotation = Quaternion.Slerp(Quaternion.Slerp(freeRotation, gripRotation, grip), levelGrip, _flatBlend[hand]);
                // Finger curl: relaxed toward a fist with the run blend, grip curl while gripping, straight while planted.
                var hipHeight = _inputs.TorsoY + ClimberPartRegistry.JointOffsetFromTorso(4).y;
                var run = ClimberPose.RunBlend(ClimberPose.Froude(_inputs.MoveDir.magnitude, hipHeight));
                // With run 0, grip 1 and flat 0 the curl is 0.85, so index joint 1 bends 85 × 0.85
                // = 72.25 degrees; a fully flat hand is straight.
                var curl = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(RelaxedCurl, FistCurl, run), GripCurl, grip), 0f, _flatBlend[hand]);
                foreach (var joint in _fingers[hand])
                    joint.Bone.localRotation = joint.RestLocal * Quaternion.AngleAxis(joint.CurlDegrees * curl, joint.AxisLocal);
            }
        }

        /// <summary>
        /// True before the first build or when any of the six body-part slots differs from the
        /// parts last built.
        /// </summary>
        private bool ConfigChanged()
        {
            if (!_builtOnce) return true;
            for (var i = 0; i < _builtParts.Length; i++)
                if (_builtParts[i] != _pawn.BodyPart(i)) return true;
            return false;
        }

        private void Rebuild(Transform parent)
        {
            // Tears down the old root and its mesh clones before building; the material cache
            // stays.
            if (_root != null) Object.Destroy(_root);
            // The first-person mesh copies belonged to the old renderers.
            foreach (var mesh in _firstPersonMeshes) Object.Destroy(mesh);
            _firstPersonMeshes.Clear();
            // Marked built before loading, so a missing armature is not retried until the parts
            // change.
            _builtOnce = true;
            for (var i = 0; i < _builtParts.Length; i++) _builtParts[i] = _pawn.BodyPart(i);
            _root = new GameObject("ClimberRig");
            _root.transform.SetParent(parent, false);
            var armaturePrefab = AddressableCache.GetAssetSync(AddressableName.Climber__Parts__Armature);
            if (armaturePrefab == null)
            {
                Debug.LogError("[ClimberRig] armature prefab missing — run Tools/Bake Climber Parts");
                Object.Destroy(_root);
                _root = null;
                return;
            }
            var armature = Object.Instantiate(armaturePrefab, _root.transform).transform;
            Vector3 Local(Transform t) => armature.InverseTransformPoint(t.position);
            Quaternion LocalRot(Transform t) => Quaternion.Inverse(armature.rotation) * t.rotation;
            // The Animator is removed so it does not overwrite the bones this rig writes.
            if (armature.TryGetComponent<Animator>(out var rigAnimator)) Object.Destroy(rigAnimator); // baked idles conflict with IK
            armature.name = "Armature";
            armature.localPosition = Vector3.zero;
            armature.localRotation = Quaternion.identity;
            var bones = new Dictionary<string, Transform>();
            // Maps each bone name to its transform, inactive bones included; when names repeat,
            // the later transform wins.
            foreach (var t in armature.GetComponentsInChildren<Transform>(true)) bones[t.name] = t;
            // Hips and head are looked up directly and must exist; spine, chest, clavicle and
            // socket bones may be absent, and then their rest values are identity.
            _hipsBone = bones["mixamorig:Hips"];
            // Hips rest offset from the midpoint of the shoulder and hip joints, in armature space.
            var armRootJointRest = (Local(bones[ClimberArmature.UpperBone(2)]) + Local(bones[ClimberArmature.UpperBone(3)])) * 0.5f;
            var legRootJointRest = (Local(bones[ClimberArmature.UpperBone(4)]) + Local(bones[ClimberArmature.UpperBone(5)])) * 0.5f;
            // The midpoint of the shoulder and hip midpoints; for example, with that point at (0,
            // 1.0, 0) and the hips at (0, 0.95, 0.02), the offset is (0, -0.05, 0.02).
            _hipsRestOffset = Local(_hipsBone) - (armRootJointRest + legRootJointRest) * 0.5f;
            _hipsRestRotation = LocalRot(_hipsBone);
            _headBone = bones["mixamorig:Head"];
            _headRestRotation = LocalRot(_headBone);
            _chestBone = bones.TryGetValue("mixamorig:Spine2", out var chest) ? chest : null;
            _chestRestRotation = _chestBone != null ? LocalRot(_chestBone) : Quaternion.identity;
            var spineNames = new[] { "mixamorig:Spine", "mixamorig:Spine1", "mixamorig:Spine2" };
            for (var i = 0; i < spineNames.Length; i++)
            {
                _spineBones[i] = bones.TryGetValue(spineNames[i], out var bone) ? bone : null;
                _spineRestRotation[i] = _spineBones[i] != null ? LocalRot(_spineBones[i]) : Quaternion.identity;
                _spineRestLocal[i] = _spineBones[i] != null ? _spineBones[i].localRotation : Quaternion.identity;
            }
            for (var shoulder = 0; shoulder < 2; shoulder++)
            {
                _clavicles[shoulder] = bones.TryGetValue(ClimberArmature.Clavicle(shoulder), out var clav) ? clav : null;
                _clavicleRestRotation[shoulder] = _clavicles[shoulder] != null ? LocalRot(_clavicles[shoulder]) : Quaternion.identity;
                _clavicleRestLocal[shoulder] = _clavicles[shoulder] != null ? _clavicles[shoulder].localRotation : Quaternion.identity;
                _holdSockets[shoulder] = bones.TryGetValue(ClimberArmature.HoldSocket(shoulder), out var socket) ? socket : null;
            }
            for (var i = 0; i < 4; i++)
            {
                // Armature slots 2 and 3 are the arms and 4 and 5 the legs, so limb i maps to slot
                // 2 + i.
                var slot = 2 + i; // arms, then legs
                var chain = _limbs[i];
                chain.Capture(bones, ClimberArmature.UpperBone(slot), ClimberArmature.LowerBone(slot), ClimberArmature.EndBone(slot), armature);
                if (i >= 2)
                {
                    _footBones[i - 2] = chain.End;
                    // Foot rest rotation relative to the lower leg, later composed with the shin
                    // rotation in ApplyPose.
                    _footRestLocal[i - 2] = Quaternion.Inverse(LocalRot(chain.Lower)) * LocalRot(chain.End);
                }
                else CaptureHand(i, bones, chain.End, chain.Lower, Local, LocalRot);
                chain.Detach(_root.transform);
                // Limbs with an empty part slot are marked absent, which removes their servo and
                // hand sources and their limb flags in the standing pose.
                _limbPresent[i] = _pawn.LimbPart(i) != ItemType.Empty;
            }
            // Part visuals are attached after the bones are captured and rebound onto the rig
            // root's skeleton.
            for (var i = 0; i < _builtParts.Length; i++) AttachPart(i);

            if (_portrait)
            {
                // Portraits get only the entity style: no audio and no first-person materials.
                EntityStyle.ApplyTo(_root, _pawn.GameType, _pawn.Phys.ServerId, false);
                return;
            }
            // Servo sources on the head and on each present limb.
            _servoHead = ClimberServoAudio.MakeServoSource(_headBone, _pawn.GameType);
            for (var i = 0; i < 4; i++)
                _servoLower[i] = _limbPresent[i] ? ClimberServoAudio.MakeServoSource(_limbs[i].Lower, _pawn.GameType) : null;
            for (var side = 0; side < 2; side++)
            {
                _handAudio[side] = _limbPresent[side] ? MakeOneShotSource(_limbs[side].Lower) : null;
                // hands already attached at (re)build — no catch-up grip at spawn, the next real transition plays
                _prevAttached[side] = _pawn.LimbAttached(side);
            }
            // Makes the next servo update record fresh previous rotations for the new bones.
            _servoSeeded = false;

            // The local player's body uses the first-person materials; `_FirstPersonView` is set camera by camera.
            if (_pawn.IsLocalControlled)
                foreach (var renderer in _root.GetComponentsInChildren<Renderer>(true))
                {
                    // Reads the material array, replaces each slot with its adapted version, and
                    // assigns the whole array back.
                    var materials = renderer.sharedMaterials;
                    for (var slot = 0; slot < materials.Length; slot++) materials[slot] = FirstPersonMaterialFor(materials[slot]);
                    renderer.sharedMaterials = materials;
                    // Skinned renderers also get a mesh clone with per-vertex first-person flags.
                    if (renderer is SkinnedMeshRenderer skinned) MarkFirstPersonSegments(skinned);
                }

            EntityStyle.ApplyTo(_root, _pawn.GameType, _pawn.Phys.ServerId, false);
        }

        /// <summary>Forearm, hand, lower-leg, foot and toe bones; upper legs are excluded.</summary>
        private static bool IsFirstPersonBone(string bone)
        {
            // Checked first because upper-leg names would otherwise pass the leg test below.
            if (bone.Contains("UpLeg")) return false;
            // EndsWith on Leg matches lower-leg names but not names that only contain Leg in the
            // middle.
            return bone.Contains("ForeArm") || bone.Contains("Hand") || bone.EndsWith("Leg") || bone.Contains("Foot") || bone.Contains("Toe");
        }

        /// <summary>Writes uv2.x = 1 on every vertex whose dominant bone is a first-person bone, 0 elsewhere.</summary>
        private void MarkFirstPersonSegments(SkinnedMeshRenderer renderer)
        {
            var mesh = renderer.sharedMesh;
            if (mesh == null) return;
            var bones = renderer.bones;
            var weights = mesh.boneWeights;
            // Meshes without per-vertex bone weights are left unmarked.
            if (weights == null || weights.Length != mesh.vertexCount) return;
            // Instantiate clone of the baked mesh so the default variant's uv2 stays untouched.
            var clone = Object.Instantiate(mesh);
            clone.name = mesh.name + " (FirstPerson)";
            var flags = new Vector2[mesh.vertexCount];
            for (var vertex = 0; vertex < weights.Length; vertex++)
            {
                var weight = weights[vertex];
                var dominant = weight.boneIndex0;
                var best = weight.weight0;
                // The bone with the largest weight wins, and ties keep the earlier index; weights
                // 0.4, 0.5, 0.1, 0 pick boneIndex1.
                if (weight.weight1 > best) { best = weight.weight1; dominant = weight.boneIndex1; }
                if (weight.weight2 > best) { best = weight.weight2; dominant = weight.boneIndex2; }
                if (weight.weight3 > best) dominant = weight.boneIndex3;
                // Indexes outside the renderer's bone array, or null bones, count as not
                // first-person.
                var firstPerson = dominant >= 0 && dominant < bones.Length && bones[dominant] != null && IsFirstPersonBone(bones[dominant].name);
                flags[vertex] = new Vector2(firstPerson ? 1f : 0f, 0f);
            }
            clone.uv2 = flags;
            renderer.sharedMesh = clone;
            // Recorded so the clone is destroyed with the rig or on the next rebuild.
            _firstPersonMeshes.Add(clone);
        }

        private Material FirstPersonMaterialFor(Material source)
        {
            // Empty material slots stay empty.
            if (source == null) return null;
            if (_firstPersonMaterials.TryGetValue(source, out var cached)) return cached;
            // Only the base map, with its offset and scale, and the base color carry over to the
            // first-person shader; other properties keep that shader's defaults.
            var adapted = new Material(Shader.Find("Climber/FirstPersonBody"));
            if (source.HasProperty(BaseMapId))
            {
                adapted.SetTexture(BaseMapId, source.GetTexture(BaseMapId));
                adapted.SetTextureOffset(BaseMapId, source.GetTextureOffset(BaseMapId));
                adapted.SetTextureScale(BaseMapId, source.GetTextureScale(BaseMapId));
            }
            if (source.HasProperty(BaseColorId)) adapted.SetColor(BaseColorId, source.GetColor(BaseColorId));
            _firstPersonMaterials[source] = adapted;
            return adapted;
        }

        private void AttachPart(int bodySlot)
        {
            // Slots with no registered visual, or a visual whose prefab fails to load, add
            // nothing.
            var visual = ClimberPartRegistry.VisualOf(_pawn.BodyPart(bodySlot));
            if (visual == null) return;
            var prefab = AddressableCache.GetAssetSync(visual.Value);
            if (prefab == null) return;
            var instance = Object.Instantiate(prefab, _root.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            // The part's skinned meshes are bound to the rig root's skeleton so they follow the
            // posed bones.
            SkinnedMeshRebinder.RebindToSkeleton(instance, _root.transform);
        }

        /// <summary>
        /// Releases the skeleton, every cached first-person material and every mesh clone.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            foreach (var material in _firstPersonMaterials.Values) Object.Destroy(material);
            _firstPersonMaterials.Clear();
            foreach (var mesh in _firstPersonMeshes) Object.Destroy(mesh);
            _firstPersonMeshes.Clear();
        }
    }
}
