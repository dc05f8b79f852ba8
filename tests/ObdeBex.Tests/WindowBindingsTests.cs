/*
 * Pins down ABRangeRules: a loop range exists only when both points are set and B lies more than
 * 100 ms after A. Normalize reorders swapped points, clamps a point that falls past the duration,
 * and leaves an unset point unset.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class WindowBindingsTests
{
    /// <summary>
    /// The value -1 counts as unset; 1000 to 1100 is exactly 100 ms and is rejected, while 1101 is
    /// accepted.
    /// </summary>
    [Theory]
    [InlineData(-1, 5_000, false)]
    [InlineData(1_000, -1, false)]
    [InlineData(1_000, 1_100, false)]
    [InlineData(1_000, 1_101, true)]
    public void ABRangeNeedsBothPointsAndMoreThanATenthOfASecond(double aMs, double bMs, bool expected)
    {
        Assert.Equal(expected, ABRangeRules.HasRange(aMs, bMs));
    }

    [Fact]
    public void ABPointSetAfterTheOtherIsSwappedIntoOrder()
    {
        double aMs = 8_000, bMs = 3_000;

        var adjustment = ABRangeRules.Normalize(ref aMs, ref bMs, 10_000);

        Assert.Equal(ABPointAdjustment.Swapped, adjustment);
        Assert.Equal(3_000, aMs);
        Assert.Equal(8_000, bMs);
        Assert.True(ABRangeRules.HasRange(aMs, bMs));
    }

    [Fact]
    public void ABPointPastTheEndIsAlignedToTheDurationAndUnsetPointsStayUnset()
    {
        // A NaN A comes back as UnsetMs, and a B of 12500 beyond the 10000 duration is clamped to
        // the duration and reported as BClamped.
        double aMs = double.NaN, bMs = 12_500;

        var adjustment = ABRangeRules.Normalize(ref aMs, ref bMs, 10_000);

        Assert.Equal(ABPointAdjustment.BClamped, adjustment);
        Assert.Equal(ABRangeRules.UnsetMs, aMs);
        Assert.Equal(10_000, bMs);
    }
}
