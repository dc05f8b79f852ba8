/*
 * Computes the pixel size a video is rendered at. Width and height are swapped for quarter-turn
 * orientations, then scaled down proportionally so the longer edge fits a limit, with both sides
 * even.
 */
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

internal readonly record struct VideoPresentationSize(
    int Width,
    int Height);

internal static class VideoPresentationSizing
{
    /// <summary>
    /// Zero means no downscaling, because FitWithinMaximumEdge returns the oriented source size for
    /// any non-positive limit.
    /// </summary>
    public const int PrimaryMaximumEdge = 0;
    public const int ComparisonMaximumEdge = 0;

    public static VideoPresentationSize FitWithinMaximumEdge(
        int sourceWidth,
        int sourceHeight,
        int maximumEdge,
        VideoOrientation orientation = VideoOrientation.TopLeft)
    {
        if (sourceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        }

        if (sourceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceHeight));
        }

        // VLC reports natural dimensions independently from rotation/orientation.
        // Square presentation dimensions hide this mistake, so the renderable
        // size must account for these quarter-turn orientations explicitly.
        if (orientation is
            VideoOrientation.LeftBottom or
            VideoOrientation.RightTop or
            VideoOrientation.RightBottom or
            VideoOrientation.LeftTop)
        {
            (sourceWidth, sourceHeight) = (sourceHeight, sourceWidth);
        }

        if (maximumEdge <= 0 || Math.Max(sourceWidth, sourceHeight) <= maximumEdge)
        {
            return new VideoPresentationSize(sourceWidth, sourceHeight);
        }

        // Example: 1000x563 with limit 500 gives scale 0.5, width 500 and height floor(281.5)=281,
        // evened to 280. Math.Max keeps each side at least 2 before evening.
        var scale = maximumEdge / (double)Math.Max(sourceWidth, sourceHeight);

        var width = MakeEven(Math.Max(2, (int)Math.Floor(sourceWidth * scale)));
        var height = MakeEven(Math.Max(2, (int)Math.Floor(sourceHeight * scale)));
        return new VideoPresentationSize(width, height);
    }

    private static int MakeEven(int value)
    {
        // Drops an odd value by one. Inputs here are at least 2, so the result stays at least 2.
        return value - (value % 2);
    }
}
