/*
 * Takes a snapshot of everything that drives a pawn's animation in one frame. Its equality lets
 * BoneTransformCache reuse a pose when two snapshots match exactly. AnimationContribution is one
 * weighted clip sample that PawnAnimationState stores per layer.
 */
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Input snapshot that drives animation state.
    /// Struct with Equals is used for cache comparison to skip redundant computation.
    /// </summary>
    public struct PawnAnimationInput : System.IEquatable<PawnAnimationInput>
    {
        public Vector3 velocity;
        public Vector2 look;
        public Vector2 headLookOffset;

        public bool isGrounded;
        public float timeSinceGrounded;
        public bool isJumping;
        
        // Held item
        public bool isHoldingItem;
        public byte heldItemId;
        
        // Movement tracking
        public float cumulativeHorizontalMovement;
        /// <summary>
        /// Because this takes part in Equals, a cache hit needs the same tick value as the previous
        /// call.
        /// </summary>
        public float currentTick;
        public float maxHorizontalSpeedSquared;

        // Shooting state
        public float itemFireElapsed;
        public byte fireVariant;
        
        // Dash state
        public bool isDashing;
        public bool dashIsGrounded;
        public float dashElapsed;
        public Vector3 dashDirection;

        public bool isCrouching;
        public bool isSliding;
        public bool isNoclip;

        /// <summary>
        /// Every field must appear here. A field left out would let changes to it reuse a stale
        /// cached pose. Floats use ==, so a NaN field never matches. The Vector Equals calls
        /// compare components exactly, not approximately.
        /// </summary>
        public bool Equals(PawnAnimationInput o)
        {
            return
                velocity.Equals(o.velocity) &&
                look.Equals(o.look) &&
                headLookOffset.Equals(o.headLookOffset) &&
                isGrounded == o.isGrounded &&
                timeSinceGrounded == o.timeSinceGrounded &&
                isJumping == o.isJumping &&
                isHoldingItem == o.isHoldingItem &&
                heldItemId == o.heldItemId &&
                cumulativeHorizontalMovement == o.cumulativeHorizontalMovement &&
                currentTick == o.currentTick &&
                maxHorizontalSpeedSquared == o.maxHorizontalSpeedSquared &&
                itemFireElapsed == o.itemFireElapsed &&
                fireVariant == o.fireVariant &&
                isDashing == o.isDashing &&
                dashIsGrounded == o.dashIsGrounded &&
                dashElapsed == o.dashElapsed &&
                dashDirection.Equals(o.dashDirection) &&
                isCrouching == o.isCrouching &&
                isSliding == o.isSliding &&
                isNoclip == o.isNoclip;
        }
    }

    /// <summary>
    /// Weights are stored raw. NormalizeLayer later rescales a layer whose total is positive and
    /// differs from 1 by more than 0.001. For example, weights 0.5 and 1.5 total 2 and become 0.25
    /// and 0.75.
    /// </summary>
    public struct AnimationContribution
    {
        public int clipIndex;
        public float time;
        public float weight;

        public AnimationContribution(int clipIndex, float time, float weight)
        {
            this.clipIndex = clipIndex;
            this.time = time;
            this.weight = weight;
        }
    }
}
