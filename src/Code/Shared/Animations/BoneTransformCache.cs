/*
 * Reuses a humanoid's last bone pose when the animation input has not changed, so that an
 * identical PawnAnimationInput skips PawnAnimator's calculation. Initialize must run first with a
 * humanoid Animator; until it succeeds, SetAnimation does nothing. On a cache miss, SetAnimation
 * calculates and applies a new pose through the PawnAnimator, then captures every found bone's
 * local position and rotation. On a hit, it writes those captured values back. _lastBones is
 * indexed the same way as _boneReferences.
 */
using UnityEngine;

namespace Code.Shared
{
    public class BoneTransformCache
    {
        private Transform[] _boneReferences;
        private PawnAnimator _pawnAnimator;
        private PawnAnimationInput _lastInput;
        private bool _hasLast;
        
        private (Vector3 pos, Quaternion rot)[] _lastBones;
        
        public void Initialize(Animator animator, PawnAnimator pawnAnimator)
        {
            // A null argument or a non-humanoid rig returns early, leaving any earlier setup in
            // place.
            if (animator == null || pawnAnimator == null || !animator.isHuman) return;
            
            _pawnAnimator = pawnAnimator;
            _boneReferences = CollectHumanoidBones(animator);
            _lastBones = new (Vector3, Quaternion)[_boneReferences.Length];
            // Re-initializing drops the cache, so the next SetAnimation always recomputes.
            _hasLast = false;
        }
        
        public void SetAnimation(PawnAnimationInput input)
        {
            if (_pawnAnimator == null) return;
            
            // The comparison is exact, field by field, so any change, even in currentTick or a
            // time value, is a miss.
            if (_hasLast && input.Equals(_lastInput))
            {
                ApplyCachedBoneTransforms(_lastBones);
                return;
            }
            
            // Calculate and apply new animation
            var animationState = _pawnAnimator.CalculateAnimation(input);
            _pawnAnimator.ApplyAnimation(animationState);
            
            // Cache the new result
            CaptureBoneTransforms(_lastBones);
            _lastInput = input;
            _hasLast = true;
        }
        
        private Transform[] CollectHumanoidBones(Animator animator)
        {
            // Grab every humanoid bone by enum, so the cache does not depend on bone naming.
            Transform[] refs = new Transform[(int)HumanBodyBones.LastBone];
            // Bones the avatar lacks come back null; capture and apply skip those slots.
            for (int i = 0; i < refs.Length; i++)
            {
                refs[i] = animator.GetBoneTransform((HumanBodyBones)i);
            }
            return refs;
        }
        
        private void CaptureBoneTransforms((Vector3 pos, Quaternion rot)[] target)
        {
            for (int i = 0; i < _boneReferences.Length; i++)
            {
                var bone = _boneReferences[i];
                if (bone != null)
                {
                    target[i] = (bone.localPosition, bone.localRotation);
                }
            }
        }
        
        private void ApplyCachedBoneTransforms((Vector3 pos, Quaternion rot)[] transforms)
        {
            for (int i = 0; i < _boneReferences.Length; i++)
            {
                var bone = _boneReferences[i];
                if (bone != null)
                {
                    bone.localPosition = transforms[i].pos;
                    bone.localRotation = transforms[i].rot;
                }
            }
        }
    }
}
