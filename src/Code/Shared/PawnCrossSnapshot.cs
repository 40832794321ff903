using UnityEngine;

namespace Code.Shared
{
    public enum ProcessRole : byte
    {
        Client         = 0,
        DedicatedServer = 1,
        Host           = 2
    }

    public enum JoinMode : byte
    {
        Play    = 0,
        Spectate = 1
    }

    /// <summary>
    /// State carried for a pawn between worlds and applied to the pawn right after spawn.
    /// </summary>
    public struct PawnCrossSnapshot
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector2 Look;
        public float   YawDelta;
        /// <summary>
        /// Array field: copying the struct shares the same array, not its bytes.
        /// </summary>
        public byte[]  State;
    }
}
