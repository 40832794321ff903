/*
 * Shared gameplay constants, including two physics layer masks for ground and interaction queries.
 */
using UnityEngine;

namespace Code.Shared
{
    public static class GameGeneral
    {
        public static int ALL_GROUND_LAYER_MASK { get; private set; }

        /// <summary>
        /// Runs before the first scene loads, so the mask is ready before any scene object reads
        /// it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitGroundLayerMask()
        {
            int charLayer = LayerMask.NameToLayer("CharacterController");

            int mask = 0;
            // A layer counts as ground when the CharacterController layer collides with it; if
            // only layers 0 and 9 collide, the mask is 513.
            for (int i = 0; i < 32; i++)
            {
                if (!Physics.GetIgnoreLayerCollision(charLayer, i)) mask |= 1 << i;
            }

            ALL_GROUND_LAYER_MASK = mask;
        }

        /// <summary>
        /// Every layer except the CharacterController and Ragdoll layers.
        /// </summary>
        public static readonly int ALL_INTERACTABLE_LAYERS =
            ~LayerMask.GetMask("CharacterController", "Ragdoll");

        public static float GRAVITY_ACCELERATION = 16f;
    }
}
