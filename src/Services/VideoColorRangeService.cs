/*
 * Decides whether video should be stretched from limited to full levels, based on ffprobe's
 * color_range for the first video stream. ProbeAsync runs the external tool and hands its text to
 * ParseProbeOutput, which maps the reported names onto DetectedVideoColorRange.
 * ShouldExpandToDisplayRange and ExpandLimitedChannel then apply the 16–235 levels that the shader
 * effect also uses as its defaults.
 */
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer;

internal static class VideoColorRangeService
{
    internal const double LimitedBlackLevel = 16.0 / 255.0;
    internal const double LimitedWhiteLevel = 235.0 / 255.0;

    /// <summary>
    /// Unknown is treated like limited here, so expansion happens unless the stream is positively
    /// reported as full range.
    /// </summary>
    public static bool ShouldExpandToDisplayRange(
        bool correctionEnabled,
        DetectedVideoColorRange detectedRange) =>
        correctionEnabled && detectedRange != DetectedVideoColorRange.Full;

    public static async Task<DetectedVideoColorRange> ProbeAsync(
        string? ffprobe,
        string file,
        CancellationToken cancellationToken = default)
    {
        // A missing tool or a missing file yields Unknown without starting any process.
        if (string.IsNullOrWhiteSpace(ffprobe) ||
            !File.Exists(ffprobe) ||
            !File.Exists(file))
        {
            return DetectedVideoColorRange.Unknown;
        }

        var result = await ExternalProcessRunner.RunAsync(
            ffprobe,
            "-v error -select_streams v:0 -show_entries stream=color_range " +
            "-of default=noprint_wrappers=1:nokey=1 " + Quote(file),
            cancellationToken);
        // Cancellation is rethrown to the caller, while any other failed run collapses to Unknown.
        if (result.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        return result.Success ? ParseProbeOutput(result.StandardOutput) : DetectedVideoColorRange.Unknown;
    }

    internal static DetectedVideoColorRange ParseProbeOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return DetectedVideoColorRange.Unknown;
        }

        // The first recognized token on any line decides the result. Unrecognized lines, such as
        // an "unknown" answer, are skipped.
        foreach (var token in output.Split(
                     ['\r', '\n'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "tv" or "mpeg" or "limited":
                    return DetectedVideoColorRange.Limited;
                case "pc" or "jpeg" or "full":
                    return DetectedVideoColorRange.Full;
            }
        }
        return DetectedVideoColorRange.Unknown;
    }

    /// <summary>
    /// Maps 16/255 to 0 and 235/255 to 1. For example, 125.5/255 gives 109.5/219 = 0.5. Values
    /// outside the limited range clamp to 0 or 1.
    /// </summary>
    internal static double ExpandLimitedChannel(double encodedValue) =>
        Math.Clamp(
            (encodedValue - LimitedBlackLevel) / (LimitedWhiteLevel - LimitedBlackLevel),
            0,
            1);

    internal static string Describe(DetectedVideoColorRange range) =>
        range switch
        {
            DetectedVideoColorRange.Limited => "limited (16-235)",
            DetectedVideoColorRange.Full => "full (0-255)",
            _ => "unknown (standard video levels assumed)"
        };

    /// <summary>
    /// Wraps the path in double quotes and backslash-escapes any quotes inside it, forming one
    /// argument in the command string.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
