/*
 * Keeps the cursor locked only while no unlock reason is set. Each CursorUnlockFlag acts as a bit,
 * and adding or removing one reapplies Cursor.lockState. So if two reasons are active, both must
 * be removed before the cursor locks again.
 */
using UnityEngine;

namespace Code.Shared
{
    public static class CursorLockStateHandler
    {
        private static int _cursorUnlockBitflags;

        public static bool IsLocked => _cursorUnlockBitflags == 0;

        public static bool HasUnlockFlag(CursorUnlockFlag flag)
        {
            return (_cursorUnlockBitflags & (int)flag) != 0;
        }

        public static void AddUnlockFlag(CursorUnlockFlag cursorUnlockFlag)
        {
            _cursorUnlockBitflags |= (int)cursorUnlockFlag;
            ApplyLockState();
        }

        public static void RemoveUnlockFlag(CursorUnlockFlag cursorUnlock)
        {
            _cursorUnlockBitflags &= ~(int)cursorUnlock;
            ApplyLockState();
        }

        private static void ApplyLockState()
        {
            Cursor.lockState = _cursorUnlockBitflags == 0 ? CursorLockMode.Locked : CursorLockMode.None;
        }
    }
}
