/*
 * Gathers technical facts about a media file. The player's own duration and size come first, then
 * ffprobe output for the first video stream refines them field by field. Without an ffprobe path,
 * or when ffprobe fails, the player's values come back unchanged. Cancellation surfaces as
 * OperationCanceledException. Invalid JSON falls back to the player's values, and each missing or
 * unusable field keeps its fallback.
 */
using System.Globalization;
using System.Text.Json;

namespace GlassVideoPlayer;

/// <summary>Technical facts of the original media file (ffprobe, or the player's values).</summary>
internal sealed record MediaFileMetadata(
    string FullPath,
    int? Width,
    int? Height,
    double? Fps,
    double? DurationMs,
    string? VideoCodec,
    string? ColorDescription);

internal static class MediaInfoService
{
    /// <summary>
    /// Zero or negative values become null, so a size of 0 × 0 reads as unknown; fps, codec and
    /// colour stay null here.
    /// </summary>
    public static MediaFileMetadata CreateBasic(string file, double durationMs, int width, int height) =>
        new(Path.GetFullPath(file), Positive(width), Positive(height), null, Positive(durationMs), null, null);

    public static async Task<MediaFileMetadata> LoadAsync(
        string file,
        string? ffprobe,
        double fallbackDurationMs,
        int fallbackWidth,
        int fallbackHeight,
        CancellationToken cancellationToken)
    {
        // Cancels before any work, even when ffprobe is not used.
        cancellationToken.ThrowIfCancellationRequested();
        var basic = CreateBasic(file, fallbackDurationMs, fallbackWidth, fallbackHeight);
        if (string.IsNullOrWhiteSpace(ffprobe))
        {
            return basic;
        }

        // Asks ffprobe for the container duration and the first video stream's codec, size, frame
        // rates and colour fields as JSON.
        var result = await ExternalProcessRunner.RunAsync(
            ffprobe,
            "-v error -select_streams v:0 -show_entries " +
            "format=duration:stream=codec_name,width,height,avg_frame_rate,r_frame_rate," +
            "color_range,color_transfer,color_primaries -of json " + Quote(basic.FullPath),
            cancellationToken).ConfigureAwait(false);
        // Reports a cancelled run as an exception rather than as basic data.
        if (result.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        // A failed run yields the player's values.
        return result.Success ? Parse(result.StandardOutput, basic) : basic;
    }

    private static MediaFileMetadata Parse(string json, MediaFileMetadata fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // With no streams array, this is a default JsonElement, which is not an Object;
            // ReadString then gives null and every stream field falls back.
            var stream = root.TryGetProperty("streams", out var streams) &&
                         streams.ValueKind == JsonValueKind.Array &&
                         streams.GetArrayLength() > 0
                ? streams[0]
                : default;
            var size = VideoDimensionsProbe.Parse(json);
            // Turns seconds into milliseconds: "12.5" gives 12500. A missing or unreadable
            // duration stays null.
            var durationMs = root.TryGetProperty("format", out var format)
                ? ReadDouble(format, "duration") * 1000
                : null;
            // Prefers the average rate and uses r_frame_rate only when that is missing or invalid.
            var fps = ReadRate(stream, "avg_frame_rate") ?? ReadRate(stream, "r_frame_rate");
            var colorParts = new List<string>();
            // Skips a repeat, so transfer and primaries both "bt709" give one entry.
            foreach (var name in new[] { "color_transfer", "color_primaries" })
            {
                var value = ReadString(stream, name);
                if (value is not null && !colorParts.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    colorParts.Add(value);
                }
            }
            // A missing color_range is passed as an empty string.
            var range = VideoColorRangeService.ParseProbeOutput(ReadString(stream, "color_range") ?? string.Empty);
            if (range != DetectedVideoColorRange.Unknown)
            {
                // A known range adds its description after the transfer and primaries.
                colorParts.Add(VideoColorRangeService.Describe(range));
            }

            // The with-expression keeps FullPath and replaces each field only when the probe gave
            // a value.
            return fallback with
            {
                Width = size?.Width ?? fallback.Width,
                Height = size?.Height ?? fallback.Height,
                Fps = fps ?? fallback.Fps,
                DurationMs = Positive(durationMs ?? 0) ?? fallback.DurationMs,
                VideoCodec = ReadString(stream, "codec_name") ?? fallback.VideoCodec,
                ColorDescription = colorParts.Count > 0 ? string.Join(" · ", colorParts) : fallback.ColorDescription
            };
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught; the result is the player's values.
            return fallback;
        }
    }

    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetString()?.Trim();
        // Empty text and "unknown" are treated as absent.
        return string.IsNullOrEmpty(text) || text.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? null : text;
    }

    /// <summary>
    /// Accepts only finite numbers in invariant format, so "nan" or "inf" give null.
    /// </summary>
    private static double? ReadDouble(JsonElement element, string name) =>
        double.TryParse(ReadString(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
        double.IsFinite(value)
            ? value
            : null;

    private static double? ReadRate(JsonElement element, string name)
    {
        // Rates come as "num/den": "30000/1001" gives about 29.97. A bare "25" has one part and
        // gives null.
        var parts = ReadString(element, name)?.Split('/');
        if (parts is not { Length: 2 } ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) ||
            denominator <= 0)
        {
            return null;
        }
        var rate = numerator / denominator;
        // "0/1" gives 0, which is dropped as null.
        return double.IsFinite(rate) && rate > 0 ? rate : null;
    }

    private static int? Positive(int value) => value > 0 ? value : null;

    private static double? Positive(double value) => double.IsFinite(value) && value > 0 ? value : null;
}
