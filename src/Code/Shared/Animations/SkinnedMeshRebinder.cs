/*
 * Rebinds a visual's skinned meshes onto a skeleton in two passes over the visual's children,
 * inactive ones included. The first pass rebuilds the bone arrays of renderers listed in a
 * VisualBoneMap from the stored names. The second pass handles every other renderer, keeping its
 * own bone array but swapping each entry for the skeleton's bone of the same name. The mapped set
 * links the passes: it keeps the second from overwriting what the first assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    // Points a visual's skinned meshes at the skeleton's bones of the same names: the names come from the
    // visual's VisualBoneMap when it has one, else from the bones the renderer holds.
    public static class SkinnedMeshRebinder
    {
        public static void RebindToSkeleton(GameObject visual, Transform skeleton)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (Transform bone in skeleton.GetComponentsInChildren<Transform>(true))
                bones.TryAdd(bone.name, bone);
            // A null name, or one the skeleton lacks, gives null.
            Transform Find(string boneName) =>
                boneName != null && bones.TryGetValue(boneName, out Transform bone) ? bone : null;

            var mapped = new HashSet<SkinnedMeshRenderer>();
            foreach (VisualBoneMap map in visual.GetComponentsInChildren<VisualBoneMap>(true))
            {
                foreach (VisualBoneMap.RendererBoneData data in map.rendererData)
                {
                    if (data.renderer == null) continue;
                    var rebound = new Transform[data.boneNames.Length];
                    for (int i = 0; i < rebound.Length; i++)
                        rebound[i] = Find(data.boneNames[i]);
                    // Names with no match leave null slots here, unlike the fallback pass below.
                    data.renderer.bones = rebound;
                    data.renderer.rootBone = Find(data.rootBoneName);
                    mapped.Add(data.renderer);
                }
            }

            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (mapped.Contains(renderer)) continue;
                Transform[] held = renderer.bones;
                var rebound = new Transform[held.Length];
                for (int i = 0; i < held.Length; i++)
                    rebound[i] = held[i] != null ? Find(held[i].name) ?? held[i] : null;
                renderer.bones = rebound;
                if (renderer.rootBone != null)
                    renderer.rootBone = Find(renderer.rootBone.name) ?? renderer.rootBone;
            }
        }
    }
}
