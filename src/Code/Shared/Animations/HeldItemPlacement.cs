using UnityEngine;

namespace Code.Shared
{
    /// <summary>Carries a held item into a hand: the GripPoint's pose lands on the hand's grip pose,
    /// item children following at their own offsets. The math is split out from the transform work.</summary>
    public static class HeldItemPlacement
    {
        /// <summary>
        /// The item's local pose is the inverse of the grip's pose in item space, so item × grip is
        /// the identity and the grip lands on the parent's origin. Example: a grip at (0,0,0.1)
        /// with no rotation gives a local position of (0,0,-0.1).
        /// </summary>
        public static GripAlignmentResult AlignItemToHandMath(Vector3 gripLocalPos, Quaternion gripLocalRot)
        {
            Quaternion invRot = Quaternion.Inverse(gripLocalRot);
            return new GripAlignmentResult
            {
                localPosition = invRot * -gripLocalPos,
                localRotation = invRot,
            };
        }
        /// <summary>Sets the item's local transform so that its GripPoint lands on the parent's origin,
        /// computed from the GripPoint's pose relative to the item root.</summary>
        public static void AlignItemToHand(Transform itemRoot, Transform gripPoint)
        {
            if (itemRoot == null || gripPoint == null) return;
            // Resetting first makes the item's rotation match its parent's. The grip measurement
            // below then does not depend on the previous placement.
            itemRoot.localPosition = Vector3.zero;
            itemRoot.localRotation = Quaternion.identity;
            // InverseTransformPoint returns an unscaled item-local point. Scaling by localScale
            // turns it into an offset in parent units, which is valid while the local rotation is
            // identity.
            Vector3 gripLocalPos = Vector3.Scale(itemRoot.InverseTransformPoint(gripPoint.position), itemRoot.localScale);
            Quaternion gripLocalRot = Quaternion.Inverse(itemRoot.rotation) * gripPoint.rotation;

            GripAlignmentResult result = AlignItemToHandMath(gripLocalPos, gripLocalRot);
            itemRoot.localRotation = result.localRotation;
            itemRoot.localPosition = result.localPosition;
        }

        /// <summary>The fist's offset and inverse rotation in hand space, for use by the left-hand IK.</summary>
        public static void ResolveLeftGrip(Transform hand, Transform fist,
            out Vector3 palmOffset, out Quaternion handRebase)
        {
            // The offset runs along the hand's axes but at world length, because it is multiplied
            // by lossyScale. Callers rotate it by a world rotation and subtract it from a world
            // position.
            palmOffset = Vector3.Scale(
                hand.InverseTransformPoint(fist.position), hand.lossyScale);
            // The inverse of the fist's rotation in hand space. Right-multiplying a grip rotation
            // by it yields the hand rotation that puts the fist's rotation on the grip.
            handRebase = Quaternion.Inverse(
                Quaternion.Inverse(hand.rotation) * fist.rotation);
        }

        public static LeftHandIKResult ApplyLeftHandIKMath(Vector3 upperArmPos, Vector3 lowerArmPos,
            Vector3 handPos, Vector3 gripTargetPos, Quaternion gripTargetRot,
            Vector3 palmOffset, Quaternion handRebase)
        {
            // The hand takes the grip's rotation, rebased by the fist's rotation in hand space.
            Quaternion targetRotation = gripTargetRot * handRebase;
            // The wrist target sits back from the grip by the rotated palm offset.
            Vector3 target = gripTargetPos - targetRotation * palmOffset;
            TwoBoneIKResult ikResult = TwoBoneIK.SolveMath(upperArmPos, lowerArmPos, handPos, target,
                lowerArmPos);
            return new LeftHandIKResult
            {
                ikResult = ikResult,
                handRotation = targetRotation,
            };
        }

        public static void ApplyLeftHandIK(Transform upperArm, Transform lowerArm, Transform hand,
            Transform gripTarget, Vector3 palmOffset, Quaternion handRebase)
        {
            if (upperArm == null || lowerArm == null || hand == null || gripTarget == null) return;
            LeftHandIKResult result = ApplyLeftHandIKMath(
                upperArm.position, lowerArm.position, hand.position, gripTarget.position,
                gripTarget.rotation, palmOffset, handRebase);
            // When the solve fails, the arm and hand keep their animated pose.
            if (!result.ikResult.solved) return;
            // The upper arm turns first because rotating it carries the lower arm and hand along
            // with it.
            upperArm.rotation = result.ikResult.rootRotDelta * upperArm.rotation;
            lowerArm.rotation = result.ikResult.midRotDelta * lowerArm.rotation;
            hand.rotation = result.handRotation;
            // The position is set last, from the final hand rotation, so the fist lands on the
            // grip target even if the solved chain ends slightly off it.
            hand.position = gripTarget.position - result.handRotation * palmOffset;
        }
    }
}
