using System;
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared.Climber
{
    //Helpers shared between the ModularCentipedeRig and the ModularRagdollRig:
    //both clone the same VisualBoneMap-calibrated armatures, so the two builders literally share the bone path
    public static class ClimberPartClones
    {
        //every Transform of a prefab's hierarchy by name - built once per source so cloning a few dozen parts is a handful of dictionary lookups
        public static Dictionary<string, Transform> BoneTable(Transform armature)
        {
            Dictionary<string, Transform> table = new();

            // If names repeat, the last Transform visited wins, and lookups by that name return
            // only it.
            foreach (Transform child in armature.GetComponentsInChildren<Transform>(true)) table[child.name] = child;

            return table;
        }

        public static Transform InstantiateArmature(GameObject armaturePrefab, Transform holder)
        {
            Transform armature = UnityEngine.Object.Instantiate(armaturePrefab, holder).transform;

            //the rig drives it by DIRECT bone animation, no Animator
            if (armature.TryGetComponent(out Animator animator)) UnityEngine.Object.Destroy(animator);

            armature.localPosition = Vector3.zero;
            armature.localRotation = Quaternion.identity;

            return armature;
        }

        //Grafts one part's visual: collect every bone name its skinning reads, then rebind onto the skeleton under the holder
        public static void AttachPart(Transform holder, ItemType part, HashSet<string> referenced)
        {
            AddressableName? visual = ClimberPartRegistry.VisualOf(part);

            // A part with no registered visual, or an asset that fails to load, is skipped and
            // adds no bones.
            if (!visual.HasValue) return;

            GameObject asset = AddressableCache.GetAssetSync(visual.Value);

            if (asset == null) return;

            GameObject attached = UnityEngine.Object.Instantiate(asset, holder);

            attached.transform.localPosition = Vector3.zero;
            attached.transform.localRotation = Quaternion.identity;

            VisualBoneMap boneMap = attached.GetComponent<VisualBoneMap>();

            if (boneMap != null)
                foreach (VisualBoneMap.RendererBoneData rendererData in boneMap.rendererData) {
                    foreach (string boneName in rendererData.boneNames)
                        if (!string.IsNullOrEmpty(boneName))
                            referenced.Add(boneName);

                    if (!string.IsNullOrEmpty(rendererData.rootBoneName)) referenced.Add(rendererData.rootBoneName);
                }

            // Bone names are collected first, so Prune keeps them even after the part is rebound
            // to the holder's skeleton.
            SkinnedMeshRebinder.RebindToSkeleton(attached, holder);
        }

        public static void Prune(Transform armature, Dictionary<string, Transform> bones, HashSet<string> referenced)
        {
            //keep every bone any attached part uses, plus all of each kept bone's ancestors up to the armature
            HashSet<Transform> kept = new() { armature };

            // The walk stops at the first ancestor already kept, because Add then returns false. A
            // shared chain is climbed only once.
            foreach (string boneName in referenced)
                if (bones.TryGetValue(boneName, out Transform bone))
                    for (Transform step = bone; step != null && kept.Add(step); step = step.parent) { }

            //anything not kept whose parent is kept gets destroyed: destroying one destroys its whole subtree
            List<Transform> doomed = new();

            // Only the topmost unkept bone of each branch is listed, since its subtree goes with
            // it.
            foreach (Transform bone in bones.Values)
                if (bone != null && !kept.Contains(bone) && bone.parent != null && kept.Contains(bone.parent))
                    doomed.Add(bone);

            // Object.Destroy takes effect at the end of the frame, so pruned bones still exist
            // until then.
            foreach (Transform bone in doomed) UnityEngine.Object.Destroy(bone.gameObject);
        }
    }
}
