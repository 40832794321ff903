using System;
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared.Climber
{
    // Mixamo bone names of the climber armature; body slots 2..5 are left/right arm, left/right leg, hands and shoulders 0 left, 1 right.
    public static class ClimberArmature
    {
        private static readonly string[] Upper = { null, null, "mixamorig:LeftArm", "mixamorig:RightArm", "mixamorig:LeftUpLeg", "mixamorig:RightUpLeg" };
        private static readonly string[] Lower = { null, null, "mixamorig:LeftForeArm", "mixamorig:RightForeArm", "mixamorig:LeftLeg", "mixamorig:RightLeg" };
        private static readonly string[] End = { null, null, "mixamorig:LeftHand", "mixamorig:RightHand", "mixamorig:LeftFoot", "mixamorig:RightFoot" };

        private static string Side(int hand) => hand == 0 ? "Left" : "Right";

        public static string Clavicle(int shoulder) => $"mixamorig:{Side(shoulder)}Shoulder";

        public static string UpperBone(int slot) => Upper[slot];

        public static string LowerBone(int slot) => Lower[slot];

        public static string EndBone(int slot) => End[slot];

        public static string HoldSocket(int hand) => $"{Side(hand)}HandGripSocket";

        public static Transform FingerBone(Dictionary<string, Transform> bones, int hand, string finger, int joint) =>
            bones.TryGetValue($"mixamorig:{Side(hand)}Hand{finger}{joint}", out Transform bone) ? bone : null;

        // The hand's frame in the space `position` maps into: fingerTip runs from the wrist along the middle
        // finger, knuckleTip across the knuckles from pinky to thumb, backOfHand out of the back of the hand.
        public static void HandGeometry(int hand, Dictionary<string, Transform> bones, Transform wrist, Func<Transform, Vector3> position,
            out Vector3 fingerTip, out Vector3 knuckleTip, out Vector3 backOfHand)
        {
            Vector3 wristPosition = position(wrist);
            Transform middle = FingerBone(bones, hand, "Middle", 3) ?? FingerBone(bones, hand, "Middle", 1);
            Transform thumb = FingerBone(bones, hand, "Thumb", 1) ?? FingerBone(bones, hand, "Index", 1);
            Transform pinky = FingerBone(bones, hand, "Pinky", 1) ?? FingerBone(bones, hand, "Ring", 1);
            fingerTip = middle != null ? (position(middle) - wristPosition).normalized : (wristPosition - position(wrist.parent)).normalized;
            knuckleTip = thumb != null && pinky != null
                ? Vector3.ProjectOnPlane(position(thumb) - position(pinky), fingerTip).normalized
                : (hand == 0 ? Vector3.right : -Vector3.right);
            backOfHand = Vector3.Cross(fingerTip, knuckleTip).normalized * (hand == 0 ? 1f : -1f);
        }
    }
}
