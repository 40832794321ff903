/*
 * Holds one tick of player input and turns its key bits and raw values into movement, slot choice,
 * height and cleaned-up look values.
 */
using UnityEngine;

namespace Code.Shared
{
    public struct PlayerInputPacket
    {
        public GameKeys stickyHeldKeys;
        public GameKeys clickedKeys;
        public Vector2 look;
        public float aimDistance;
        public byte bodyLowered;

        /// <summary>
        /// A bodyLowered of 0 gives 1.0 (full height) and 255 gives 0.
        /// </summary>
        public readonly float GetHeightFraction() => 1f - (bodyLowered / 255f);

        /// <summary>
        /// When several item keys are clicked, the lowest slot wins; 0 means no slot was picked.
        /// </summary>
        public readonly byte GetItemEquippedIndex()
        {
            if ((clickedKeys & GameKeys.Item1) != 0) return 1;
            if ((clickedKeys & GameKeys.Item2) != 0) return 2;
            if ((clickedKeys & GameKeys.Item3) != 0) return 3;
            if ((clickedKeys & GameKeys.Item4) != 0) return 4;
            if ((clickedKeys & GameKeys.Item5) != 0) return 5;
            if ((clickedKeys & GameKeys.Item6) != 0) return 6;
            return 0;
        }

        /// <summary>
        /// Opposite keys cancel out, and diagonals are not normalized: Forward plus Right gives (1,
        /// 1).
        /// </summary>
        public readonly Vector2 GetMovementVector()
        {
            Vector2 vector = Vector2.zero;
            if ((stickyHeldKeys & GameKeys.Forward) != 0) vector.y++;
            if ((stickyHeldKeys & GameKeys.Right) != 0) vector.x++;
            if ((stickyHeldKeys & GameKeys.Back) != 0) vector.y--;
            if ((stickyHeldKeys & GameKeys.Left) != 0) vector.x--;
            return vector;
        }

        /// <summary>
        /// Non-finite yaw or pitch becomes 0, and pitch is kept within ±89.9 degrees.
        /// </summary>
        public Vector2 GetSafeLook() => new Vector2
        {
            x = float.IsFinite(look.x) ? look.x : 0f,
            y = float.IsFinite(look.y) ? Mathf.Clamp(look.y, -89.9f, 89.9f) : 0f,
        };

        public readonly float GetSafeAimDistance() => float.IsFinite(aimDistance) ? aimDistance : 0f;
    }
}
