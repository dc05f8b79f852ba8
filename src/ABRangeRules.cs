namespace GlassVideoPlayer;

[Flags]
internal enum ABPointAdjustment
{
    None = 0,
    AClamped = 1,
    BClamped = 2,
    Swapped = 4
}

/// <summary>
/// The A–B range rules of the window: a point below zero is unset, a range
/// exists when B lies more than a tenth of a second after A, and set points
/// stay within the video with A before B.
/// </summary>
internal static class ABRangeRules
{
    public const double UnsetMs = -1;
    public const double MinimumRangeMs = 100;

    /// <summary>
    /// B must exceed A by more than 100 ms. 1000 and 1100 is no range; 1000 and 1101 is.
    /// </summary>
    public static bool HasRange(double aMs, double bMs) =>
        aMs >= 0 && bMs >= 0 && bMs - aMs > MinimumRangeMs;

    /// <summary>
    /// NaN or negative points become UnsetMs, and clamping runs only when durationMs is positive.
    /// With A=5000, B=2000 and duration 4000, A clamps to 4000. The swap then gives A=2000, B=4000,
    /// and the result is AClamped | Swapped.
    /// </summary>
    public static ABPointAdjustment Normalize(ref double aMs, ref double bMs, double durationMs)
    {
        if (double.IsNaN(aMs) || aMs < 0)
            aMs = UnsetMs;
        if (double.IsNaN(bMs) || bMs < 0)
            bMs = UnsetMs;

        var adjustment = ABPointAdjustment.None;
        if (durationMs > 0 && aMs > durationMs)
        {
            aMs = durationMs;
            adjustment |= ABPointAdjustment.AClamped;
        }
        if (durationMs > 0 && bMs > durationMs)
        {
            bMs = durationMs;
            adjustment |= ABPointAdjustment.BClamped;
        }
        if (aMs >= 0 && bMs >= 0 && aMs > bMs)
        {
            (aMs, bMs) = (bMs, aMs);
            adjustment |= ABPointAdjustment.Swapped;
        }
        return adjustment;
    }
}
