/*
 * Checks TimerMath's pure helpers against hand-worked values: remaining time with and without a
 * fixed step, step counting, smoothing, lifetime fraction, urgency levels, text formatting and
 * centimetre-to-pixel conversion. The precision argument of 4 rounds both values to four decimals
 * before comparing.
 */
using Xunit;

namespace ShowForgiveMeTimer.Tests
{
    // Steps of 0.25 s add up exactly in floats, so the stepped counts below are exact.
    public class TimerMathTests
    {
        [Theory]
        [InlineData(5.3f, 0.4f, 2f, 7.6f)]   // ceil(5.3) - 0.4 + 2
        [InlineData(5.3f, 3f, 2f, 7f)]       // at most one second of age comes off
        [InlineData(0f, 0.5f, 2f, 1.5f)]     // spent: removalTime - fixedAge
        [InlineData(-1f, 3f, 2f, 0f)]        // never negative
        public void RemainingPlain(float duration, float age, float removal, float expected)
        {
            Assert.Equal(expected, TimerMath.Remaining(duration, age, removal), 4);
        }

        [Theory]
        [InlineData(2f, 0f, 1f, 3f)]         // 4 prelude + 4 middle + 4 tail steps
        [InlineData(1f, 1f, 0f, 0.5f)]       // never below two steps while duration > 0
        [InlineData(0f, 0.5f, 1f, 0.5f)]
        [InlineData(0f, 3f, 1f, 0.25f)]      // at least one step past removalTime
        public void RemainingInSteps(float duration, float age, float removal, float expected)
        {
            // With a step of 0.25, every expected result is a whole number of steps: 3 is 12 steps
            // and 0.25 is a single step.
            Assert.Equal(expected, TimerMath.Remaining(duration, age, removal, 0.25f), 4);
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(0.0005f)]
        [InlineData(0.6f)]
        [InlineData(float.NaN)]
        public void RemainingFallsBackOnAStepOutOfRange(float dt)
        {
            // These comparisons take no precision argument, so the fallback must give exactly the
            // float the plain overload gives. The inputs cover both a positive and a zero
            // duration.
            Assert.Equal(TimerMath.Remaining(5.3f, 0.4f, 2f), TimerMath.Remaining(5.3f, 0.4f, 2f, dt));
            Assert.Equal(TimerMath.Remaining(0f, 0.2f, 1f), TimerMath.Remaining(0f, 0.2f, 1f, dt));
            // 0.5 is still a step: from 0.2, two steps of 0.5 reach 1.
            Assert.Equal(1f, TimerMath.Remaining(0f, 0.2f, 1f, 0.5f), 4);
        }

        [Fact]
        public void StepsUntilCountsOneStepAtLeastAndStopsOnAStuckStep()
        {
            // From 0 to 1 in steps of 0.25 takes 4 steps.
            Assert.Equal(4, TimerMath.StepsUntil(0f, 1f, 0.25f));
            // The start is already past the target, yet one step is still counted.
            Assert.Equal(1, TimerMath.StepsUntil(2f, 1f, 0.25f));
            // A zero step never advances, so the count stops at the cap of 100000.
            Assert.Equal(100000, TimerMath.StepsUntil(0f, 1f, 0f));
        }

        [Fact]
        public void SmoothTakesAtMostOneStepAndNeverGoesBelowZero()
        {
            // The second argument, 0.03, is capped at 0.02, so 4 - 0.02 = 3.98.
            Assert.Equal(3.98f, TimerMath.Smooth(4f, 0.03f, 0.02f), 4);
            // A negative second argument leaves the value unchanged.
            Assert.Equal(4f, TimerMath.Smooth(4f, -1f, 0.02f), 4);
            Assert.Equal(0f, TimerMath.Smooth(0.01f, 0.02f, 0.02f));
        }

        [Fact]
        public void FractionIsFullForAnUnknownLifetimeAndClamped()
        {
            // With a zero lifetime, the result is 1 while time remains and 0 once it is gone.
            Assert.Equal(1f, TimerMath.Fraction(3f, 0f));
            Assert.Equal(0f, TimerMath.Fraction(0f, 0f));
            Assert.Equal(0.25f, TimerMath.Fraction(2f, 8f));
            // 10 / 8 would be 1.25, which is clamped to 1.
            Assert.Equal(1f, TimerMath.Fraction(10f, 8f));
        }

        /// <summary>
        /// Both bounds are inclusive: exactly 3 already gives level 1, and exactly 1 gives level 2.
        /// </summary>
        [Theory]
        [InlineData(3.01f, 0)]
        [InlineData(3f, 1)]
        [InlineData(1.01f, 1)]
        [InlineData(1f, 2)]
        public void UrgencyAtThreeSecondsAndAtOne(float remaining, int expected)
        {
            Assert.Equal(expected, TimerMath.Urgency(remaining));
        }

        [Theory]
        [InlineData(6.41f, true, "6.5")]     // rounded up
        [InlineData(6.4f, true, "6.4")]
        [InlineData(-0.0f, true, "0.0")]     // never "-0.0"
        [InlineData(6.4f, false, "7")]
        [InlineData(7f, false, "7")]
        [InlineData(0f, false, "0")]
        public void FormatRoundsUp(float remaining, bool tenths, string expected)
        {
            Assert.Equal(expected, TimerMath.Format(remaining, tenths));
        }

        [Theory]
        [InlineData(0f, 96f)]                // unknown
        [InlineData(49f, 96f)]
        [InlineData(601f, 96f)]
        [InlineData(50f, 50f)]
        [InlineData(600f, 600f)]
        public void CmToPixelsFallsBackTo96Dpi(float dpi, float pixelsPerInch)
        {
            // 2.54 cm is one inch, so the result equals the pixels per inch in use. Zero, 49 and
            // 601 fall back to 96, while 50 and 600 are kept.
            Assert.Equal(pixelsPerInch, TimerMath.CmToPixels(2.54f, dpi), 3);
        }
    }
}
