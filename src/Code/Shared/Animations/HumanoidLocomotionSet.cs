/*
 * Bundles the clips a humanoid pawn uses, one slot per locomotion state, with forward, back, left
 * and right variants for walking, air dashing and crouch walking. It also defines the per-layer
 * mask and blend mode. Nothing here checks the slots for null.
 */
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Locomotion clips per movement state and direction for a humanoid pawn.
    /// </summary>
    [CreateAssetMenu(fileName = "HumanoidLocomotionSet", menuName = "Animation/Humanoid Locomotion Set")]
    public class HumanoidLocomotionSet : ScriptableObject
    {
        public AnimationClip idleClip;

        public AnimationClip walkForwardClip;
        public AnimationClip walkBackClip;
        public AnimationClip walkLeftClip;
        public AnimationClip walkRightClip;

        public AnimationClip jumpClip;
        public AnimationClip fallClip;

        public AnimationClip groundDashClip;

        public AnimationClip airDashForwardClip;
        public AnimationClip airDashBackClip;
        public AnimationClip airDashLeftClip;
        public AnimationClip airDashRightClip;

        public AnimationClip crouchIdleClip;
        public AnimationClip crouchWalkForwardClip;
        public AnimationClip crouchWalkBackClip;
        public AnimationClip crouchWalkLeftClip;
        public AnimationClip crouchWalkRightClip;

        public AnimationClip slideClip;

        public AnimationClip noclipClip;
    }

    /// <summary>
    /// Describes one blend layer: an optional AvatarMask limiting which bones it affects, and
    /// whether it adds onto the layers below instead of overriding them.
    /// </summary>
    public struct AnimationLayerDef
    {
        public AvatarMask mask;
        public bool isAdditive;

        /// <summary>
        /// With no arguments this gives a null mask and a non-additive layer, the same as the
        /// struct's default value.
        /// </summary>
        public AnimationLayerDef(AvatarMask mask = null, bool isAdditive = false)
        {
            this.mask = mask;
            this.isAdditive = isAdditive;
        }
    }
}
