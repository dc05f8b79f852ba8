using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

/// <summary>Job 18 (Pro, gated off in this build): the comparison rules, called directly.</summary>
[Collection("Media")]
public class ComparisonTests(MediaFiles media)
{
    private static double Map(double primaryMs, double primaryDurationMs, double offsetMs, double secondaryDurationMs) =>
        VideoComparisonService.MapSecondaryPosition(primaryMs, primaryDurationMs, offsetMs, secondaryDurationMs);

    [Fact]
    public async Task DifferencesOfTwoProbedVideosAreMarkedAndShownInEnglish()
    {
        var other = media.Make("compare-b.mp4", "-f lavfi -i testsrc=duration=2:size=640x360:rate=30 -c:v mpeg4");
        var a = await MediaInfoService.LoadAsync(media.Plain, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        var b = await MediaInfoService.LoadAsync(other, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);

        var differences = VideoComparisonService.CompareMetadata(a, b);

        // Labels come in this fixed order and are translated, so only the English text is checked.
        Assert.Equal(new[] { "Resolution", "FPS", "Duration", "Video codec" },
            differences.Select(difference => UiLocalization.Translate(difference.Label, "en")));
        Assert.All(differences, difference => Assert.True(difference.IsDifferent));
        // Index 2 (Duration) is left out here. The other three pair A's value with B's.
        Assert.Equal(new[] { ("320 × 240", "640 × 360"), ("25", "30"), ("h264", "mpeg4") },
            differences.Where((_, index) => index != 2).Select(difference => (difference.PrimaryValue, difference.SecondaryValue)));
        Assert.Equal("Properties that differ: 4 of 4", UiLocalization.Translate("Отличаются параметры: 4 из 4", "en"));
        Assert.DoesNotContain(VideoComparisonService.CompareMetadata(a, a), difference => difference.IsDifferent);
    }

    [Fact]
    public void UnreadablePropertiesShowUnknownAndDifferOnlyFromKnownOnes()
    {
        // Without ffprobe the window compares the player's basic values.
        var unknown = MediaInfoService.CreateBasic("/videos/a.mp4", 0, 0, 0);
        var known = MediaInfoService.CreateBasic("/videos/b.mp4", 60_000, 1920, 1080);

        var same = VideoComparisonService.CompareMetadata(unknown, unknown);
        var mixed = VideoComparisonService.CompareMetadata(unknown, known);

        Assert.All(same, difference => Assert.Equal("Unknown", UiLocalization.Translate(difference.PrimaryValue, "en")));
        Assert.DoesNotContain(same, difference => difference.IsDifferent);
        // Resolution and duration are known only on B, so they differ. FPS and codec are unknown
        // on both sides, so they match.
        Assert.Equal(new[] { true, false, true, false }, mixed.Select(difference => difference.IsDifferent));
        // 60 000 ms is shown as hours:minutes:seconds.milliseconds.
        Assert.Equal("00:01:00.000", mixed[2].SecondaryValue);
    }

    [Fact]
    public void BFollowsAThroughTheOffsetAndTheLengthRatioAndStaysInside()
    {
        // The offset shifts B, and the length ratio scales it: 10 000 + 1 500 = 11 500, and 10 000
        // × 120/60 = 20 000.
        Assert.Equal(11_500, Map(10_000, 60_000, 1_500, 60_000));
        Assert.Equal(20_000, Map(10_000, 60_000, 0, 120_000));
        // Results clamp to 0 and to just under B's end (59 999). When B's length is 0 there is no
        // upper bound (65 000). A NaN position counts as 0.
        Assert.Equal(0, Map(1_000, 60_000, -5_000, 60_000));
        Assert.Equal(59_999, Map(59_000, 60_000, 5_000, 60_000));
        Assert.Equal(65_000, Map(60_000, 60_000, 5_000, 0));
        Assert.Equal(1_500, Map(double.NaN, 60_000, 1_500, 60_000));
        // Offsets are capped at MaximumAbsoluteOffsetMs, and NaN becomes 0.
        Assert.Equal(VideoComparisonService.MaximumAbsoluteOffsetMs, VideoComparisonService.ClampOffset(1e12));
        Assert.Equal(0, VideoComparisonService.ClampOffset(double.NaN));

        // After a swap B is A: the new offset maps the same moment back.
        Assert.Equal(-1_500, VideoComparisonService.MapOffsetAfterSwap(1_500, 60_000, 60_000));
        // Mapping A to B and back with the swapped offset must return the starting 10 000 ms.
        var swapped = VideoComparisonService.MapOffsetAfterSwap(1_000, 60_000, 120_000);
        Assert.Equal(10_000, Map(Map(10_000, 60_000, 1_000, 120_000), 120_000, swapped, 60_000));
    }

    [Fact]
    public void TheShorterTimelinePlaysSlowerAndRatesStayInTheEngineRange()
    {
        // The shorter timeline is slowed by the length ratio: 60 s against 120 s plays A at 0.5.
        Assert.Equal((0.5, 1), Rates(1, 60_000, 120_000));
        Assert.Equal((1, 0.5), Rates(1, 60_000, 30_000));
        // 0.25 × 0.5 = 0.125 is clamped up to 0.25, and 8 is clamped down to 6.
        Assert.Equal((0.25, 0.25), Rates(0.25, 60_000, 30_000));
        Assert.Equal((6, 6), Rates(8, 60_000, 60_000));
        // A NaN rate with a zero length falls back to 1 on both.
        Assert.Equal((1, 1), Rates(double.NaN, 60_000, 0));
    }

    private static (double Primary, double Secondary) Rates(double rate, double primaryMs, double secondaryMs) =>
        (VideoComparisonService.CalculatePrimaryPlaybackRate(rate, primaryMs, secondaryMs),
            VideoComparisonService.CalculateSecondaryPlaybackRate(rate, primaryMs, secondaryMs));

    [Fact]
    public void SyncSeeksPastTheDriftAllowedWhilePlayingOrPausedAndOffsetStepsByAFrame()
    {
        // Drift of up to 450 ms is tolerated while playing, but only 8 ms while paused. A NaN
        // position always resyncs.
        Assert.False(VideoComparisonService.NeedsResync(1_000, 1_450, true));
        Assert.True(VideoComparisonService.NeedsResync(1_000, 1_451, true));
        Assert.False(VideoComparisonService.NeedsResync(1_000, 1_008, false));
        Assert.True(VideoComparisonService.NeedsResync(1_000, 1_009, false));
        Assert.True(VideoComparisonService.NeedsResync(double.NaN, 1_000, true));

        // A frame lasts 1000 / fps, and an unknown rate is taken as 25 fps (40 ms).
        Assert.Equal(20, VideoComparisonService.FrameDurationMs(50));
        Assert.Equal(40, VideoComparisonService.FrameDurationMs(null));
        // The offset shows its sign and whole frames. The Russian string is the source text that
        // is translated.
        Assert.Equal("+40 ms · +1 frames", UiLocalization.Translate(VideoComparisonService.FormatOffset(40, null), "en"));
        Assert.Equal("-1000 ms · -50 кадров", VideoComparisonService.FormatOffset(-1_000, 50));
        Assert.Equal("A/B sync · Δ +12 ms", UiLocalization.Translate("Синхронизация A/B · Δ +12 ms", "en"));
    }
}
