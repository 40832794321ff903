/*
 * Checks ClimberHoldRules alone, with no world: which arm flags allow a hold and which hand
 * indices a grip occupies.
 */
using Code.Shared.Climber;
using Xunit;

namespace Game.Tests
{
    public class ClimberHoldRulesTests
    {
        [Fact]
        public void TwoHandedItemNeedsBothArmsAndOccupiesBothHands()
        {
            Assert.False(ClimberHoldRules.CanHold(true, true, false));
            Assert.True(ClimberHoldRules.CanHold(true, true, true));
            Assert.True(ClimberHoldRules.CanHold(false, false, true));
            Assert.False(ClimberHoldRules.CanHold(false, false, false));

            // With the right arm as holder, index 1 counts as occupied, and index 0 only when the
            // second argument is true.
            int hand = ClimberHoldRules.HoldHand(armRight: true);
            Assert.True(ClimberHoldRules.Occupied(1, false, hand));
            Assert.False(ClimberHoldRules.Occupied(0, false, hand));
            Assert.True(ClimberHoldRules.Occupied(0, true, hand));
        }
    }
}
