/*
 * Computes where a relative seek lands, building on a still-pending target so repeated steps add
 * up.
 */
namespace GlassVideoPlayer;

internal static class SeekPlanning
{
    public static double AccumulateRelativeTarget(
        double currentMs,
        double? pendingTargetMs,
        double deltaMs,
        double durationMs)
    {
        var basis = pendingTargetMs is { } pending && double.IsFinite(pending)
            ? pending
            : double.IsFinite(currentMs) ? currentMs : 0d;
        var target = basis + (double.IsFinite(deltaMs) ? deltaMs : 0d);
        // With duration 10 000 ms, pending 9 500 and delta +1 000, the result is 9 999; with an
        // unknown duration only 0 bounds it.
        var upper = durationMs > 0 && double.IsFinite(durationMs)
            ? Math.Max(0, durationMs - 1)
            : double.MaxValue;
        return Math.Clamp(target, 0, upper);
    }
}
