using System;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>Collapse math and canonical mesh binding for HumanoidAppendages.</summary>
    public static class HumanoidAppendage
    {
        /// <summary>Non-zero so a child keeps its rest transform under a collapsed parent scale.</summary>
        public const float CollapsedScale = 0.0001f;

        /// <summary>Canonical segment order: Head, LeftArm, RightArm, LeftLeg, RightLeg.</summary>
        public static readonly HumanoidAppendages[] Each =
        {
            HumanoidAppendages.Head,
            HumanoidAppendages.LeftArm,
            HumanoidAppendages.RightArm,
            HumanoidAppendages.LeftLeg,
            HumanoidAppendages.RightLeg,
        };

        /// <summary>
        /// True when any bit is shared. With None as the appendage, it is always false.
        /// </summary>
        public static bool Has(this HumanoidAppendages set, HumanoidAppendages appendage) => (set & appendage) != 0;

        /// <summary>Index within `Each` (the canonical lock-step position), or -1 for a name not in `Each`.</summary>
        public static int Index(HumanoidAppendages appendage) => Array.IndexOf(Each, appendage);

        /// <summary>The humanoid rig bone naming one appendage's root, or Hips for any other value.</summary>
        public static HumanBodyBones RootBone(HumanoidAppendages appendage)
        {
            // None and combined flags such as All fall through to Hips.
            switch (appendage)
            {
                case HumanoidAppendages.Head: return HumanBodyBones.Head;
                case HumanoidAppendages.LeftArm: return HumanBodyBones.LeftUpperArm;
                case HumanoidAppendages.RightArm: return HumanBodyBones.RightUpperArm;
                case HumanoidAppendages.LeftLeg: return HumanBodyBones.LeftUpperLeg;
                case HumanoidAppendages.RightLeg: return HumanBodyBones.RightUpperLeg;
                default: return HumanBodyBones.Hips;
            }
        }

        /// <summary>This appendage's slot in a humanoid mesh asset's bone groups, or 1 for any other
        /// value.</summary>
        public static int BodySlot(HumanoidAppendages appendage)
        {
            // These match the ClimberBodySlots values. The fallback 1 is the torso slot.
            switch (appendage)
            {
                case HumanoidAppendages.Head: return 0;
                case HumanoidAppendages.LeftArm: return 2;
                case HumanoidAppendages.RightArm: return 3;
                case HumanoidAppendages.LeftLeg: return 4;
                case HumanoidAppendages.RightLeg: return 5;
                default: return 1;
            }
        }

        /// <summary>Missing appendages are collapsed to 0.0001 scale; present parts get their uniform 1:1
        /// scale restored. They are never hidden.</summary>
        public static void Collapse(Animator animator, HumanoidAppendages missing)
        {
            if (animator == null)
            {
                return;
            }
            // Every appendage's root is written on each call. A present part is reset to exactly
            // one, which overwrites any other scale on that bone.
            foreach (HumanoidAppendages appendage in Each)
            {
                Transform bone = animator.GetBoneTransform(RootBone(appendage));
                // A rig without this bone is skipped. The other appendages are still set.
                if (bone != null)
                {
                    bone.localScale = missing.Has(appendage) ? Vector3.one * CollapsedScale : Vector3.one;
                }
            }
        }
    }
}
