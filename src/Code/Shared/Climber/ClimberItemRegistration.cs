/*
 * Before the first scene loads, registers a ClimberLimbBehavior for each limb part, keyed by the
 * held item type that part maps to.
 */
using UnityEngine;

namespace Code.Shared.Climber
{
    public static class ClimberItemRegistration
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void RegisterItems()
        {
            foreach (ItemType partType in ClimberPartRegistry.LimbParts)
                HeldItemBehaviorRegistry.Register(
                    ClimberPartRegistry.HeldTypeOf(partType).Value,
                    new ClimberLimbBehavior(partType)
                );
        }
    }
}
