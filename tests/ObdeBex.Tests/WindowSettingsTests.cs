/*
 * Checks how PlayerSettings handles JSON and how PlaybackPositionRules behaves. A partial settings
 * file must deserialize with every collection non-null and every enum-name default parseable. A
 * round trip through System.Text.Json must keep per-file dictionaries, null list items and null
 * key bindings. The resume tests call Store through a helper that passes the window's limits, and
 * Resolve picks the saved position, asks first, or returns 0 according to ResumePlaybackMode.
 */
using System.Text.Json;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class WindowSettingsTests
{
    [Fact]
    public void SettingsFileThatNamesFewValuesKeepsTheDefaultsTheLoaderAccepts()
    {
        // Only two properties are named; all the others come from PlayerSettings' initializer
        // defaults.
        var settings = JsonSerializer.Deserialize<PlayerSettings>("{\"Volume\":40,\"ResumeMode\":\"Ask\"}")!;

        Assert.Equal(40, settings.Volume);
        Assert.Equal("Ask", settings.ResumeMode);
        // The code indexes these without a null check.
        Assert.NotNull(settings.PlaybackPositions);
        Assert.NotNull(settings.AudioTrackSelections);
        Assert.NotNull(settings.VideoMarkers);
        Assert.NotNull(settings.QuickFileActions.ActionFolders);
        Assert.NotNull(settings.KeyBindings);
        // The loader replaces every enum name it cannot parse: the defaults must parse.
        Assert.Equal(FrameCopyMode.OriginalResolution, Enum.Parse<FrameCopyMode>(settings.FrameCopyMode));
        Assert.Equal(SeekPreviewQualityMode.Fast, Enum.Parse<SeekPreviewQualityMode>(settings.SeekPreviewQuality));
        Assert.Equal(FrameImageFormat.Png, Enum.Parse<FrameImageFormat>(settings.FrameExport.Format));
        Assert.Equal(FrameExportMode.Current, Enum.Parse<FrameExportMode>(settings.FrameExport.Mode));
        Assert.Equal(FrameImageFormat.Jpeg, Enum.Parse<FrameImageFormat>(settings.QuickScreenshot.Format));
        // A new instance is used here because the deserialized one carries ResumeMode "Ask".
        Assert.Equal(ResumePlaybackMode.Automatic, Enum.Parse<ResumePlaybackMode>(new PlayerSettings().ResumeMode));
    }

    [Fact]
    public void SettingsRoundTripWithTheSaveAndLoadOptionsKeepsPerFileEntriesAndNulls()
    {
        const string video = @"C:\Videos\clip.mp4";
        var saved = new PlayerSettings { Volume = 35, Language = "ru", UpdateChannel = "beta" };
        saved.PlaybackPositions[video] = new PlaybackPositionState { PositionMs = 61000, UpdatedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        saved.AudioTrackSelections[video] = 2;
        saved.VideoMarkers[video] = new List<VideoMarker> { VideoMarkerService.Create(1500, "note") };
        // The null first item must come back as a null slot, not be dropped, so the second folder
        // keeps its position.
        saved.QuickFileActions.ActionFolders = new List<string?> { null, @"D:\Keep" };
        saved.KeyBindings["file.open"] = "Ctrl+O";
        // A key bound to null must load as a present key with a null value, which is different
        // from an absent key.
        saved.KeyBindings["playlist.next"] = null;
        saved.UserBindingPreset = new StoredBindingPreset { Name = "Mine", Bindings = new() { ["file.open"] = "Ctrl+O" } };

        // SavePlayerSettings writes indented; LoadPlayerSettings reads with the default options.
        string json = JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true });
        // Saving and loading use the same type, so property names written by the indented
        // serializer match the default reader exactly.
        var loaded = JsonSerializer.Deserialize<PlayerSettings>(json)!;

        Assert.Equal(35, loaded.Volume);
        Assert.Equal("ru", loaded.Language);
        Assert.Equal("beta", loaded.UpdateChannel);
        Assert.Equal(61000, loaded.PlaybackPositions[video].PositionMs);
        Assert.Equal(saved.PlaybackPositions[video].UpdatedUtc, loaded.PlaybackPositions[video].UpdatedUtc);
        Assert.Equal(2, loaded.AudioTrackSelections[video]);
        var marker = Assert.Single(loaded.VideoMarkers[video]);
        Assert.Equal(1500, marker.TimeMs);
        Assert.Equal("note", marker.Text);
        Assert.Equal(new string?[] { null, @"D:\Keep" }, loaded.QuickFileActions.ActionFolders);
        Assert.Equal("Ctrl+O", loaded.KeyBindings["file.open"]);
        Assert.True(loaded.KeyBindings.ContainsKey("playlist.next"));
        Assert.Null(loaded.KeyBindings["playlist.next"]);
        Assert.Equal("Mine", loaded.UserBindingPreset!.Name);
    }

    [Fact]
    public void ResumeRuleSkipsTheFirstSecondsAndDropsTheEntryNearTheEnd()
    {
        var positions = new Dictionary<string, PlaybackPositionState>(StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;

        // 3000 ms is under the 5000 ms minimum, so nothing is stored, the call returns false and
        // the dictionary stays empty.
        Assert.False(Store(positions, "a", 3000, 600000, now));
        Assert.Empty(positions);

        // 570000 ms leaves 30000 ms before the 600000 ms end, which is more than the 25000 ms
        // threshold, so the position is kept.
        Assert.True(Store(positions, "a", 570000, 600000, now));
        Assert.Equal(570000, positions["a"].PositionMs);

        // 580000 ms leaves only 20000 ms, so the entry is removed; "A" matches "a" through the
        // case-insensitive comparer, and the call still returns true.
        Assert.True(Store(positions, "A", 580000, 600000, now));
        Assert.Empty(positions);
    }

    [Fact]
    public void ResumeRuleKeepsOnlyTheMostRecentEntries()
    {
        var positions = new Dictionary<string, PlaybackPositionState>(StringComparer.OrdinalIgnoreCase);
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Fills the 500-entry limit with increasing times, which makes file0 the oldest entry.
        for (int index = 0; index < 500; index++)
            Store(positions, "file" + index, 60000, 600000, start.AddMinutes(index));

        // Storing file0 again refreshes its time to the newest without adding an entry.
        Store(positions, "file0", 90000, 600000, start.AddDays(1));
        Assert.Equal(500, positions.Count);

        // A 501st key evicts the oldest entry, which is now file1 instead of file0.
        Store(positions, "new", 60000, 600000, start.AddDays(2));

        Assert.Equal(500, positions.Count);
        Assert.False(positions.ContainsKey("file1"));
        Assert.True(positions.ContainsKey("file0"));
        Assert.True(positions.ContainsKey("new"));
    }

    [Fact]
    public void ResumePositionFollowsTheResumeMode()
    {
        var positions = new Dictionary<string, PlaybackPositionState>
        {
            ["a"] = new PlaybackPositionState { PositionMs = 42000, UpdatedUtc = DateTime.UtcNow }
        };
        int questions = 0;
        // Each callback counts how often it is asked and returns the given answer.
        Func<double, bool> answer(bool yes) => _ => { questions++; return yes; };

        // Automatic returns the saved 42000 ms without asking.
        Assert.Equal(42000, PlaybackPositionRules.Resolve(positions, "a", ResumePlaybackMode.Automatic, answer(false)));
        Assert.Equal(0, questions);
        Assert.Equal(42000, PlaybackPositionRules.Resolve(positions, "a", ResumePlaybackMode.Ask, answer(true)));
        Assert.Equal(0, PlaybackPositionRules.Resolve(positions, "a", ResumePlaybackMode.Ask, answer(false)));
        Assert.Equal(2, questions);
        // AlwaysStart and Disabled return 0 without asking; an unknown key also returns 0 under
        // Ask without asking, so the count stays at 2.
        Assert.Equal(0, PlaybackPositionRules.Resolve(positions, "a", ResumePlaybackMode.AlwaysStart, answer(true)));
        Assert.Equal(0, PlaybackPositionRules.Resolve(positions, "a", ResumePlaybackMode.Disabled, answer(true)));
        Assert.Equal(0, PlaybackPositionRules.Resolve(positions, "other", ResumePlaybackMode.Ask, answer(true)));
        Assert.Equal(2, questions);
    }

    // The window passes its constants: 5 s minimum, 25 s end threshold, 500 entries.
    private static bool Store(Dictionary<string, PlaybackPositionState> positions, string key, double positionMs, double durationMs, DateTime nowUtc) =>
        PlaybackPositionRules.Store(positions, key, positionMs, durationMs, nowUtc, 5000, 25000, 500);
}
