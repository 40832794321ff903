using UnityEngine;

namespace Code.Shared
{
    // Scene-authored spawn volume for one kind of non-player pawn.
    public class NpcSpawnVolume : MonoBehaviour
    {
        /// <summary>
        /// Volumes spawn seagulls unless the scene sets another kind.
        /// </summary>
        public GameEntities Kind = GameEntities.Seagull;
        public ItemType HeldItem; // Item equipped onto each spawned pawn.

        public int TargetCount = 3; // Per-volume demand.

        // Per-map standing cap across all volumes.
        public int WorldCap;

        public float PlayerBlockRadius = 40f; // Player exclusion radius for spawns.
        public float MinSpawnIntervalSeconds = 5f;
        public float MaxSpawnIntervalSeconds = 15f;
        public float LeashRadius = 60f; // Pawns beyond this distance of their home return.

        // Torso count bounds.
        public byte MinTorsos = 1;
        /// <summary>
        /// Both torso bounds are bytes, so they range from 0 to 255.
        /// </summary>
        public byte Torsos = 1;
    }
}
