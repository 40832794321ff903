using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Per-held-item animation set. Holds two parallel sets of clips: the FP world
    /// authored for the unity chan model (matching what `HeldItemEntity` drives
    /// on the spawned visual), and the TP player clips the pawn plays via its
    /// `PlayerItemAnimator` when the item is held.
    ///
    /// Add this component to the held item's root GameObject inside its
    /// `AssetPack_HeldItems` prefab.
    /// </summary>
    public class ItemAnimationSet : MonoBehaviour
    {
        public AnimationClip itemIdleClip;
        public AnimationClip itemFireClip;
        public AnimationClip itemReloadClip;
        
        public AnimationClip playerIdleClip;
        public AnimationClip[] playerFireClips;
        public AnimationClip playerReloadClip;
        
        public float playerStanceYawDegrees;
    }
}
