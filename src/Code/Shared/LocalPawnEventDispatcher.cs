/*
 * Lets code react to the local player's pawn without holding a reference to it. Callers use
 * SetCurrentPawn and the Notify methods, and the matching static events fire synchronously to any
 * subscribers.
 */
using System;

namespace Code.Shared
{
    public static class LocalPawnEventDispatcher
    {
        /// <summary>
        /// Changed only by SetCurrentPawn; null means no pawn, which HasPawn reports.
        /// </summary>
        private static BasePlayablePawnLogic _currentPawn;
        public static BasePlayablePawnLogic CurrentPawn => _currentPawn;
        public static bool HasPawn => _currentPawn != null;

        /// <summary>
        /// Static events keep their subscribers reachable, so listeners must remove their handlers
        /// when they go away.
        /// </summary>
        public static event Action<BasePlayablePawnLogic> OnPawnChanged;
        public static event Action<GameType> OnGameTypeChanged;
        public static event Action<DamageType, ushort> OnInjuryChanged;
        public static event Action<ushort> OnMaxHealthChanged;
        public static event Action<bool> OnTargetReachableChanged;
        public static event Action OnPlayerDeleted;

        internal static void SetCurrentPawn(BasePlayablePawnLogic pawn)
        {
            _currentPawn = pawn;
            // The field is set before the event fires, so handlers that read CurrentPawn see the
            // new pawn.
            OnPawnChanged?.Invoke(pawn);
        }

        internal static void NotifyGameTypeChanged(GameType gameType)
        {
            OnGameTypeChanged?.Invoke(gameType);
        }

        internal static void NotifyLocalPlayerEntered(BasePlayablePawnLogic pawn)
        {
            // Only forwards the pawn's GameType; a null pawn throws here.
            NotifyGameTypeChanged(pawn.GameType);
        }

        internal static void NotifyPlayerDeleted()
        {
            OnPlayerDeleted?.Invoke();
        }

        public static void NotifyInjuryChanged(DamageType damageType, ushort newValue)
        {
            OnInjuryChanged?.Invoke(damageType, newValue);
        }

        public static void NotifyMaxHealthChanged(ushort maxHealth)
        {
            OnMaxHealthChanged?.Invoke(maxHealth);
        }

        public static void NotifyTargetReachable(bool isReachable)
        {
            OnTargetReachableChanged?.Invoke(isReachable);
        }
    }
}
