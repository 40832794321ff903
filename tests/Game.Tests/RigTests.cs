/*
 * Tests left-hand IK on the shipped humanoid armature. The constructor instantiates the rig, looks
 * up the left upper arm, forearm and hand, attaches the fist frame and creates a free grip target,
 * and Dispose destroys the rig and the target after each test. ResolveLeftGrip derives a palm
 * offset and hand rotation from the hand and fist. ApplyLeftHandIK then uses them to bend the arm
 * so the fist matches the grip.
 */
using System;
using Code.Shared;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class RigTests : IDisposable
    {
        private readonly Animator _rig;
        private readonly Transform _upperArm, _lowerArm, _hand, _fist, _grip;

        // The left arm of the shipped humanoid armature, its fist frame attached as a pawn's animator attaches it.
        public RigTests()
        {
            // `.Result` blocks until the addressable load completes.
            _rig = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>(AddressableNames.ToPath(AddressableName.Climber__Parts__Armature)).Result).GetComponent<Animator>();
            _upperArm = _rig.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _lowerArm = _rig.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _hand = _rig.GetBoneTransform(HumanBodyBones.LeftHand);
            _fist = FistFrame.Attach(_rig, true);
            _grip = new GameObject("GripTarget").transform;
        }

        public void Dispose()
        {
            Object.DestroyImmediate(_rig.gameObject);
            Object.DestroyImmediate(_grip.gameObject);
        }

        [Fact]
        public void LeftHandIKBendsTheArmSoTheFistReachesTheGrip()
        {
            Vector3 shoulder = _upperArm.position;
            Vector3 handInForearm = _hand.localPosition;
            Vector3 elbowBefore = _lowerArm.position;
            _grip.SetPositionAndRotation(new Vector3(-0.25f, 1.3f, 0.2f), Quaternion.Euler(10f, 45f, 0f));
            HeldItemPlacement.ResolveLeftGrip(_hand, _fist, out Vector3 palmOffset, out Quaternion handRebase);

            HeldItemPlacement.ApplyLeftHandIK(_upperArm, _lowerArm, _hand, _grip, palmOffset, handRebase);

            Assert.True(Vector3.Distance(_grip.position, _fist.position) < 1e-3f);
            Assert.True(Quaternion.Angle(_grip.rotation, _fist.rotation) < 0.5f);
            // The hand's local position must not change, so the IK only rotates bones and never
            // stretches the forearm.
            Assert.True(Vector3.Distance(handInForearm, _hand.localPosition) < 1e-3f);
            Vector3 toWrist = (_hand.position - shoulder).normalized;
            // Projected onto the plane across the shoulder-to-wrist line, the new elbow must point
            // the same way as the old one, so the arm bends to the same side.
            Assert.True(Vector3.Dot(Vector3.ProjectOnPlane(_lowerArm.position - shoulder, toWrist),
                Vector3.ProjectOnPlane(elbowBefore - shoulder, toWrist)) > 0f);

            // With the grip 2 units ahead of the shoulder, the elbow is expected to lie on the
            // shoulder-to-hand line within 0.5°, meaning the arm is fully straightened toward the
            // grip.
            _grip.position = shoulder + new Vector3(0f, 0f, 2f);
            HeldItemPlacement.ApplyLeftHandIK(_upperArm, _lowerArm, _hand, _grip, palmOffset, handRebase);
            Assert.True(Vector3.Angle(_lowerArm.position - shoulder, _hand.position - shoulder) < 0.5f);
        }
    }
}
