/*
 * Turns a requested output size in mebibytes and a clip duration into constant video and audio
 * bitrates, refusing requests whose video share would fall below a floor. It also estimates a
 * trimmed clip's size from the source file's size. The bitrate math spends only part of the byte
 * target on media, and a plan's target bytes are later used to judge the real output size.
 */
namespace GlassVideoPlayer;

/// <summary>Calculates bounded constant-rate output budgets for fixed-size export.</summary>
internal readonly record struct ClipSizePlan(
    long TargetBytes,
    int VideoBitrateKbps,
    int AudioBitrateKbps,
    long EstimatedOutputBytes);

internal static class ClipSizeTargeting
{
    private const long Mebibyte = 1024L * 1024L;
    /// <summary>
    /// Only 97% of the byte target is spent on media bitrate; the rest is left for container
    /// overhead.
    /// </summary>
    private const double MuxPayloadRatio = 0.97d;
    private const int DefaultAudioBitrateKbps = 160;
    private const int MinimumVideoBitrateKbps = 250;
    private const double MaximumTargetMiB = 100_000d;

    /// <summary>
    /// Zero or negative sizes fail, so an empty or missing output never passes; an output exactly
    /// at the target passes.
    /// </summary>
    public static bool IsOutputWithinTarget(long actualBytes, ClipSizePlan plan)
        => actualBytes > 0 && actualBytes <= plan.TargetBytes;

    /// <summary>
    /// Scales the source size by the selected share of the duration: for 200,000,000 bytes with
    /// 30,000 of 120,000 ms selected, the ratio is 0.25 and the estimate is 50,000,000. Invalid
    /// input gives 0, any valid result is at least 1, and a selection longer than the total is
    /// clamped to the whole file.
    /// </summary>
    public static long EstimateDefaultOutputBytes(
        long sourceBytes,
        double selectedDurationMs,
        double totalDurationMs)
    {
        if (sourceBytes <= 0
            || !double.IsFinite(selectedDurationMs)
            || selectedDurationMs <= 0
            || !double.IsFinite(totalDurationMs)
            || totalDurationMs <= 0)
        {
            return 0;
        }

        var ratio = Math.Clamp(selectedDurationMs / totalDurationMs, 0d, 1d);
        var estimated = (double)sourceBytes * ratio;
        // Values beyond the long range saturate at long.MaxValue instead of being cast.
        if (!double.IsFinite(estimated) || estimated >= long.MaxValue)
        {
            return long.MaxValue;
        }

        return Math.Max(1L, (long)Math.Round(estimated));
    }

    public static bool TryCreatePlan(
        double targetMiB,
        double durationMs,
        out ClipSizePlan plan,
        out string error)
    {
        plan = default;
        error = string.Empty;

        // Clips of 100 ms or less are refused before any division by the duration.
        if (!double.IsFinite(durationMs) || durationMs <= 100)
        {
            error = "Фрагмент слишком короткий для расчёта целевого размера.";
            return false;
        }

        if (!double.IsFinite(targetMiB) || targetMiB <= 0 || targetMiB > MaximumTargetMiB)
        {
            error = $"Укажи размер больше 0 и не больше {MaximumTargetMiB:0} МБ.";
            return false;
        }

        var targetBytesDouble = targetMiB * Mebibyte;
        if (!double.IsFinite(targetBytesDouble) || targetBytesDouble >= long.MaxValue)
        {
            error = "Выбранный размер слишком большой.";
            return false;
        }

        var targetBytes = Math.Max(1L, (long)Math.Round(targetBytesDouble));
        var durationSeconds = durationMs / 1000d;
        // Example: 10 MiB over 60 s gives 10,485,760 × 8 × 0.97 / 60 / 1000 ≈ 1356.16 kbps,
        // floored to 1356, which leaves 1196 kbps for video after 160 kbps of audio.
        var mediaBudgetKbps = targetBytes * 8d * MuxPayloadRatio / durationSeconds / 1000d;
        var videoBitrateKbps = (int)Math.Floor(mediaBudgetKbps) - DefaultAudioBitrateKbps;
        if (videoBitrateKbps < MinimumVideoBitrateKbps)
        {
            // Reports the smallest target that reaches the video floor: for 60 s, 410 kbps needs
            // 3,170,104 bytes, shown as 3 MB.
            var minimumBytesDouble = Math.Ceiling(
                (MinimumVideoBitrateKbps + DefaultAudioBitrateKbps) * 1000d * durationSeconds / 8d / MuxPayloadRatio);
            var minimumMiB = minimumBytesDouble / Mebibyte;
            error = $"Для фрагмента такой длины выбери хотя бы {minimumMiB:0.#} МБ.";
            return false;
        }

        var workingBitrateKbps = videoBitrateKbps + DefaultAudioBitrateKbps;
        // Reverses the budget formula with the floored bitrate, so the estimate lands just under
        // the target (10,484,537 bytes in the 10 MiB example) and is capped at the target.
        var estimatedBytesDouble = workingBitrateKbps * 1000d * durationSeconds / 8d / MuxPayloadRatio;
        var estimatedBytes = Math.Min(targetBytes, Math.Max(1L, (long)Math.Ceiling(estimatedBytesDouble)));
        plan = new ClipSizePlan(targetBytes, videoBitrateKbps, DefaultAudioBitrateKbps, estimatedBytes);
        return true;
    }
}
