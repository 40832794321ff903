/*
 * Serialized per-renderer data that pairs each SkinnedMeshRenderer with its bone names and root
 * bone name.
 */
using UnityEngine;

namespace Code.Shared
{
    public class VisualBoneMap : MonoBehaviour
    {
        [System.Serializable]
        public struct RendererBoneData 
        {
            public SkinnedMeshRenderer renderer;
            public string[] boneNames;
            public string rootBoneName;
        }
        
        public RendererBoneData[] rendererData;
    }
}
