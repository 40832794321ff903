/*
 * Links the Koth held item types to their behaviors in HeldItemBehaviorRegistry.
 */
using UnityEngine;

namespace Code.Shared.Koth
{
    public static class KothItemRegistration
    {
        /// <summary>
        /// BeforeSceneLoad runs this before the first scene loads, so both entries are in place
        /// before any scene object starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void RegisterItems()
        {
            HeldItemBehaviorRegistry.Register(HeldItemType.Shotgun, new ShotgunBehavior());
            HeldItemBehaviorRegistry.Register(HeldItemType.TestWand, new WandBehavior());
        }
    }
}
