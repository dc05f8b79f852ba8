/*
 * Holds an export request's mode, time range and timestamps; contact sheets produce one output
 * file, other modes one per timestamp.
 */
using System.Windows.Media.Imaging;

namespace GlassVideoPlayer;

/// <summary>Immutable frame export request.</summary>
internal sealed record FrameExportPlan(
    FrameExportMode Mode,
    double StartMs,
    double EndMs,
    IReadOnlyList<double> TimestampsMs)
{
    public bool IsContactSheet => Mode == FrameExportMode.ContactSheet;
    public int OutputFileCount => IsContactSheet ? 1 : TimestampsMs.Count;
}

internal sealed record ContactSheetFrame(BitmapSource Bitmap, double TimeMs);
