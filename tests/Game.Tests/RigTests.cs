using System;
using Code.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class RigTests : IDisposable
    {
        private readonly Transform _upperArm, _lowerArm, _hand, _fist, _grip;

        public RigTests()
        {
            _upperArm = new GameObject("LeftUpperArm").transform;
            _upperArm.position = new Vector3(0f, 1.5f, 0f);
            _lowerArm = Bone("LeftLowerArm", _upperArm, new Vector3(0.3f, -0.02f, 0.05f));
            _hand = Bone("LeftHand", _lowerArm, new Vector3(0.28f, 0f, 0f));
            _fist = Bone("LeftFist", _hand, new Vector3(0.06f, 0f, 0.02f));
            _fist.localRotation = Quaternion.Euler(0f, 30f, 0f);
            _grip = new GameObject("GripTarget").transform;
        }

        public void Dispose()
        {
            Object.DestroyImmediate(_upperArm.gameObject);
            Object.DestroyImmediate(_grip.gameObject);
        }

        private static Transform Bone(string name, Transform parent, Vector3 localPosition)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = localPosition;
            return bone;
        }

        [Fact]
        public void LeftHandIKBendsTheArmSoTheFistReachesTheGrip()
        {
            Vector3 shoulder = _upperArm.position;
            Vector3 handInForearm = _hand.localPosition;
            Vector3 elbowBefore = _lowerArm.position;
            _grip.SetPositionAndRotation(new Vector3(0.25f, 1.3f, 0.2f), Quaternion.Euler(10f, 45f, 0f));
            HeldItemPlacement.ResolveLeftGrip(_hand, _fist, out Vector3 palmOffset, out Quaternion handRebase);

            HeldItemPlacement.ApplyLeftHandIK(_upperArm, _lowerArm, _hand, _grip, palmOffset, handRebase);

            Assert.True(Vector3.Distance(_grip.position, _fist.position) < 1e-3f);
            Assert.True(Quaternion.Angle(_grip.rotation, _fist.rotation) < 0.5f);
            Assert.True(Vector3.Distance(handInForearm, _hand.localPosition) < 1e-3f);
            Vector3 toWrist = (_hand.position - shoulder).normalized;
            Assert.True(Vector3.Dot(Vector3.ProjectOnPlane(_lowerArm.position - shoulder, toWrist),
                Vector3.ProjectOnPlane(elbowBefore - shoulder, toWrist)) > 0f);

            _grip.position = shoulder + new Vector3(0f, 0f, 2f);
            HeldItemPlacement.ApplyLeftHandIK(_upperArm, _lowerArm, _hand, _grip, palmOffset, handRebase);
            Assert.True(Vector3.Angle(_lowerArm.position - shoulder, _hand.position - shoulder) < 0.5f);
        }
    }
}
