/*
 * Holds layer names for code that places objects on layers, plus a helper that applies one layer
 * index to a whole hierarchy.
 */
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Named Unity layers. Read values through
    /// LayerMask.NameToLayer instead of hardcoding indices.
    /// </summary>
    public static class GameObjectLayers
    {
        /// <summary>
        /// Unlike the names, this is already an index and can be passed straight to SetRecursive.
        /// </summary>
        public const int Default = 0;

        public const string PlayerPortrait = "PlayerPortrait";

        public const string Portal = "Portal";

        public const string Ragdoll = "Ragdoll";

        public const string CharacterController = "CharacterController";

        public const string Hurtbox = "Hurtbox";

        public const string Interactable = "Interactable";

        /// <summary>
        /// Recurses depth-first through every descendant, inactive ones included, giving each the
        /// same layer.
        /// </summary>
        public static void SetRecursive(GameObject root, int layer)
        {
            root.layer = layer;
            foreach (Transform child in root.transform)
                SetRecursive(child.gameObject, layer);
        }
    }
}
