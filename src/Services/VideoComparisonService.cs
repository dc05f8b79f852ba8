/*
 * Holds the timing arithmetic for side-by-side playback of two videos, plus a metadata diff
 * between them. The secondary clock is derived from the primary one. Its position is the primary
 * position scaled by the ratio of durations and shifted by a user offset limited to ±24 hours. The
 * two playback rates are chosen so that the video with the shorter timeline plays slower. When the
 * secondary drifts, NeedsResync and CalculateSyncPlaybackRate decide between a hard seek and small
 * rate nudges.
 */
using System.Globalization;

namespace GlassVideoPlayer;

internal sealed record ComparisonPropertyDifference(
    string Label,
    string PrimaryValue,
    string SecondaryValue,
    bool IsDifferent);

internal static class VideoComparisonService
{
    /// <summary>
    /// 86,400,000 ms, which is one day in either direction.
    /// </summary>
    public const double MaximumAbsoluteOffsetMs = 24 * 60 * 60 * 1000;

    /// <summary>
    /// Example: primary at 10,000 ms of 100,000, secondary 50,000 ms long, offset 500. The scale is
    /// 0.5, so the result is 5,000 + 500 = 5,500. The result is never below 0. When the secondary
    /// duration is known, it stays at most one millisecond before the end.
    /// </summary>
    public static double MapSecondaryPosition(
        double primaryMs,
        double primaryDurationMs,
        double offsetMs,
        double secondaryDurationMs)
    {
        var mapped = Math.Max(0, Sanitize(primaryMs) * CalculateTimelineScale(primaryDurationMs,
            secondaryDurationMs) + ClampOffset(offsetMs));
        return secondaryDurationMs > 0
            ? Math.Clamp(mapped, 0, Math.Max(0, secondaryDurationMs - 1))
            : mapped;
    }

    /// <summary>
    /// Returns secondary/primary, or 1 when either duration is zero, negative or non-finite, so
    /// positions then map one to one.
    /// </summary>
    public static double CalculateTimelineScale(double primaryDurationMs, double secondaryDurationMs)
    {
        var primary = Sanitize(primaryDurationMs);
        var secondary = Sanitize(secondaryDurationMs);
        return primary > 0 && secondary > 0 ? secondary / primary : 1;
    }

    /// <summary>
    /// Divides by the scale only when the secondary is longer (scale &gt; 1), slowing the primary
    /// to match. Example: user rate 1x, primary 60 s, secondary 120 s gives scale 2, so the primary
    /// plays at 0.5 while the secondary stays at 1.
    /// </summary>
    public static double CalculatePrimaryPlaybackRate(
        double primaryPlaybackRate,
        double primaryDurationMs,
        double secondaryDurationMs)
    {
        var user = double.IsFinite(primaryPlaybackRate) ? Math.Clamp(primaryPlaybackRate, 0.25, 6) : 1;
        var scale = CalculateTimelineScale(primaryDurationMs, secondaryDurationMs);
        return Math.Clamp(user / Math.Max(1, scale), 0.25, 6);
    }

    /// <summary>
    /// Mirror case of the primary rate: it multiplies only when the secondary is shorter (scale
    /// &lt; 1). Example: 120 s primary, 60 s secondary and user rate 2x give a secondary rate of
    /// 1.0, while the primary stays at 2.0. Both rates are clamped to 0.25–6.
    /// </summary>
    public static double CalculateSecondaryPlaybackRate(
        double primaryPlaybackRate,
        double primaryDurationMs,
        double secondaryDurationMs)
    {
        var user = double.IsFinite(primaryPlaybackRate) ? Math.Clamp(primaryPlaybackRate, 0.25, 6) : 1;
        var scale = CalculateTimelineScale(primaryDurationMs, secondaryDurationMs);
        return Math.Clamp(user * Math.Min(1, scale), 0.25, 6);
    }

    /// <summary>
    /// Negates the offset and rescales it onto the other timeline. For example, offset 1,000 with
    /// scale 0.5 becomes -2,000. Scale is always positive here, so the fallback branch is not
    /// taken.
    /// </summary>
    public static double MapOffsetAfterSwap(
        double offsetMs,
        double primaryDurationMs,
        double secondaryDurationMs)
    {
        var scale = CalculateTimelineScale(primaryDurationMs, secondaryDurationMs);
        return ClampOffset(scale > 0 ? -ClampOffset(offsetMs) / scale : -offsetMs);
    }

    public static double ClampOffset(double offsetMs) =>
        Math.Clamp(Sanitize(offsetMs), -MaximumAbsoluteOffsetMs, MaximumAbsoluteOffsetMs);

    /// <summary>
    /// An unset, non-positive, non-finite or 1000-and-above fps falls back to 25, which is 40 ms
    /// per frame.
    /// </summary>
    public static double FrameDurationMs(double? fps)
    {
        var value = fps > 0 && fps < 1000 && double.IsFinite(fps.Value) ? fps.Value : 25;
        return 1000 / value;
    }

