/*
 * Instantiates a separate copy of the climber armature under the given parent and poses it from
 * item clips to produce hold inputs for the climber body. The constructor caches bones and their
 * rest pose relative to the copy's root. SetClips builds a manually timed playable graph, where
 * mixer input 0 is the idle clip and input 1 + i is fire clip i. Sample gives one input full
 * weight, evaluates, overwrites hips and spine with stance and aim, then reads arms and spine back
 * as deltas from rest and offsets from the spine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Code.Shared.Climber
{
    public sealed class ClimberHeldPose
    {
        const float SpineAimWeight = 0.5f;
        const float ChestAimWeight = 0.5f;

        readonly Transform _root;
        readonly Animator _animator;
        readonly Transform[] _clavicle = new Transform[2];
        readonly Transform[] _upper = new Transform[2];
        readonly Transform[] _lower = new Transform[2];
        readonly Transform[] _hand = new Transform[2];
        readonly Transform _hips, _spine, _spine1, _spine2;
        readonly Transform _rightGripSocket, _leftGripSocket;
        readonly Vector3 _hipsRestPosition;
        readonly Quaternion _hipsRestRotation;
        readonly Quaternion[] _restClavicle = new Quaternion[2];
        readonly Quaternion _restSpine, _restSpine1, _restSpine2;
        readonly Vector3 _leftGripLocalPosition;
        readonly Quaternion _leftGripLocalRotation;

        PlayableGraph _graph;
        AnimationMixerPlayable _mixer;
        AnimationClipPlayable _idle;
        AnimationClipPlayable[] _fire = System.Array.Empty<AnimationClipPlayable>();
        float[] _fireDurations = System.Array.Empty<float>();
        float _stanceYaw;

        public bool Valid { get; }
        public bool HasClips { get; private set; }
        public Vector3 Pivot { get; }

        public ClimberHeldPose(Transform parent)
        {
            GameObject prefab = AddressableCache.GetAssetSync(AddressableName.Climber__Parts__Armature);
            // Either early return leaves Valid false, so SetClips later does nothing and Sample
            // returns an empty hold.
            if (prefab == null)
            {
                Debug.LogError("[ClimberHeldPose] armature prefab missing, run Tools/Bake Climber Parts");
                return;
            }
            _root = Object.Instantiate(prefab, parent).transform;
            _root.name = "HeldPose";
            _root.localPosition = Vector3.zero;
            _root.localRotation = Quaternion.identity;
            _animator = _root.GetComponent<Animator>();
            if (_animator == null || _animator.avatar == null || !_animator.avatar.isHuman)
            {
                Debug.LogError("[ClimberHeldPose] armature has no human animator, run Tools/Bake Climber Parts");
                return;
            }
            _animator.enabled = true;
            Vector3 P(Transform t) => _root.InverseTransformPoint(t.position);
            Quaternion R(Transform t) => Quaternion.Inverse(_root.rotation) * t.rotation;

            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // Maps bone names to transforms, inactive ones included. A repeated name keeps the
            // last one found, and a missing name below throws KeyNotFoundException.
            foreach (Transform t in _root.GetComponentsInChildren<Transform>(true))
                bones[t.name] = t;
            _hips = bones["mixamorig:Hips"];
            _spine = bones["mixamorig:Spine"];
            _spine1 = bones["mixamorig:Spine1"];
            _spine2 = bones["mixamorig:Spine2"];
            for (int arm = 0; arm < 2; arm++)
            {
                // Arms 0 and 1 use ClimberArmature slots 2 and 3; the hip midpoint below uses
                // slots 4 and 5.
                int slot = 2 + arm;
                _clavicle[arm] = bones[ClimberArmature.Clavicle(arm)];
                _upper[arm] = bones[ClimberArmature.UpperBone(slot)];
                _lower[arm] = bones[ClimberArmature.LowerBone(slot)];
                _hand[arm] = bones[ClimberArmature.EndBone(slot)];
                _restClavicle[arm] = R(_clavicle[arm]);
            }
            _rightGripSocket = bones["RightHandGripSocket"];
            _leftGripSocket = bones["LeftHandGripSocket"];
            _leftGripLocalPosition = _leftGripSocket.localPosition;
            _leftGripLocalRotation = _leftGripSocket.localRotation;
            _hipsRestPosition = P(_hips);
            _hipsRestRotation = R(_hips);
            _restSpine = R(_spine);
            _restSpine1 = R(_spine1);
            _restSpine2 = R(_spine2);

            Vector3 shoulderMid = (P(_upper[0]) + P(_upper[1])) * 0.5f;
            Vector3 hipMid = (P(bones[ClimberArmature.UpperBone(4)]) + P(bones[ClimberArmature.UpperBone(5)])) * 0.5f;
            // This is the spine position relative to the midpoint of the shoulder and hip centres.
            // For example, shoulders at (0,1.4,0), hips at (0,0.9,0) and spine at (0,1.0,0) give
            // (0,-0.15,0).
            Pivot = P(_spine) - ((shoulderMid + hipMid) * 0.5f);
            Valid = true;
        }

        public void SetClips(AnimationClip idleClip, AnimationClip[] fireClips, float stanceYawDegrees)
        {
            // Destroys any previous graph first, so repeated calls replace the clips rather than
            // stacking graphs.
            ClearClips();
            if (!Valid)
                return;
            int fireCount = fireClips != null ? fireClips.Length : 0;
            _graph = PlayableGraph.Create("ClimberHeldPose");
            // In manual mode the graph never advances by itself; only the SetTime and Evaluate
            // calls in Sample move the pose.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "Animation", _animator);
            _mixer = AnimationMixerPlayable.Create(_graph, 1 + fireCount);
            output.SetSourcePlayable(_mixer);
            _idle = Connect(idleClip, 0);
            _fire = new AnimationClipPlayable[fireCount];
            _fireDurations = new float[fireCount];
            for (int i = 0; i < fireCount; i++)
            {
                _fire[i] = Connect(fireClips[i], 1 + i);
                // A null fire clip leaves its mixer input unconnected and records a duration of 0,
                // so that variant never counts as firing in Sample.
                _fireDurations[i] = fireClips[i] != null ? fireClips[i].length : 0f;
            }
            _stanceYaw = stanceYawDegrees;
            _graph.Play();
            HasClips = true;
        }

        AnimationClipPlayable Connect(AnimationClip clip, int input)
        {
            // Returns a default playable, whose IsValid is false, so Sample skips that slot.
            if (clip == null)
                return default;
            AnimationClipPlayable playable = AnimationClipPlayable.Create(_graph, clip);
            playable.SetApplyFootIK(false);
            playable.SetDuration(clip.length);
            _graph.Connect(playable, 0, _mixer, input);
            return playable;
        }

        /// <summary>Destroys the graph and the instantiated armature clone.</summary>
        public void Destroy()
        {
            ClearClips();
            if (_root != null)
                Object.Destroy(_root.gameObject);
        }

        public void ClearClips()
        {
            // The graph is a default struct until SetClips runs, which is why validity is checked
            // before destroying it.
            if (_graph.IsValid())
                _graph.Destroy();
            _fire = System.Array.Empty<AnimationClipPlayable>();
            _fireDurations = System.Array.Empty<float>();
            HasClips = false;
        }

        public void Sample(float itemFireElapsed, int fireVariant, float idleTime,
            float aimYaw, float aimPitch, bool mirror, bool twoHanded,
            Transform itemRoot, Transform gripPoint, Transform secondaryGrip,
            ItemAnimationDriver driver, ref ClimberPose.HoldInputs hold)
        {
            hold = default;
            if (!HasClips)
                return;

            // All weights go to zero, so at most one input ends at weight 1, and none does if no
            // clip is usable.
            for (int i = 0; i < _mixer.GetInputCount(); i++)
                _mixer.SetInputWeight(i, 0f);
            // The variant wraps modulo the clip count, so 5 with three clips picks 2. A negative
            // variant keeps a negative remainder in C#, fails the >= 0 test and falls back to
            // idle.
            int variant = _fire.Length != 0 ? fireVariant % _fire.Length : -1;
            // Fire plays only while elapsed time is in [0, clip length). Otherwise idle plays at
            // idleTime, and with no idle clip the first fire clip is held at its first frame.
            if (variant >= 0 && _fire[variant].IsValid()
                && itemFireElapsed >= 0f && itemFireElapsed < _fireDurations[variant])
            {
                _fire[variant].SetTime(itemFireElapsed);
                _mixer.SetInputWeight(1 + variant, 1f);
            }
            else if (_idle.IsValid())
            {
                _idle.SetTime(idleTime);
                _mixer.SetInputWeight(0, 1f);
            }
            else if (_fire.Length != 0 && _fire[0].IsValid())
            {
                _fire[0].SetTime(0.0);
                _mixer.SetInputWeight(1, 1f);
            }

            _graph.Evaluate();

            Quaternion stance = Quaternion.AngleAxis(_stanceYaw, Vector3.up);
            // Hips are put back at their rest position, discarding whatever the clip wrote to
            // them, and turned by the stance yaw about the root's up axis.
            _hips.SetLocalPositionAndRotation(_hipsRestPosition, stance * _hipsRestRotation);
            Vector3 aimAxis = stance * Vector3.right;
            // Spine and Spine1 each take half the aim, so aimYaw 40 turns each by 20 degrees.
            // Pitch uses the stance-turned right axis.
            Rotate(_spine, Quaternion.AngleAxis(aimYaw * SpineAimWeight, Vector3.up)
                * Quaternion.AngleAxis(-aimPitch * SpineAimWeight, aimAxis));
            Rotate(_spine1, Quaternion.AngleAxis(aimYaw * ChestAimWeight, Vector3.up)
                * Quaternion.AngleAxis(-aimPitch * ChestAimWeight, aimAxis));

            // The driver runs after aim is applied and before bones are read, so anything it moves
            // is captured in the hold.
            driver?.Invoke(itemFireElapsed, idleTime);

            Vector3 spinePosition = P(_spine);
            hold.Active = true;
            hold.Pivot = Pivot;
            // Rotations are deltas from the rest pose in root space, so an unanimated bone gives
            // identity. Positions are offsets from the spine.
            hold.Spine0 = R(_spine) * Quaternion.Inverse(_restSpine);
            hold.Spine1 = R(_spine1) * Quaternion.Inverse(_restSpine1);
            hold.Spine2 = R(_spine2) * Quaternion.Inverse(_restSpine2);
            hold.ClavicleL = R(_clavicle[0]) * Quaternion.Inverse(_restClavicle[0]);
            hold.ClavicleR = R(_clavicle[1]) * Quaternion.Inverse(_restClavicle[1]);
            hold.ShoulderL = P(_upper[0]) - spinePosition;
            hold.ShoulderR = P(_upper[1]) - spinePosition;
            hold.ElbowL = P(_lower[0]) - spinePosition;
            hold.ElbowR = P(_lower[1]) - spinePosition;
            hold.WristL = P(_hand[0]) - spinePosition;
            hold.WristR = P(_hand[1]) - spinePosition;
            hold.WristRotL = R(_hand[0]);
            hold.WristRotR = R(_hand[1]);
            // PosedMask starts at 2 and gains bit 1 only when the hold is two-handed but one of
            // the three grip transforms is missing.
            hold.PosedMask = 2;
            if (twoHanded)
            {
                if (secondaryGrip != null && itemRoot != null && gripPoint != null)
                {
                    // The item's grip and secondary grip are taken in the item's local space and
                    // scaled by its local scale, so the offsets match the item's authored size.
                    ClimberPose.SecondaryGripFrame(
                        P(_rightGripSocket), R(_rightGripSocket),
                        Vector3.Scale(itemRoot.InverseTransformPoint(gripPoint.position), itemRoot.localScale),
                        Quaternion.Inverse(itemRoot.rotation) * gripPoint.rotation,
                        Vector3.Scale(itemRoot.InverseTransformPoint(secondaryGrip.position), itemRoot.localScale),
                        Quaternion.Inverse(itemRoot.rotation) * secondaryGrip.rotation,
                        out Vector3 socketPosition, out Quaternion socketRotation);
                    // Turns the socket target into a left wrist pose using the left socket's
                    // captured local offset. The result replaces the animated left wrist.
                    ClimberPose.WristFromSocketTarget(socketPosition, socketRotation,
                        _leftGripLocalPosition, _leftGripLocalRotation,
                        out Vector3 wristPosition, out Quaternion wristRotation);
                    hold.WristL = wristPosition - spinePosition;
                    hold.WristRotL = wristRotation;
                    hold.OffHandIK = true;
                }
                else
                    hold.PosedMask |= 1;
            }
            // Mirroring runs last, so it covers every field, including the off-hand IK result.
            if (mirror)
                ClimberPose.MirrorHold(ref hold);
        }

        Vector3 P(Transform t) => _root.InverseTransformPoint(t.position);
        Quaternion R(Transform t) => Quaternion.Inverse(_root.rotation) * t.rotation;

        void Rotate(Transform bone, Quaternion local)
        {
            // Applies local as a rotation about axes in the root's space. root * local *
            // inverse(root) converts it to world space and is pre-multiplied, so child bones
            // follow.
            bone.rotation = _root.rotation * local * Quaternion.Inverse(_root.rotation) * bone.rotation;
        }
    }
}
