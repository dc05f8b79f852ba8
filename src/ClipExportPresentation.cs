/*
 * Builds localized one-line texts for clip export: a pre-export summary, a completion summary and
 * a size hint. It also turns the user's target-size input into a size plan. When a size plan or
 * limit is present it takes priority over the exact-trim and source-bitrate cases. The bitrate
 * arithmetic and validation of the plan are left to ClipSizeTargeting.
 */
using System;
using System.Globalization;

namespace GlassVideoPlayer;

internal static class ClipExportPresentation
{
    /// <summary>
    /// Cases are tried in order: target plan, exact re-encode, unknown estimate (zero or negative),
    /// then the source-bitrate estimate.
    /// </summary>
    public static string BuildOperationSummary(
        string language,
        string durationText,
        long sourceBitrateEstimateBytes,
        bool exact,
        ClipSizePlan? targetSizePlan)
    {
        if (targetSizePlan is { } targetedPlan)
        {
            return UiLocalization.Format(
                language,
                "Clip {0} · size target: up to {1}",
                durationText,
                UiLocalization.FormatBytes(targetedPlan.TargetBytes, language));
        }

        if (exact)
        {
            return UiLocalization.Format(
                language,
                "Clip {0} · final size depends on re-encoding",
                durationText);
        }

        if (sourceBitrateEstimateBytes <= 0)
        {
            return UiLocalization.Format(
                language,
                "Clip {0} · final size is not known yet",
                durationText);
        }

        return UiLocalization.Format(
            language,
            "Clip {0} · approximately {1} from source bitrate",
            durationText,
            UiLocalization.FormatBytes(sourceBitrateEstimateBytes, language));
    }

    public static string BuildCompletionSummary(string language, string durationText, long actualBytes)
        => UiLocalization.Format(
            language,
            "Clip saved · {0} · {1}",
            durationText,
            UiLocalization.FormatBytes(actualBytes, language));

    /// <summary>
    /// Commas become points and the invariant culture is used, so "12,5" and "12.5" both give 12.5.
    /// Thousands separators are not accepted, so "1,234.5" fails.
    /// </summary>
    public static bool TryParseTargetSize(string text, out double targetMiB)
        => double.TryParse(
            text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out targetMiB);

    /// <summary>
    /// Succeeds with a null plan when limiting is off. With limiting on, a missing number fails
    /// with a fixed message that callers translate. Otherwise ClipSizeTargeting decides whether the
    /// target is valid and supplies its own error.
    /// </summary>
    public static bool TryCreateSizePlan(
        bool limitSize,
        double? targetMiB,
        double durationMs,
        out ClipSizePlan? plan,
        out string error)
    {
        plan = null;
        error = String.Empty;

        if (!limitSize)
        {
            return true;
        }

        if (targetMiB is not { } megabytes)
        {
            error = "Укажи размер числом в мегабайтах.";
            return false;
        }

        if (!ClipSizeTargeting.TryCreatePlan(megabytes, durationMs, out var createdPlan, out error))
        {
            return false;
        }
        plan = createdPlan;
        return true;
    }

    /// <summary>
    /// With a limit on, the plan is computed afresh from the current inputs. An invalid target
    /// returns the translated error text in place of a summary.
    /// </summary>
    public static string BuildSizeSummary(
        string language,
        long sourceBitrateEstimateBytes,
        bool exact,
        bool limitSize,
        double? targetMiB,
        double durationMs)
    {
        if (limitSize)
        {
            if (!TryCreateSizePlan(limitSize, targetMiB, durationMs, out var plan, out var error)
                || plan is not { } created)
            {
                return UiLocalization.Translate(error, language);
            }
            // The video bitrate is shown in Mbit/s with up to two decimals in the UI language's
            // culture, so 2500 kbps reads as 2.5 or 2,5.
            return UiLocalization.Format(
                language,
                "Цель: до {0} · видео {1} Мбит/с · перекодирование H.264/AAC.",
                UiLocalization.FormatBytes(created.TargetBytes, language),
                (created.VideoBitrateKbps / 1000d).ToString("0.##", CultureInfo.GetCultureInfo(UiLocalization.Normalize(language))));
        }

        if (exact)
        {
            return UiLocalization.Translate(
                "Точная обрезка: итоговый размер зависит от содержимого и качества перекодирования.",
                language);
        }

        if (sourceBitrateEstimateBytes <= 0)
        {
            return UiLocalization.Translate(
                "Размер без ограничения зависит от битрейта исходника.",
                language);
        }

        return UiLocalization.Format(
            language,
            "Быстрая обрезка: примерно {0} по битрейту исходника. Границы зависят от ключевых кадров.",
            UiLocalization.FormatBytes(sourceBitrateEstimateBytes, language));
    }
}