    /// <summary>
    /// Drift tolerance is 450 ms while playing and 8 ms when paused. Non-finite positions always
    /// request a resync.
    /// </summary>
    public static bool NeedsResync(
        double actualSecondaryMs,
        double targetSecondaryMs,
        bool playing)
    {
        if (!double.IsFinite(actualSecondaryMs) || !double.IsFinite(targetSecondaryMs))
        {
            return true;
        }
        var drift = Math.Abs(actualSecondaryMs - targetSecondaryMs);
        return drift > (playing ? 450 : 8);
    }

    /// <summary>
    /// Drift within ±80 ms keeps the base rate. Beyond that, the correction is -drift/4000, capped
    /// at ±3%. Example: secondary 200 ms ahead gives -0.05, which clamps to -0.03, so 1x becomes
    /// 0.97.
    /// </summary>
    public static double CalculateSyncPlaybackRate(
        double baseRate,
        double actualSecondaryMs,
        double targetSecondaryMs)
    {
        var rate = double.IsFinite(baseRate) ? Math.Clamp(baseRate, 0.25, 6) : 1;
        if (!double.IsFinite(actualSecondaryMs) || !double.IsFinite(targetSecondaryMs))
        {
            return rate;
        }

        var driftMs = actualSecondaryMs - targetSecondaryMs;
        if (Math.Abs(driftMs) <= 80)
        {
            return rate;
        }
        var correction = Math.Clamp(-driftMs / 4000.0, -0.03, 0.03);
        return Math.Clamp(rate * (1 + correction), 0.25, 6);
    }

    /// <summary>
    /// Example: 80 ms at 25 fps gives "+80 ms · +2" followed by the frame-count label. A zero
    /// offset prints without a sign.
    /// </summary>
    public static string FormatOffset(double offsetMs, double? fps)
    {
        offsetMs = ClampOffset(offsetMs);
        var frameDuration = FrameDurationMs(fps);
        var frames = offsetMs / frameDuration;
        var ms = offsetMs.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture);
        var frameText = frames.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
        return $"{ms} ms · {frameText} кадров";
    }

    /// <summary>
    /// Returns four rows in a fixed order: resolution, FPS, duration and video codec. Text values
    /// compare ignoring case, fps within 0.005 and duration within 20 ms.
    /// </summary>
    public static IReadOnlyList<ComparisonPropertyDifference> CompareMetadata(
        MediaFileMetadata primary,
        MediaFileMetadata secondary)
    {
        var primaryResolution = FormatResolution(primary.Width, primary.Height);
        var secondaryResolution = FormatResolution(secondary.Width, secondary.Height);
        var primaryFps = FormatFps(primary.Fps);
        var secondaryFps = FormatFps(secondary.Fps);
        var primaryDuration = FormatDuration(primary.DurationMs);
        var secondaryDuration = FormatDuration(secondary.DurationMs);
        var primaryCodec = ValueOrUnknown(primary.VideoCodec);
        var secondaryCodec = ValueOrUnknown(secondary.VideoCodec);
        return
        [
            new ComparisonPropertyDifference(
                "Разрешение", primaryResolution, secondaryResolution,
                !string.Equals(primaryResolution, secondaryResolution, StringComparison.OrdinalIgnoreCase)),
            new ComparisonPropertyDifference("FPS", primaryFps, secondaryFps,
                !NearlyEqual(primary.Fps, secondary.Fps, 0.005)),
            new ComparisonPropertyDifference("Длительность", primaryDuration, secondaryDuration,
                !NearlyEqual(primary.DurationMs, secondary.DurationMs, 20)),
            new ComparisonPropertyDifference(
                "Видеокодек", primaryCodec, secondaryCodec,
                !string.Equals(primaryCodec, secondaryCodec, StringComparison.OrdinalIgnoreCase))
        ];
    }

    private static string FormatResolution(int? width, int? height) =>
        width is > 0 && height is > 0 ? $"{width} × {height}" : "Неизвестно";

    private static string FormatFps(double? fps) =>
        fps is > 0 ? fps.Value.ToString("0.###", CultureInfo.InvariantCulture) : "Неизвестно";

    private static string FormatDuration(double? durationMs)
    {
        if (durationMs is not > 0 || !double.IsFinite(durationMs.Value))
        {
            return "Неизвестно";
        }
        var value = TimeSpan.FromMilliseconds(durationMs.Value);
        // Casting TotalHours keeps durations over a day from wrapping, so 90,000,000 ms prints as
        // 25:00:00.000.
        return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";
    }

    private static string ValueOrUnknown(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Неизвестно" : value.Trim();

    /// <summary>
    /// Two nulls count as equal, while a null against any value always counts as different.
    /// </summary>
    private static bool NearlyEqual(double? left, double? right, double tolerance) =>
        left is null && right is null ||
        left is not null && right is not null && Math.Abs(left.Value - right.Value) <= tolerance;

    private static double Sanitize(double value) => double.IsFinite(value) ? value : 0;
}
