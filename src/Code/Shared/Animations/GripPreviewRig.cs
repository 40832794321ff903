using UnityEngine;

namespace Code.Shared
{
    /// <summary>Editor preview prop: holds an item in the right fist and steers the left hand to its secondary grip.</summary>
    [ExecuteAlways]
    public class GripPreviewRig : MonoBehaviour
    {
        [SerializeField] private Animator _animator;
        [SerializeField] private Transform _heldItem;

        /// <summary>
        /// With ExecuteAlways this runs every frame in edit mode too, so each step only changes
        /// what differs.
        /// </summary>
        private void Update()
        {
            if (_animator == null || _heldItem == null) return;
            var fist = FistFrame.Attach(_animator, false);
            if (fist == null) return;
            // The item is reparented only when needed. Passing false keeps its local offset
            // instead of its world pose.
            if (_heldItem.parent != fist) _heldItem.SetParent(fist, false);
            var anchor = _heldItem.GetComponentInChildren<GripPoint>();
            // Alignment runs after parenting, so the anchor is placed relative to the fist frame.
            if (anchor != null) HeldItemPlacement.AlignItemToHand(_heldItem, anchor.transform);

            // Secondary grip: the left fist meets it, and the left palm faces it.
            var secondary = _heldItem.GetComponentInChildren<SecondaryGripPoint>();
            var leftFist = FistFrame.Attach(_animator, true);
            if (secondary != null && leftFist != null)
            {
                var hand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
                // The offset and rebase relate the hand bone to the left fist frame. They let the
                // IK place the fist, not the wrist, on the grip.
                HeldItemPlacement.ResolveLeftGrip(hand, leftFist,
                    out Vector3 offset, out Quaternion rebase);
                HeldItemPlacement.ApplyLeftHandIK(_animator.GetBoneTransform(HumanBodyBones.LeftUpperArm),
                    _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm), hand, secondary.transform,
                    offset, rebase);
            }
        }
    }
}
