using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Solver outputs: world rotation deltas and the resulting chain positions.
    /// solved=false means no solution.
    /// </summary>
    public struct TwoBoneIKResult
    {
        public Quaternion rootRotDelta;
        public Quaternion midRotDelta;
        /// <summary>
        /// Positions are world space, like the rotation deltas above.
        /// </summary>
        public Vector3    finalMidPos;
        public Vector3    finalTipPos;
        public bool       solved;
    }
}
