using System;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>The gear grip: a fist pose over the wrist, kept as a child transform of the hand bone.
    /// Gear logic attaches held items to it.
    /// </summary>
    public static class FistFrame
    {
        /// <summary>Palm depth as a fraction of the knuckle width.</summary>
        public const float PalmDepth = 0.3f;

        // T-pose fallback geometry.
        private const float HandLengthPerForearm = 0.5f;
        private const float KnuckleWidthPerHandLength = 0.6f;
        /// <summary>
        /// Fixed rotations that do not depend on the rig. Resolve puts them on top of the animator
        /// root's rotation, so every avatar gets the same grip orientation in root space.
        /// </summary>
        public static readonly Quaternion CanonicalRight = new Quaternion(0.6772623f, -0.35035956f, -0.118735105f, 0.6359764f);
        public static readonly Quaternion CanonicalLeft = new Quaternion(0.6772066f, 0.35034913f, 0.11876653f, 0.6360357f);

        /// <summary>The grip rotation relative to the animator's root; its +Z carries whatever the item's local +Z must.</summary>
        public static Quaternion Canonical(bool left) => left ? CanonicalLeft : CanonicalRight;

        /// <summary>The grip child's name, the single search key.</summary>
        public const string RightName = "RightFistFrame";
        /// <summary>
        /// Attach finds an existing grip only by this name. Renaming it makes Attach add a second
        /// child to hands that already carry the old one.
        /// </summary>
        public const string LeftName = "LeftFistFrame";

        public static string Name(bool left) => left ? LeftName : RightName;

        /// <summary>Fist rotation from the hand's joints: +Z along the palm normal, +Y along the
        /// wrist→middle finger direction.</summary>
        public static Quaternion KnuckleRotation(bool left, Vector3 wrist, Vector3 index, Vector3 middle, Vector3 pinky)
        {
            // The finger direction stays exact and the normal is bent to fit it. Together they
            // give LookRotation two perpendicular axes, so neither is adjusted further.
            Vector3 fingers = (middle - wrist).normalized;
            Vector3 normal = PalmNormal(left, wrist, index, pinky);
            // Re-orthogonalize so the palm normal is perpendicular to the finger direction.
            normal = (normal - fingers * Vector3.Dot(normal, fingers)).normalized;
            // If wrist, index and pinky are collinear the normal is zero and there is no palm
            // plane to orient by.
            return Quaternion.LookRotation(normal, fingers);
        }

        /// <summary>The item's anchor: the knuckle midpoint, offset along the palm normal by PalmDepth
        /// times the knuckle width.</summary>
        public static Vector3 KnuckleCenter(bool left, Vector3 wrist, Vector3 index, Vector3 pinky)
        {
            // Example: index at (0,0,0), pinky at (0.08,0,0). The width is 0.08, so the anchor
            // sits 0.3 × 0.08 = 0.024 along the normal from the midpoint (0.04,0,0).
            return (index + pinky) * 0.5f + PalmNormal(left, wrist, index, pinky) * (PalmDepth * (pinky - index).magnitude);
        }

        /// <summary>The same anchor from hand length alone: the hand length out along the rotation's own Y,
        /// and a fixed fraction of it along Z.</summary>
        public static Vector3 TPoseCenter(Vector3 forearm, Vector3 wrist, Quaternion rotation)
        {
            // Example: a 0.25 forearm gives a hand length of 0.125, so the anchor is 0.125 along Y
            // and 0.0225 along Z. 0.18 is KnuckleWidthPerHandLength × PalmDepth (0.6 × 0.3).
            float handLength = HandLengthPerForearm * (wrist - forearm).magnitude;
            return wrist + rotation * Vector3.up * handLength + rotation * Vector3.forward * (0.18f * handLength);
        }

        private static Vector3 PalmNormal(bool left, Vector3 wrist, Vector3 index, Vector3 pinky)
        {
            // Index and little finger swap sides between the hands, which flips the cross product.
            // Negating it for the right hand makes both normals face the same side of the palm.
            Vector3 normal = Vector3.Cross(index - wrist, pinky - wrist).normalized;
            return left ? normal : -normal;
        }

        /// <summary>
        /// Gives the grip pose in the hand bone's local space, measured in the muscle zero pose, so
        /// it does not depend on the clip playing at the time. Returns false, with zero position
        /// and identity rotation, when either arm bone is missing or the avatar is not humanoid.
        /// </summary>
        public static bool Resolve(Animator animator, bool left, out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = Vector3.zero;
            localRotation = Quaternion.identity;
            var hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            var forearm = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            // HumanPoseHandler below needs a human avatar, so a generic rig is rejected here.
            if (hand == null || forearm == null || animator.avatar == null || !animator.avatar.isHuman) return false;

            // Anchor at the knuckles of the index and little fingers; T-pose fallback when either is missing.
            var index = animator.GetBoneTransform(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
            var pinky = animator.GetBoneTransform(left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal);
            Vector3 position = default;
            Quaternion rotation = Quaternion.identity;
            // The rig is posed only for the duration of the sample. Any other bone pose read
            // inside the lambda is the zero pose, not the animated one.
            FistFrame.InMuscleZeroPose(animator, () =>
            {
                Quaternion rot = animator.transform.rotation * Canonical(left);
                Vector3 anchor = index != null && pinky != null
                    ? FistFrame.KnuckleCenter(left, hand.position, index.position, pinky.position)
                    : FistFrame.TPoseCenter(forearm.position, hand.position, rot);
                // Stored relative to the hand so the grip child follows the hand bone as it
                // animates.
                position = hand.InverseTransformPoint(anchor);
                rotation = Quaternion.Inverse(hand.rotation) * rot;
            });
            localPosition = position;
            localRotation = rotation;
            return true;
        }

        /// <summary>Creates the fist grip as a child of the hand bone if it is missing; idempotent.</summary>
        public static Transform Attach(Animator animator, bool left)
        {
            var hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            if (hand == null) return null;
            var existing = hand.Find(Name(left));
            if (existing != null) return existing;
            // If Resolve fails, nothing is created and the caller gets null.
            if (!Resolve(animator, left, out Vector3 pos, out Quaternion rot)) return null;
            var fist = new GameObject(Name(left)).transform;
            // worldPositionStays is false, so the values below are taken as local to the hand.
            fist.SetParent(hand, false);
            fist.localPosition = pos;
            fist.localRotation = rot;
            return fist;
        }

        /// <summary>Puts the whole skeleton in the muscle zero pose, runs the sample, and restores
        /// the rig's local poses afterwards.</summary>
        public static void InMuscleZeroPose(Animator animator, Action sample)
        {
            // Inactive transforms are included so every transform the pose handler may touch is
            // restored afterwards. SetHumanPose overwrites the rig, so the snapshot must come
            // first.
            var bones = animator.transform.GetComponentsInChildren<Transform>(true);
            var positions = new Vector3[bones.Length];
            var rotations = new Quaternion[bones.Length];
            var scales = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                positions[i] = bones[i].localPosition;
                rotations[i] = bones[i].localRotation;
                scales[i] = bones[i].localScale;
            }

            using (var handler = new HumanPoseHandler(animator.avatar, animator.transform))
            {
                // Every muscle is zero and the body rotation is identity. The pose is therefore
                // the same whatever the rig was showing before.
                var pose = new HumanPose
                {
                    bodyPosition = Vector3.up,
                    bodyRotation = Quaternion.identity,
                    muscles = new float[HumanTrait.MuscleCount],
                };
                handler.SetHumanPose(ref pose);
                sample();
            }

            // Restoring local rather than world values makes the result independent of the order
            // of bones in the array.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = positions[i];
                bones[i].localRotation = rotations[i];
                bones[i].localScale = scales[i];
            }
        }
    }
}
