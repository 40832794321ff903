/*
 * Decides hand use for held items: a two-handed item needs both arm flags, a one-handed item
 * either; HoldHand maps right to 1, and Occupied marks every hand for two-handed items.
 */
namespace Code.Shared.Climber
{
    /// <summary>Hand-occupancy rules for holding items.</summary>
    public static class ClimberHoldRules
    {
        public static bool CanHold(bool twoHanded, bool armLeft, bool armRight)
        {
            return twoHanded ? armLeft & armRight : armLeft || armRight;
        }

        public static int HoldHand(bool armRight) => armRight ? 1 : 0;

        public static bool Occupied(int hand, bool twoHanded, int holdHand)
        {
            return twoHanded || hand == holdHand;
        }
    }
}
