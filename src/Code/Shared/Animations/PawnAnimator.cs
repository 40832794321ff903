using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Code.Shared
{
    [RequireComponent(typeof(Animator))]
    public class PawnAnimator : MonoBehaviour, IHeldItemRig
    {
        // Walk-cycle playback rate as a fraction of the body speed. Tune so the legs' cycle
        // keeps up with the speed the character actually moves — too fast and the legs
        // look like they're short-stepping (just running in place) instead of striding.
        private const float WALK_CYCLE_SPEED_MODIFIER = 0.26500002f;
        private const float CROUCH_WALK_PLAYBACK_SPEED = 2.1f;

        // The fall clips lean back pretty aggressively — useful when the pawn is
        // dropping onto something, but a bit much for a brief step-off or a short
        // hop. Blend them in over this stretch instead of snapping.
        private const float JUMP_TO_FALL_BLEND_DURATION = 1f;
        private const float WALK_TO_FALL_BLEND_DURATION = 1f;

        // Offset into the jump clip at which its playback starts.
        private const float SKIP_FORWARD_IN_JUMP_ANIMATION = 0.15f;

        // The ground dash starts its clip at this frame, skipping the lead-in, and plays
        // the rest at this speed.
        private const float GROUND_DASH_PLAYBACK_SPEED = 2f;
        /// <summary>
        /// Frames, not seconds. GroundDashStartSeconds converts them with the clip's frame rate, so
        /// 20 frames at 30 fps skips about 0.667 s.
        /// </summary>
        private const float GROUND_DASH_START_FRAME = 20f;

        // Once a dash clip (ground or air) has played out, its final pose is blended
        // out over this many seconds.
        private const float DASH_BLEND_OUT_SECONDS = 0.1f;

        // The hip yaw target blends over this range either side of the forward/side
        // and side/back boundaries.
        private const float BLEND_GRADIENT_DEGREES = 15f;

        // Squared speed below which hip counter-rotation goes off: standing still and
        // pure vertical motion both carry no lateral escape-angle signal.
        private const float MIN_SPEED_SQR_FOR_HIP_ROTATION = 0.1f;

        // Movement within this many degrees of the facing direction counts as forward.
        private const float FORWARD_HALF_ARC = 60f;
        private const float SIDE_CENTER_ANGLE = 90f;
        private const float BACK_CENTER_ANGLE = 180f;

        // Fraction of the hip counter-rotation also carried by the spine/chest, so the
        // upper body leans into the turn instead of the hips snapping away beneath it.
        private const float SPINE_COUNTER_ROTATION_WEIGHT = 0.5f;

        // Split of the head aim between neck and head; the head yaw offset is clamped
        // to this range either side of the facing.
        private const float NECK_AIM_WEIGHT = 0.3f;
        private const float HEAD_AIM_WEIGHT = 0.7f;
        private const float MAX_HEAD_YAW_DEGREES = 80f;

        // Share of the aim yaw and pitch taken by the spine and chest while the pawn
        // is holding an item.
        private const float ARMED_SPINE_WEIGHT = 0.5f;
        private const float ARMED_CHEST_WEIGHT = 0.5f;

        private const int LAYER_FULL_BODY = 0;
        private const int LAYER_UPPER_BODY = 1;
        private const int LAYER_LEFT_ARM = 2;
        /// <summary>
        /// These indices serve as the layer mixer's inputs and as indexes into _layerMixers,
        /// _clipPlayables and the state's layers. LAYER_COUNT must cover all three.
        /// </summary>
        private const int LAYER_COUNT = 3;

        // Weight of the left-arm item layer while an item is held.
        private const float LEFT_ARM_ITEM_POSE_WEIGHT = 0.3f;

        [SerializeField]
        HumanoidLocomotionSet _locomotionSet;

        PlayableGraph _graph;
        AnimationLayerMixerPlayable _layerMixer;
        AnimationMixerPlayable[] _layerMixers;
        AnimationClipPlayable[][] _clipPlayables;
        AvatarMask _upperBodyMask, _leftArmMask;
        Animator _animator;
        readonly List<AnimationClip> _clips = new List<AnimationClip>();
        bool _initialized;
        /// <summary>
        /// Each index is a position in _clips and also the input slot of that clip on every layer
        /// mixer.
        /// </summary>
        int _idleIdx, _walkFwdIdx, _walkBackIdx, _walkLeftIdx, _walkRightIdx;
        int _jumpIdx, _fallIdx, _groundDashIdx;
        int _airDashFwdIdx, _airDashBackIdx, _airDashLeftIdx, _airDashRightIdx;
        int _crouchIdleIdx, _crouchWalkFwdIdx, _crouchWalkBackIdx, _crouchWalkLeftIdx, _crouchWalkRightIdx;
        int _slideIdx, _noclipIdx;
        /// <summary>
        /// Order is clockwise seen from above: forward, right, back, left. This follows Atan2(x,
        /// z), which grows from 0 (forward) through 90 (right). AddDashPose relies on it.
        /// </summary>
        int[] _airDashClipsCW;

        // Clips an item adds to one of the item layers. The active item on a layer is
        // this set with its idle connected, plus its current fire clip during the
        // item's fire window.
        struct ItemClipSet
        {
            public AnimationClipPlayable idle;
            public AnimationClipPlayable reload;
            public AnimationClipPlayable[] fire;
            public float[] fireDurations;
            public int idleInputIdx;
            public int fireBaseInputIdx;
            public int reloadInputIdx;
        }

        ItemClipSet _upperBodyItem;
        ItemClipSet _leftArmItem;
        bool _hasItemClips;
        float _itemStanceYaw;

        Transform _hipBone, _spineBone, _chestBone, _neckBone, _headBone;
        Transform _rightHandTransform, _leftHandTransform;
        Transform _leftUpperArm, _leftLowerArm;
        Transform _rightFistFrame, _leftFistFrame;

        // Bind-pose rotations of these bones relative to the actor's root, captured at
        // startup.
        Quaternion _hipBindRotationInRoot;
        Quaternion _neckBindRotationInRoot;
        Quaternion _headBindRotationInRoot;

        // Item props.
        Transform _secondaryGripTarget, _heldItemTransform, _gripPoint;
        Vector3 _heldItemAuthoredScale = Vector3.one;

        PawnAnimationState _state;

        // When positive, clip times are snapped down to a multiple of this interval.
        public float SampleInterval;
        // Resets neck and head to their bind pose before the head aim is applied,
        // instead of only cancelling the yaw the clips put on them.
        public bool PinGazeToBind;

        // Optional callback invoked after each applied pose with the item fire elapsed
        // time and the simulation time.
        ItemAnimationDriver _itemAnimationDriver;

        // Copies the captured bind-pose rotations from another animator.
        public void CopyBindPose(PawnAnimator source)
        {
            _hipBindRotationInRoot = source._hipBindRotationInRoot;
            _neckBindRotationInRoot = source._neckBindRotationInRoot;
            _headBindRotationInRoot = source._headBindRotationInRoot;
        }

        double SampleTime(double time)
        {
            if (SampleInterval <= 0) return time;
            return Math.Floor(time / SampleInterval) * SampleInterval;
        }

        // The right fist frame if one was attached, otherwise the right hand bone.
        public Transform HolderTransform => _rightFistFrame != null ? _rightFistFrame : _rightHandTransform;

        // IHeldItemRig: take over the held item's transform and seat it on its grip point.
        public void SetHeldItemLocalTransform(Transform heldItemTransform, Vector3 authoredScale)
        {
            _heldItemTransform = heldItemTransform;
            _heldItemAuthoredScale = authoredScale;
            // The search includes the item root itself. Without a GripPoint,
            // ApplyHeldItemTransform leaves the item alone.
            _gripPoint = heldItemTransform != null ? heldItemTransform.GetComponentInChildren<GripPoint>()?.transform : null;
            ApplyHeldItemTransform();
        }

        public void SetSecondaryGripTarget(Transform target) => _secondaryGripTarget = target;

        public void ClearSecondaryGripTarget() => _secondaryGripTarget = null;

        public void SetItemAnimationDriver(ItemAnimationDriver driver) => _itemAnimationDriver = driver;

        public void ClearItemAnimationDriver() => _itemAnimationDriver = null;

        void Awake()
        {
            _animator = GetComponentInChildren<Animator>();

            // Every clip must be added before BuildGraph, because each layer mixer gets exactly
            // one input per clip at build time. Item clips are appended after these inputs.
            _idleIdx       = AddClip(_locomotionSet.idleClip);
            _walkFwdIdx    = AddClip(_locomotionSet.walkForwardClip);
            _walkBackIdx   = AddClip(_locomotionSet.walkBackClip);
            _walkLeftIdx   = AddClip(_locomotionSet.walkLeftClip);
            _walkRightIdx  = AddClip(_locomotionSet.walkRightClip);
            _jumpIdx       = AddClip(_locomotionSet.jumpClip);
            _fallIdx       = AddClip(_locomotionSet.fallClip);
            _groundDashIdx = AddClip(_locomotionSet.groundDashClip);
            _airDashFwdIdx   = AddClip(_locomotionSet.airDashForwardClip);
            _airDashBackIdx  = AddClip(_locomotionSet.airDashBackClip);
            _airDashLeftIdx  = AddClip(_locomotionSet.airDashLeftClip);
            _airDashRightIdx = AddClip(_locomotionSet.airDashRightClip);

            _airDashClipsCW = new int[] { _airDashFwdIdx, _airDashRightIdx, _airDashBackIdx, _airDashLeftIdx };

            // Fallbacks can add the same AnimationClip more than once. Each copy still gets its
            // own index and its own playable.
            _crouchIdleIdx       = AddClip(_locomotionSet.crouchIdleClip != null ? _locomotionSet.crouchIdleClip : _locomotionSet.idleClip);
            _crouchWalkFwdIdx    = AddClip(_locomotionSet.crouchWalkForwardClip != null ? _locomotionSet.crouchWalkForwardClip : _locomotionSet.walkForwardClip);
            _crouchWalkBackIdx   = AddClip(_locomotionSet.crouchWalkBackClip != null ? _locomotionSet.crouchWalkBackClip : _locomotionSet.walkBackClip);
            _crouchWalkLeftIdx   = AddClip(_locomotionSet.crouchWalkLeftClip != null ? _locomotionSet.crouchWalkLeftClip : _locomotionSet.walkLeftClip);
            _crouchWalkRightIdx  = AddClip(_locomotionSet.crouchWalkRightClip != null ? _locomotionSet.crouchWalkRightClip : _locomotionSet.walkRightClip);
            _slideIdx    = AddClip(_locomotionSet.slideClip != null ? _locomotionSet.slideClip : _locomotionSet.idleClip);
            _noclipIdx   = AddClip(_locomotionSet.noclipClip != null ? _locomotionSet.noclipClip : _locomotionSet.idleClip);

            _hipBone            = _animator.GetBoneTransform(HumanBodyBones.Hips);
            _spineBone          = _animator.GetBoneTransform(HumanBodyBones.Spine);
            _chestBone          = _animator.GetBoneTransform(HumanBodyBones.Chest);
            _neckBone           = _animator.GetBoneTransform(HumanBodyBones.Neck);
            _headBone           = _animator.GetBoneTransform(HumanBodyBones.Head);
            _rightHandTransform = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            _leftHandTransform  = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _leftUpperArm       = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _leftLowerArm       = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            // Attach samples the muscle zero pose and restores the rig's local poses. The bind
            // rotations captured below therefore see the rig as it was before Attach.
            _rightFistFrame     = FistFrame.Attach(_animator, false);
            _leftFistFrame      = FistFrame.Attach(_animator, true);

            // Stored relative to the root so the bind pose stays valid as the pawn turns.
            if (_hipBone != null)
                _hipBindRotationInRoot = Quaternion.Inverse(transform.rotation) * _hipBone.rotation;

            if (_neckBone != null)
                _neckBindRotationInRoot = Quaternion.Inverse(transform.rotation) * _neckBone.rotation;

            if (_headBone != null)
                _headBindRotationInRoot = Quaternion.Inverse(transform.rotation) * _headBone.rotation;

            BuildGraph();
            _state = new PawnAnimationState(LAYER_COUNT);
            _initialized = true;
        }

        int AddClip(AnimationClip clip)
        {
            int idx = _clips.Count;
            _clips.Add(clip);
            return idx;
        }

        void BuildGraph()
        {
            int clipCount = _clips.Count;

            _graph = PlayableGraph.Create("PawnAnimation");
            // In manual mode the graph never advances by itself. Every clip time comes from
            // SetTime in ApplyAnimation, so playback follows simulation ticks, not frame time.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

            var output = AnimationPlayableOutput.Create(_graph, "Animation", _animator);
            _layerMixer = AnimationLayerMixerPlayable.Create(_graph, LAYER_COUNT);
            output.SetSourcePlayable(_layerMixer);

            _layerMixers = new AnimationMixerPlayable[LAYER_COUNT];
            _clipPlayables = new AnimationClipPlayable[LAYER_COUNT][];

            // Layer 0 = full body. Layer 1 = upper body item pose. Layer 2 = left arm
            // item pose.
            _upperBodyMask = CreateUpperBodyMask();
            _leftArmMask = CreateLeftArmMask();

            for (int i = 0; i < LAYER_COUNT; i++)
            {
                var mixer = AnimationMixerPlayable.Create(_graph, clipCount);
                _layerMixers[i] = mixer;
                _graph.Connect(mixer, 0, _layerMixer, i);
                _layerMixer.SetInputWeight(i, 1f);

                if (i == LAYER_UPPER_BODY)
                    _layerMixer.SetLayerMaskFromAvatarMask((uint)i, _upperBodyMask);
                else if (i == LAYER_LEFT_ARM)
                    _layerMixer.SetLayerMaskFromAvatarMask((uint)i, _leftArmMask);

                // Every layer gets a playable for every clip at the same index. A state entry's
                // clipIndex is therefore valid on any layer.
                _clipPlayables[i] = new AnimationClipPlayable[clipCount];
                for (int j = 0; j < clipCount; j++)
                {
                    var cp = AnimationClipPlayable.Create(_graph, _clips[j]);
                    cp.SetApplyFootIK(false);
                    _graph.Connect(cp, 0, mixer, j);
                    mixer.SetInputWeight(j, 0);
                    _clipPlayables[i][j] = cp;
                }
            }

            _graph.Play();
        }

        AvatarMask CreateUpperBodyMask()
        {
            var mask = new AvatarMask();
            // Start every body part off, then turn on the body, the head, the right
            // arm, and the fingers. Legs / feet / root / left arm stay off.
            for (int p = 0; p < (int)AvatarMaskBodyPart.LastBodyPart; p++)
                mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)p, false);

            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Body, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Head, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightArm, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFingers, true);
            // Left fingers are on here while the left arm stays off, so this layer drives the left
            // hand's fingers but not the arm.
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFingers, true);
            return mask;
        }

        // Only the left arm.
        AvatarMask CreateLeftArmMask()
        {
            var mask = new AvatarMask();
            for (int p = 0; p < (int)AvatarMaskBodyPart.LastBodyPart; p++)
                mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)p, false);

            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftArm, true);
            return mask;
        }

        // Builds the item's idle, fire and reload playables on both item layers,
        // replacing those of any previous item.
        public void SetItemClips(
            AnimationClip idleClip,
            AnimationClip[] fireClips,
            AnimationClip reloadClip,
            float stanceYawDegrees = 0f)
        {
            // Clearing first returns each mixer's input count to the base clip count.
            // BuildItemClipSet reads that count as the start of the item slots.
            ClearItemClips();

            _upperBodyItem = BuildItemClipSet(LAYER_UPPER_BODY, idleClip, fireClips, reloadClip);
            _leftArmItem = BuildItemClipSet(LAYER_LEFT_ARM, idleClip, fireClips, reloadClip);
            _itemStanceYaw = stanceYawDegrees;
            _hasItemClips = true;
        }

        ItemClipSet BuildItemClipSet(int layer, AnimationClip idleClip, AnimationClip[] fireClips, AnimationClip reloadClip)
        {
            var mixer = _layerMixers[layer];
            int baseCount = mixer.GetInputCount();
            int fireCount = fireClips != null ? fireClips.Length : 0;
            // Layout per layer: base clips, then idle, then the fire clips, then reload. Example
            // with the 19 base clips and 2 fire clips: idle 19, fire 20–21, reload 22, count 23.
            mixer.SetInputCount(baseCount + 2 + fireCount);

            var set = new ItemClipSet
            {
                fire = new AnimationClipPlayable[fireCount],
                fireDurations = new float[fireCount],
                idleInputIdx = baseCount,
                fireBaseInputIdx = baseCount + 1,
                reloadInputIdx = baseCount + 1 + fireCount
            };

            set.idle = ConnectItemClip(mixer, idleClip, set.idleInputIdx);
            for (int i = 0; i < fireCount; i++)
            {
                set.fire[i] = ConnectItemClip(mixer, fireClips[i], set.fireBaseInputIdx + i);
                // A missing fire clip gets duration 0, so its fire window never opens.
                set.fireDurations[i] = fireClips[i] != null ? fireClips[i].length : 0f;
            }
            set.reload = ConnectItemClip(mixer, reloadClip, set.reloadInputIdx);

            return set;
        }

        AnimationClipPlayable ConnectItemClip(AnimationMixerPlayable mixer, AnimationClip clip, int inputIdx)
        {
            // A missing clip leaves its input empty. The default playable is not valid, so
            // disconnect and apply skip it.
            if (clip == null)
                return default;

            var cp = AnimationClipPlayable.Create(_graph, clip);
            cp.SetApplyFootIK(false);
            _graph.Connect(cp, 0, mixer, inputIdx);
            return cp;
        }
        public void ClearItemClips()
        {
            if (!_hasItemClips)
                return;

            ClearItemClipSet(LAYER_UPPER_BODY, ref _upperBodyItem);
            ClearItemClipSet(LAYER_LEFT_ARM, ref _leftArmItem);
            _itemStanceYaw = 0f;
            _hasItemClips = false;
        }

        void ClearItemClipSet(int layer, ref ItemClipSet set)
        {
            var mixer = _layerMixers[layer];
            DisconnectItemClip(mixer, set.idle, set.idleInputIdx);
            for (int i = 0; i < set.fire.Length; i++)
                DisconnectItemClip(mixer, set.fire[i], set.fireBaseInputIdx + i);
            DisconnectItemClip(mixer, set.reload, set.reloadInputIdx);
            // idleInputIdx was the input count before this item was built, so this truncates back
            // to the base clips.
            mixer.SetInputCount(set.idleInputIdx);
            set = default;
        }

        void DisconnectItemClip(AnimationMixerPlayable mixer, AnimationClipPlayable playable, int inputIdx)
        {
            if (!playable.IsValid())
                return;

            _graph.Disconnect(mixer, inputIdx);
            playable.Destroy();
        }

        // ── Animation state calculation ───────────────────────────────────

        public PawnAnimationState CalculateAnimation(PawnAnimationInput input)
        {
            // The same instance is returned on every call, so a caller holding an earlier result
            // sees it overwritten.
            _state.Clear();

            if (input.isNoclip)
            {
                // Noclip returns before the aim, head aim, item and hip fields are set.
                AddLoopingClip(LAYER_FULL_BODY, _noclipIdx, input.currentTick * NetworkGeneral.SecondsPerTick, 1f);
                _state.simulationTime = input.currentTick * NetworkGeneral.SecondsPerTick;
                return _state;
            }

            // A dash pose takes the full weight while its clip plays, then fades out over
            // DASH_BLEND_OUT_SECONDS; restWeight is what is left for the normal
            // locomotion/airborne state.
            float restWeight = 1f;

            if (input.isDashing)
            {
                float playbackSpeed = input.dashIsGrounded ? GROUND_DASH_PLAYBACK_SPEED : 1f;
                // The ground dash skips the clip's lead-in.
                float clipStart = input.dashIsGrounded ? GroundDashStartSeconds : 0f;
                float cycleLength = _clips[input.dashIsGrounded ? _groundDashIdx : _airDashFwdIdx].length;

                // Time the dash clip takes to play out at its playback speed.
                float effectiveDuration = (cycleLength - clipStart) / playbackSpeed;

                if (input.dashElapsed < effectiveDuration)
                {
                    AddDashPose(input, clipStart + input.dashElapsed * playbackSpeed, 1f);
                    restWeight = 0f;
                }
                else
                {
                    // Hold the final dash pose, fading it out over DASH_BLEND_OUT_SECONDS,
                    // while the ordinary locomotion/airborne state below ramps back up to
                    // take its place.
                    float blendOut = Mathf.Clamp01(1f - (input.dashElapsed - effectiveDuration) / DASH_BLEND_OUT_SECONDS);
                    // Passing the clip length makes the clamped clip hold its last frame.
                    AddDashPose(input, cycleLength, blendOut);
                    restWeight = 1f - blendOut;
                }
            }

            if (restWeight > 0.001f)
            {
                if (input.isGrounded)
                {
                    CalculateGroundedLocomotion(input, restWeight);
                }
                else if (input.isJumping)
                {
                    // Blend the fall pose in over the start of the jump — short jumps barely
                    // leave the ground, so a full-strength fall lean reads as a backwards
                    // spasm.
                    float blendToFall = Mathf.Clamp01(input.timeSinceGrounded / JUMP_TO_FALL_BLEND_DURATION);

                    AddLoopingClip(LAYER_FULL_BODY, _fallIdx, input.timeSinceGrounded, blendToFall * restWeight);

                    if (blendToFall < 1f)
                        AddLoopingClip(LAYER_FULL_BODY, _jumpIdx,
                            input.timeSinceGrounded + SKIP_FORWARD_IN_JUMP_ANIMATION,
                            (1f - blendToFall) * restWeight);
                }
                else
                {
                    // Airborne without a jump: blend from the grounded locomotion into the
                    // fall pose.
                    float blendWalkToFall = Mathf.Clamp01(input.timeSinceGrounded / WALK_TO_FALL_BLEND_DURATION);

                    AddLoopingClip(LAYER_FULL_BODY, _fallIdx, input.timeSinceGrounded, blendWalkToFall * restWeight);

                    if (blendWalkToFall < 1f)
                        CalculateGroundedLocomotion(input, (1f - blendWalkToFall) * restWeight);
                }
            }

            _state.NormalizeLayer(LAYER_FULL_BODY);

            // Grounded dashes get no aim. The body aim carries only the look pitch; the
            // head aim adds the clamped head look offset.
            _state.aimAngles = input.isDashing && input.dashIsGrounded ? null : new Vector2(0f, input.look.y);
            _state.headAim = input.isDashing && input.dashIsGrounded ? null : new Vector2(
                Mathf.Clamp(input.headLookOffset.x, -MAX_HEAD_YAW_DEGREES, MAX_HEAD_YAW_DEGREES),
                Mathf.Clamp(input.look.y + input.headLookOffset.y, -89f, 89f));

            _state.isHoldingItem = input.isHoldingItem;
            _state.simulationTime = input.currentTick * NetworkGeneral.SecondsPerTick;
            _state.itemFireElapsed = input.itemFireElapsed;
            _state.fireVariant = input.fireVariant;

            CalculateHipRotation(input);

            return _state;
        }

        void CalculateGroundedLocomotion(PawnAnimationInput input, float maxWeight)
        {
            if (input.isSliding)
            {
                AddLoopingClip(LAYER_FULL_BODY, _slideIdx, input.currentTick * NetworkGeneral.SecondsPerTick, maxWeight);
                return;
            }

            Vector3 horizontal = input.velocity;
            horizontal.y = 0;

            // The ratio is of squared speeds, so the walk weight grows with the square of speed.
            // Example: speed 3 with a maximum of 6 gives 9 / 36 = 0.25.
            float walkBlend = Mathf.Clamp01(horizontal.sqrMagnitude / input.maxHorizontalSpeedSquared) * maxWeight;
            float idleBlend = maxWeight - walkBlend;

            if (walkBlend > 0.001f)
            {
                // The angle is taken in look-yaw space: 0 is forward, +90 is right, ±180 is back.
                Vector3 localVelocity = Quaternion.Inverse(Quaternion.Euler(0, input.look.x, 0)) * horizontal;
                float angle = Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg;

                // Progress follows the distance covered rather than time, so the feet keep pace
                // with the ground. Example: 10 units walked puts the clip at 2.65 s, before
                // looping.
                float cycleProgress = input.cumulativeHorizontalMovement * WALK_CYCLE_SPEED_MODIFIER;

                if (input.isCrouching)
                    cycleProgress *= CROUCH_WALK_PLAYBACK_SPEED;

                CalculateDirectionalWeights(angle, cycleProgress, walkBlend, input.isCrouching);
            }

            if (idleBlend > 0.001f)
            {
                AddLoopingClip(LAYER_FULL_BODY, input.isCrouching ? _crouchIdleIdx : _idleIdx, input.currentTick * NetworkGeneral.SecondsPerTick, idleBlend);
            }
        }

        void CalculateDirectionalWeights(float angleDeg, float progress, float totalWeight, bool crouching)
        {
            float absAngle = Mathf.Abs(angleDeg);
            float fw = 0, bw = 0, rw = 0, lw = 0;

            // Bands by |angle|: 0–45 forward, 45–75 forward fading to side, 75–105 side, 105–135
            // side fading to back, 135–180 back. The weights always sum to 1. Example: 60° gives
            // 0.5 forward and 0.5 side.
            if (absAngle <= 45f) { fw = 1; }
            else if (absAngle >= 135f) { bw = 1; }
            else if (absAngle <= 75f)
            {
                float t = (absAngle - 45f) / 30f;
                fw = 1f - t;
                if (angleDeg > 0) rw = t; else lw = t;
            }
            else if (absAngle >= 105f)
            {
                float t = (absAngle - 105f) / 30f;
                bw = t;
                if (angleDeg > 0) rw = 1f - t; else lw = 1f - t;
            }
            else
            {
                if (angleDeg > 0) rw = 1; else lw = 1;
            }

            int fwdIdx   = crouching ? _crouchWalkFwdIdx   : _walkFwdIdx;
            int backIdx  = crouching ? _crouchWalkBackIdx  : _walkBackIdx;
            int rightIdx = crouching ? _crouchWalkRightIdx : _walkRightIdx;
            int leftIdx  = crouching ? _crouchWalkLeftIdx  : _walkLeftIdx;

            if (fw > 0) AddLoopingClip(LAYER_FULL_BODY, fwdIdx,   progress, fw * totalWeight);
            if (bw > 0) AddLoopingClip(LAYER_FULL_BODY, backIdx,  progress, bw * totalWeight);
            if (rw > 0) AddLoopingClip(LAYER_FULL_BODY, rightIdx, progress, rw * totalWeight);
            if (lw > 0) AddLoopingClip(LAYER_FULL_BODY, leftIdx,  progress, lw * totalWeight);
        }

        void CalculateHipRotation(PawnAnimationInput input)
        {
            Vector3 worldVel = input.velocity;
            worldVel.y = 0;
            float speedSqr = worldVel.sqrMagnitude;

            // Off while airborne as well, whatever the speed.
            if (speedSqr < MIN_SPEED_SQR_FOR_HIP_ROTATION || !input.isGrounded)
            {
                _state.hipYawOffset = null;
                _state.hipRotationWeight = 0f;
                return;
            }

            Quaternion yawRot = Quaternion.Euler(0, input.look.x, 0);
            Vector3 localVelocity = Quaternion.Inverse(yawRot) * worldVel;

            // The escape angle is the lateral deviation between where the body is going
            // and where it's facing — forward ≈ moving with the look direction, so the
            // hips should not turn.
            float escapeAngle = Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg;
            float absAngle = Mathf.Abs(escapeAngle);

            float targetYaw;
            // The plain bands are overridden by the two blend windows below: 45–75 toward the side
            // and 105–135 from side to back.
            if (absAngle <= FORWARD_HALF_ARC)
                targetYaw = 0f;
            else if (absAngle >= 120f)
                targetYaw = escapeAngle > 0 ? BACK_CENTER_ANGLE : -BACK_CENTER_ANGLE;
            else
                targetYaw = escapeAngle > 0 ? SIDE_CENTER_ANGLE : -SIDE_CENTER_ANGLE;

            if (absAngle > (FORWARD_HALF_ARC - BLEND_GRADIENT_DEGREES) && absAngle < (FORWARD_HALF_ARC + BLEND_GRADIENT_DEGREES))
            {
                float t = (absAngle - (FORWARD_HALF_ARC - BLEND_GRADIENT_DEGREES)) / (BLEND_GRADIENT_DEGREES * 2f);
                float target = escapeAngle > 0 ? SIDE_CENTER_ANGLE : -SIDE_CENTER_ANGLE;
                targetYaw = Mathf.Lerp(0f, target, t);
            }
            else if (absAngle > (120f - BLEND_GRADIENT_DEGREES) && absAngle < (120f + BLEND_GRADIENT_DEGREES))
            {
                float t = (absAngle - (120f - BLEND_GRADIENT_DEGREES)) / (BLEND_GRADIENT_DEGREES * 2f);
                float start = escapeAngle > 0 ? SIDE_CENTER_ANGLE : -SIDE_CENTER_ANGLE;
                float end = escapeAngle > 0 ? BACK_CENTER_ANGLE : -BACK_CENTER_ANGLE;
                targetYaw = Mathf.Lerp(start, end, t);
            }

            // Only the residual turns the hips. Example: moving at 100° targets 90, so the hips
            // turn 10°. At 60° the target is 45 and the turn is 15°.
            _state.hipYawOffset = escapeAngle - targetYaw;
            _state.hipRotationWeight = Mathf.Clamp01(speedSqr / input.maxHorizontalSpeedSquared);
        }

        // ── Clip scheduling helpers ───────────────────────────────────────

        void AddLoopingClip(int layer, int clipIndex, float elapsedTime, float weight)
        {
            float clipLength = _clips[clipIndex].length;
            // C# % keeps the sign of elapsedTime, so a negative time stays negative. A zero-length
            // clip always samples at 0.
            float loopedTime = clipLength > 0 ? elapsedTime % clipLength : 0f;
            _state.AddContribution(layer, clipIndex, loopedTime, weight);
        }

        void AddClampedClip(int layer, int clipIndex, float elapsedTime, float weight)
        {
            float clipLength = _clips[clipIndex].length;
            float clampedTime = clipLength > 0 ? Mathf.Min(elapsedTime, clipLength) : 0f;
            _state.AddContribution(layer, clipIndex, clampedTime, weight);
        }

        // Ticks a dash lasts: the played length of its clip (the longest of the air dash
        // clips) plus the blend-out, at 0.05 s per tick.
        public int GetDashDurationTicks(bool grounded)
        {
            float clipLength = grounded
                ? (_clips[_groundDashIdx].length - GroundDashStartSeconds) / GROUND_DASH_PLAYBACK_SPEED
                : Mathf.Max(_clips[_airDashFwdIdx].length, Mathf.Max(_clips[_airDashBackIdx].length,
                      Mathf.Max(_clips[_airDashLeftIdx].length, _clips[_airDashRightIdx].length)));
            // Rounds up so the full clip and its blend-out fit into whole ticks.
            return Mathf.CeilToInt((clipLength + DASH_BLEND_OUT_SECONDS) / NetworkGeneral.SecondsPerTick);
        }

        float GroundDashStartSeconds => GROUND_DASH_START_FRAME / _clips[_groundDashIdx].frameRate;

        void AddDashPose(PawnAnimationInput input, float time, float weight)
        {
            if (input.dashIsGrounded)
            {
                // Looping would replay the clip's lead-in every cycle — let it hold on its
                // final pose until the burst ends.
                AddClampedClip(LAYER_FULL_BODY, _groundDashIdx, time, weight);
                return;
            }

            Vector3 localDir = Quaternion.Inverse(Quaternion.Euler(0f, input.look.x, 0f)) * input.dashDirection;
            // The angle is wrapped into [0, 360) and scaled to [0, 4). Example: 135° gives 1.5,
            // half right and half back.
            float rawSector = Mathf.Repeat(Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg, 360f) / 90f;
            // The % 4 keeps the index in range should the wrapped value reach 4.
            int sectorIdx = Mathf.FloorToInt(rawSector) % 4;
            int nextSectorIdx = (sectorIdx + 1) % 4;
            float blend = rawSector - Mathf.Floor(rawSector);

            AddClampedClip(LAYER_FULL_BODY, _airDashClipsCW[sectorIdx], time, weight * (1f - blend));
            AddClampedClip(LAYER_FULL_BODY, _airDashClipsCW[nextSectorIdx], time, weight * blend);
        }

        // ── Apply ─────────────────────────────────────────────────────────

        public void ApplyAnimation(PawnAnimationState state)
        {
            // Does nothing until Awake has built the graph.
            if (!_initialized) return;

            // Every weight is zeroed first, because only the clips named in this state are set
            // below. The rest would otherwise keep last frame's weights.
            for (int layer = 0; layer < _layerMixers.Length; layer++)
            {
                var mixer = _layerMixers[layer];
                int count = mixer.GetInputCount();
                for (int j = 0; j < count; j++)
                    mixer.SetInputWeight(j, 0f);
            }

            for (int layer = 0; layer < _layerMixers.Length; layer++)
            {
                var entries = state.layers[layer];
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    _clipPlayables[layer][entry.clipIndex].SetTime(SampleTime(entry.time));
                    _layerMixers[layer].SetInputWeight(entry.clipIndex, entry.weight);
                }
            }

            // The item layers only mix while an item with clips is held.
            bool mixItemLayers = _hasItemClips && state.isHoldingItem;
            _layerMixer.SetInputWeight(LAYER_UPPER_BODY, mixItemLayers ? 1f : 0f);
            // The left arm takes only part of the item pose.
            _layerMixer.SetInputWeight(LAYER_LEFT_ARM, mixItemLayers ? LEFT_ARM_ITEM_POSE_WEIGHT : 0f);

            if (mixItemLayers)
            {
                ApplyItemPose(LAYER_UPPER_BODY, _upperBodyItem, state);
                ApplyItemPose(LAYER_LEFT_ARM, _leftArmItem, state);
            }

            // Evaluate(0) applies the pose at the times set above without advancing them.
            _graph.Evaluate(0f);

            // Order matters. The look aim compensates for the hip turn, so it must run after it.
            // The held item and the left-hand IK then work on the finished upper-body pose.
            ApplyHipRotation(state);
            ApplyLookAt(state);
            ApplyHeldItemTransform();
            ApplyLeftHandIK();
            _itemAnimationDriver?.Invoke(state.itemFireElapsed, state.simulationTime);
        }

        // Plays the current fire variant while its clip runs, otherwise the idle clip.
        void ApplyItemPose(int layer, ItemClipSet set, PawnAnimationState state)
        {
            var mixer = _layerMixers[layer];

            int variantCount = set.fire.Length;
            // A negative fireVariant gives a negative remainder. The variant >= 0 check then sends
            // it to idle.
            int variant = variantCount > 0 ? state.fireVariant % variantCount : -1;

            // The fire clip plays only while its elapsed time is in [0, duration). Outside that
            // window the idle clip takes over.
            if (variant >= 0 &&
                set.fire[variant].IsValid() &&
                state.itemFireElapsed >= 0f &&
                state.itemFireElapsed < set.fireDurations[variant])
            {
                set.fire[variant].SetTime(SampleTime(state.itemFireElapsed));
                mixer.SetInputWeight(set.fireBaseInputIdx + variant, 1f);
            }
            else if (set.idle.IsValid())
            {
                set.idle.SetTime(SampleTime(state.simulationTime));
                mixer.SetInputWeight(set.idleInputIdx, 1f);
            }
        }

        void ApplyHipRotation(PawnAnimationState state)
        {
            if (state.hipYawOffset == null || state.hipRotationWeight <= 0f) return;
            if (_hipBone == null || _spineBone == null) return;

            float yaw = state.hipYawOffset.Value * state.hipRotationWeight;
            _hipBone.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * _hipBone.rotation;

            // With an item held, the spine is not counter-rotated here. StabilizeSpineAgainstHips
            // in ApplyLookAt handles it.
            if (state.isHoldingItem)
                return;

            // Counter-rotate spine and chest so the upper body doesn't follow the hips
            // all the way round.
            float upperOffset = -yaw * SPINE_COUNTER_ROTATION_WEIGHT;
            if (_spineBone != null)
                _spineBone.rotation = Quaternion.AngleAxis(upperOffset, Vector3.up) * _spineBone.rotation;
            if (_chestBone != null)
                _chestBone.rotation = Quaternion.AngleAxis(upperOffset, Vector3.up) * _chestBone.rotation;
        }

        void ApplyLookAt(PawnAnimationState state)
        {
            if (!state.aimAngles.HasValue) return;

            float yaw = state.aimAngles.Value.x;
            float pitch = state.aimAngles.Value.y;
            Vector3 worldUp = Vector3.up;
            Vector3 pitchAxis = transform.right;

            if (state.isHoldingItem)
            {
                // Settle the spine against the hips in the item's stance, then split the
                // aim between spine and chest about the stance-turned right axis, and
                // pitch the neck by the full aim pitch.
                StabilizeSpineAgainstHips(_itemStanceYaw);

                Vector3 stancePitchAxis = Quaternion.AngleAxis(_itemStanceYaw, worldUp) * pitchAxis;
                ApplyWorldAim(_spineBone, yaw * ARMED_SPINE_WEIGHT, pitch * ARMED_SPINE_WEIGHT, worldUp, stancePitchAxis);
                ApplyWorldAim(_chestBone, yaw * ARMED_CHEST_WEIGHT, pitch * ARMED_CHEST_WEIGHT, worldUp, stancePitchAxis);

                Transform neckTarget = _neckBone != null ? _neckBone : _headBone;
                if (neckTarget != null)
                    neckTarget.rotation = Quaternion.AngleAxis(pitch, stancePitchAxis) * neckTarget.rotation;
            }

            if (!state.headAim.HasValue)
                return;

            // Either reset neck and head to their bind pose, or only strip the yaw the
            // clips put on them, before the head aim lands on top.
            if (PinGazeToBind)
            {
                RestoreBind(_neckBone, _neckBindRotationInRoot);
                RestoreBind(_headBone, _headBindRotationInRoot);
            }
            else
            {
                CancelClipYaw(_neckBone, _neckBindRotationInRoot);
                CancelClipYaw(_headBone, _headBindRotationInRoot);
            }

            float headYaw = state.headAim.Value.x;
            float headPitch = state.headAim.Value.y;

            ApplyWorldAim(_neckBone, headYaw * NECK_AIM_WEIGHT, headPitch * NECK_AIM_WEIGHT, worldUp, pitchAxis);
            ApplyWorldAim(_headBone, headYaw * HEAD_AIM_WEIGHT, headPitch * HEAD_AIM_WEIGHT, worldUp, pitchAxis);
        }

        void RestoreBind(Transform bone, Quaternion bindRotationInRoot)
        {
            if (bone == null) return;
            bone.rotation = transform.rotation * bindRotationInRoot;
        }

        // Strip the yaw the clips put on a bone relative to its bind rotation in actor
        // space. Only the yaw component is removed.
        void CancelClipYaw(Transform bone, Quaternion bindRotationInRoot)
        {
            if (bone == null) return;

            Quaternion expected = transform.rotation * bindRotationInRoot;
            // The world-space rotation the clips added on top of the bind pose.
            Quaternion clipDelta = bone.rotation * Quaternion.Inverse(expected);
            Quaternion yawOnly = TwistAboutAxis(clipDelta, Vector3.up);
            bone.rotation = Quaternion.Inverse(yawOnly) * bone.rotation;
        }

        // Cancel the hips' animated rotation on the spine, measured against the hip bind
        // pose turned by the stance yaw, except the hips' twist about the actor's right
        // axis (their pitch).
        void StabilizeSpineAgainstHips(float stanceYawDegrees)
        {
            if (_spineBone == null || _hipBone == null) return;

            var stanceHipBind = Quaternion.AngleAxis(stanceYawDegrees, Vector3.up)
                                * transform.rotation * _hipBindRotationInRoot;
            // Keeps the hips' pitch about the actor's right axis. Every other part of their
            // animated rotation is cancelled on the spine.
            var hipPitch = TwistAboutAxis(_hipBone.rotation * Quaternion.Inverse(stanceHipBind), transform.right);
            var compensation = hipPitch * stanceHipBind * Quaternion.Inverse(_hipBone.rotation);

            _spineBone.rotation = compensation * _spineBone.rotation;
        }

        // Twist of `q` about a unit `axis`: the component of q's rotation vector
        // parallel to axis, renormalized. Falls back to identity when the projection
        // is ~0 (the rotation has no twist about the requested axis).
        static Quaternion TwistAboutAxis(Quaternion q, Vector3 axis)
        {
            Vector3 v = new Vector3(q.x, q.y, q.z);
            Vector3 twistVec = Vector3.Project(v, axis);
            var twist = new Quaternion(twistVec.x, twistVec.y, twistVec.z, q.w);
            float sqrMag = twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w;
            // A pure pitch about a perpendicular axis gives a zero vector part with a nonzero w,
            // and normalizes to identity. The fallback is reached only when w is near zero too, as
            // with a 180° turn about a perpendicular axis.
            return sqrMag < 1e-8f ? Quaternion.identity : twist.normalized;
        }

        void ApplyWorldAim(Transform bone, float yaw, float pitch, Vector3 up, Vector3 right)
        {
            if (bone == null) return;
            // Pitch is applied before yaw. The negation makes a positive pitch tip the bone up.
            bone.rotation = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right) * bone.rotation;
        }

        // Scales the held item to its authored world scale and places it under its
        // parent so that its grip point sits on the parent's origin and orientation.
        void ApplyHeldItemTransform()
        {
            if (_heldItemTransform == null || _gripPoint == null) return;

            // Cancel the parent's scale per axis so the item keeps its authored scale.
            var parent = _heldItemTransform.parent;
            var parentScale = parent != null ? parent.lossyScale : Vector3.one;
            // Example: a parent lossy scale of 2 with an authored scale of 1 gives a local scale
            // of 0.5. A zero parent axis keeps the authored value.
            _heldItemTransform.localScale = new Vector3(
                parentScale.x != 0f ? _heldItemAuthoredScale.x / parentScale.x : _heldItemAuthoredScale.x,
                parentScale.y != 0f ? _heldItemAuthoredScale.y / parentScale.y : _heldItemAuthoredScale.y,
                parentScale.z != 0f ? _heldItemAuthoredScale.z / parentScale.z : _heldItemAuthoredScale.z);

            // Grip point offset and rotation relative to the item root, inverted to put
            // the grip point on the parent's origin.
            Vector3 gripOffset = _heldItemTransform.InverseTransformPoint(_gripPoint.position);
            var localRotation = Quaternion.Inverse(
                Quaternion.Inverse(_heldItemTransform.rotation) * _gripPoint.rotation);
            _heldItemTransform.localRotation = localRotation;
            // The same inversion as AlignItemToHandMath, with the offset scaled by the local scale
            // just set.
            _heldItemTransform.localPosition = localRotation * -Vector3.Scale(_heldItemTransform.localScale, gripOffset);
        }

        void ApplyLeftHandIK()
        {
            // The left-hand IK runs only while a secondary grip target is set.
            if (_secondaryGripTarget == null || _leftFistFrame == null) return;

            HeldItemPlacement.ResolveLeftGrip(_leftHandTransform, _leftFistFrame,
                out var palmOffset, out var handRebase);
            HeldItemPlacement.ApplyLeftHandIK(_leftUpperArm, _leftLowerArm, _leftHandTransform,
                _secondaryGripTarget, palmOffset, handRebase);
        }

        void OnDestroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
            // The masks were created in code, not loaded from an asset, so this component destroys
            // them.
            Destroy(_upperBodyMask);
            Destroy(_leftArmMask);
        }
    }
}
