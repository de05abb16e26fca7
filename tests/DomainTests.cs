/*
 * Tests the pure rules behind the Lucky Catch charm: when a roll wins, how a found value becomes a
 * whole copy value, how much the fish wears for one copy, a once-per-valuable claim record, and
 * the description text.
 */
using CharmGoldFish.Domain;
using Xunit;

namespace CharmGoldFish.Tests
{
    public class DomainTests
    {
        [Fact]
        public void ARollWinsOnlyStrictlyBelowTheChance()
        {
            // The chance is a percent and the roll a fraction, so 20 means 0.2. A roll of 0.19
            // wins, a roll of exactly 0.2 loses, and a zero chance loses even to a roll of 0.
            Assert.True(LuckyCatchMath.Wins(20f, 0.19));
            Assert.False(LuckyCatchMath.Wins(20f, 0.2));
            Assert.False(LuckyCatchMath.Wins(0f, 0.0));
            Assert.True(LuckyCatchMath.Wins(100f, 0.9999));
        }

        [Fact]
        public void TheCopyValueRoundsDownAndGivesNothingForNaNOrBelowOneAndIsClamped()
        {
            // Fractions are cut off, so 1234.9 gives 1234. Values of 3e9 and above are clamped to
            // int.MaxValue.
            Assert.Equal(1234, LuckyCatchMath.CopyValue(1234.9f));
            Assert.Equal(0, LuckyCatchMath.CopyValue(0.99f));
            Assert.Equal(0, LuckyCatchMath.CopyValue(float.NaN));
            Assert.Equal(int.MaxValue, LuckyCatchMath.CopyValue(3e9f));
        }

        [Fact]
        public void WearIsNothingForAnyZeroAndAtMostAHundred()
        {
            Assert.Equal(0f, LuckyCatchMath.WearForCopy(0, 2000f, 100f));
            Assert.Equal(0f, LuckyCatchMath.WearForCopy(500, 0f, 100f));
            Assert.Equal(0f, LuckyCatchMath.WearForCopy(500, 2000f, 0f));
            // Wear is the copy's share of the fish value times the wear percent: 500 / 2000 × 50 =
            // 12.5. In the next line, 5000 / 2000 × 100 = 250, which is capped at 100.
            Assert.Equal(12.5f, LuckyCatchMath.WearForCopy(500, 2000f, 50f));
            Assert.Equal(100f, LuckyCatchMath.WearForCopy(5000, 2000f, 100f));
        }

        [Fact]
        public void AValuableIsClaimedOnceUntilCleared()
        {
            var rolled = new RolledValuables();
            Assert.True(rolled.TryClaim(7));
            Assert.False(rolled.TryClaim(7));
            rolled.Clear();
            Assert.True(rolled.TryClaim(7));
        }

        [Fact]
        public void TheDescriptionHasThreeForms()
        {
            Assert.Equal("20% chance to duplicate valuables you find first. The fish pays 12.5% of their value.", LuckyCatchText.Describe(20f, 12.5f));
            Assert.Equal("20% chance to duplicate valuables you find first.", LuckyCatchText.Describe(20f, 0f));
            Assert.Equal("20% chance to duplicate valuables you find first. The fish pays their value.", LuckyCatchText.Describe(20f, 100f));
        }
    }
}
