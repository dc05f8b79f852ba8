/*
 * Manages timeline markers with short notes for each video and exports them as plain text or CSV.
 * Normalize is the step both exports pass through. It drops invalid entries, repairs or replaces
 * ids, caps the count at 500 and sorts by time, then by creation time. NormalizeNote flattens each
 * note to a single line of at most 240 characters.
 */
using System.Globalization;

namespace GlassVideoPlayer;

/// <summary>
/// Mutable data holder whose defaults give a fresh 32-hex-digit id and the current UTC time.
/// </summary>
internal sealed class VideoMarker
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double TimeMs { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

internal static class VideoMarkerService
{
    public const int MaximumNoteLength = 240;
    public const int MaximumMarkersPerVideo = 500;

    /// <summary>
    /// Non-finite or negative times become 0.
    /// </summary>
    public static VideoMarker Create(double timeMs, string? text = null) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        TimeMs = Math.Max(0, double.IsFinite(timeMs) ? timeMs : 0),
        Text = NormalizeNote(text),
        CreatedUtc = DateTime.UtcNow
    };

    public static List<VideoMarker> Normalize(IEnumerable<VideoMarker>? markers)
    {
        if (markers is null)
        {
            return [];
        }

        var result = new List<VideoMarker>();
        // Ids compare ignoring case, and parsed ids are re-rendered in "N" form, so braces,
        // hyphens and case differences collapse to one id.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in markers)
        {
            if (source is null || !double.IsFinite(source.TimeMs) || source.TimeMs < 0)
            {
                continue;
            }
            // An unparseable id gets a new Guid. An id already taken by an earlier marker is also
            // replaced, so the first occurrence keeps it.
            var id = Guid.TryParse(source.Id, out var parsed)
                ? parsed.ToString("N")
                : Guid.NewGuid().ToString("N");
            if (!ids.Add(id))
            {
                id = Guid.NewGuid().ToString("N");
                ids.Add(id);
            }
            // Builds a new marker, leaving the caller's instances unchanged. An unset CreatedUtc
            // becomes the Unix epoch, which sorts before dated markers at the same time.
            result.Add(new VideoMarker
            {
                Id = id,
                TimeMs = source.TimeMs,
                Text = NormalizeNote(source.Text),
                CreatedUtc = source.CreatedUtc == default
                    ? DateTime.UnixEpoch
                    : source.CreatedUtc.ToUniversalTime()
            });
            // The cap applies in input order before sorting, so the 500 markers kept are the first
            // valid ones encountered, not the earliest on the timeline.
            if (result.Count >= MaximumMarkersPerVideo)
            {
                break;
            }
        }
        return result.OrderBy(marker => marker.TimeMs).ThenBy(marker => marker.CreatedUtc).ToList();
    }

    public static string NormalizeNote(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Repeated passes collapse any run of spaces; for example, four spaces become two, then
        // one. Tabs are left as they are.
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }
        // Truncation happens after collapsing, so the 240-character limit counts the final text.
        return normalized[..Math.Min(normalized.Length, MaximumNoteLength)];
    }

    public static string FormatTimestamp(double timeMs)
    {
        if (!double.IsFinite(timeMs) || timeMs < 0)
        {
            timeMs = 0;
        }
        var value = TimeSpan.FromMilliseconds(timeMs);
        // Hours are not wrapped at 24, matching the duration format used in comparisons.
        return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";
    }

    public static string ToText(string videoName, IEnumerable<VideoMarker> markers)
    {
        var ordered = Normalize(markers);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("AldavelMedia — маркеры видео");
        builder.AppendLine($"Файл: {videoName}");
        builder.AppendLine($"Маркеров: {ordered.Count}");
        builder.AppendLine();
        for (var index = 0; index < ordered.Count; index++)
        {
            var marker = ordered[index];
            // Empty notes print a fixed placeholder, and entries are numbered from 01 with
            // two-digit padding.
            var note = marker.Text.Length == 0 ? "Без заметки" : marker.Text;
            builder.AppendLine($"{index + 1:00}. {FormatTimestamp(marker.TimeMs)} — {note}");
        }
        return builder.ToString();
    }

    public static string ToCsv(IEnumerable<VideoMarker> markers)
    {
        var ordered = Normalize(markers);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("number,timecode,time_ms,note");
        for (var index = 0; index < ordered.Count; index++)
        {
            var marker = ordered[index];
            builder.Append(index + 1).Append(',');
            builder.Append(Csv(FormatTimestamp(marker.TimeMs))).Append(',');
            // Rounds with banker's rounding to a whole number, so 2.5 gives 2. Invariant culture
            // keeps the digits free of culture-specific separators.
            builder.Append(Math.Round(marker.TimeMs).ToString(CultureInfo.InvariantCulture)).Append(',');
            builder.AppendLine(Csv(marker.Text));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so commas inside a note stay within one
    /// field.
    /// </summary>
    private static string Csv(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
