/*
 * Covers the marker helpers: creating markers, exporting them in time order as a text report and
 * as CSV, and Normalize cleaning up a loaded list. Notes are flattened to a single line and capped
 * in length.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class MarkerTests
{
    [Fact]
    public void MarkersExportAsTextAndCsvInTimeOrder()
    {
        // 65 432.4 ms appears as 00:01:05.432 and 65432, so the sub-millisecond part is dropped.
        // The note contains a comma and quotes to exercise CSV escaping.
        var late = VideoMarkerService.Create(65_432.4, "Goal, \"header\"");
        var early = VideoMarkerService.Create(1_500);
        var markers = new[] { late, early };

        var text = VideoMarkerService.ToText("match.mp4", markers);
        var csv = VideoMarkerService.ToCsv(markers);

        Assert.Contains("Файл: match.mp4", text);
        Assert.Contains("Маркеров: 2", text);
        Assert.Contains("01. 00:00:01.500 — Без заметки", text);
        Assert.Contains("02. 00:01:05.432 — Goal, \"header\"", text);
        // Timecodes and notes are quoted with inner quotes doubled. Rows are numbered after
        // sorting, so early comes first although it was passed second; line endings are normalized
        // before the comparison.
        Assert.Equal(
            "number,timecode,time_ms,note\n1,\"00:00:01.500\",1500,\"\"\n2,\"00:01:05.432\",65432,\"Goal, \"\"header\"\"\"\n",
            csv.Replace("\r\n", "\n"));
    }

    [Fact]
    public void NormalizeDropsBadTimesRenewsDuplicateIdsAndSorts()
    {
        var id = Guid.NewGuid().ToString("N");
        // NaN, negative and null entries are dropped. The Id that differs only in case counts as a
        // duplicate, and "not-a-guid" also gets a new Id, so the three survivors hold distinct
        // GUIDs in N format.
        var normalized = VideoMarkerService.Normalize(new[]
        {
            new VideoMarker { Id = id, TimeMs = 9000 },
            new VideoMarker { Id = id.ToUpperInvariant(), TimeMs = 3000 },
            new VideoMarker { Id = "not-a-guid", TimeMs = 5000 },
            new VideoMarker { TimeMs = double.NaN },
            new VideoMarker { TimeMs = -1 },
            null!
        });

        Assert.Equal(new[] { 3000d, 5000d, 9000d }, normalized.Select(marker => marker.TimeMs));
        Assert.Equal(3, normalized.Select(marker => marker.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(normalized, marker => Assert.True(Guid.TryParseExact(marker.Id, "N", out _)));
    }

    [Fact]
    public void NotesAreFlattenedAndCapped()
    {
        Assert.Equal("a b c", VideoMarkerService.NormalizeNote(" a\r\n b   c "));
        Assert.Equal(VideoMarkerService.MaximumNoteLength, VideoMarkerService.Create(0, new string('x', 500)).Text.Length);
        // Create turns a NaN time into 0, whereas Normalize drops such markers.
        Assert.Equal(0, VideoMarkerService.Create(double.NaN).TimeMs);
    }
}
