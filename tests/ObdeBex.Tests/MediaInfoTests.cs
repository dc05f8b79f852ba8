/*
 * Checks MediaInfoService.LoadAsync and VideoColorRangeService.ProbeAsync on clips from the shared
 * MediaFiles fixture. LoadAsync takes the clip path, an ffprobe path, then a duration in
 * milliseconds, a width and a height (the fallback test shows this order), and a token. With zeros
 * passed for those three numbers, every value asserted must come from ffprobe. When ffprobe is
 * null or cannot be started, the result carries the passed numbers and leaves frame rate and codec
 * null.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

/// <summary>
/// Joining the "Media" collection makes xUnit inject the shared MediaFiles instance through the
/// primary constructor and keeps these tests from running in parallel with other classes in that
/// collection.
/// </summary>
[Collection("Media")]
public class MediaInfoTests(MediaFiles media)
{
    [Fact]
    public async Task LoadAsyncReadsSizeRateDurationAndCodec()
    {
        var info = await MediaInfoService.LoadAsync(media.Plain, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);

        Assert.Equal(media.Plain, info.FullPath);
        Assert.Equal(320, info.Width);
        Assert.Equal(240, info.Height);
        Assert.Equal(25, info.Fps);
        // A window of 50 ms below and 100 ms above 4000 ms is accepted instead of an exact
        // duration.
        Assert.InRange(info.DurationMs!.Value, 3950, 4100);
        Assert.Equal("h264", info.VideoCodec);
        // The plain clip has no colour description, and this null is what separates it from the
        // HDR case below.
        Assert.Null(info.ColorDescription);
    }

    [Fact]
    public async Task LoadAsyncDescribesTheHdrTransfer()
    {
        var info = await MediaInfoService.LoadAsync(media.Hdr, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);

        Assert.Equal("hevc", info.VideoCodec);
        // Only containment is checked, so the description must name both smpte2084 and bt2020, but
        // their order and any extra words are free.
        Assert.Contains("smpte2084", info.ColorDescription);
        Assert.Contains("bt2020", info.ColorDescription);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("/nonexistent/ffprobe")]
    public async Task LoadAsyncFallsBackToThePlayerValuesWithoutAWorkingFfprobe(string? ffprobe)
    {
        // Non-zero values of 1234 ms and 640x360 are passed so the assertions can tell that these
        // values, and not ffprobe, produced the result.
        var info = await MediaInfoService.LoadAsync(media.Plain, ffprobe, 1234, 640, 360, CancellationToken.None);

        Assert.Equal(media.Plain, info.FullPath);
        Assert.Equal((640, 360), (info.Width, info.Height));
        Assert.Equal(1234, info.DurationMs);
        // Frame rate and codec have no player-side value, so they stay null in the fallback.
        Assert.Null(info.Fps);
        Assert.Null(info.VideoCodec);
    }

    [Fact]
    public async Task LoadAsyncThrowsWhenCancelled()
    {
        // The token is created already cancelled, and ThrowsAnyAsync accepts
        // OperationCanceledException or any subclass of it, such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            MediaInfoService.LoadAsync(media.Plain, MediaFiles.Ffprobe, 0, 0, 0, new CancellationToken(true)));
    }

    [Theory]
    [InlineData(true, "Full")]
    [InlineData(false, "Limited")]
    public async Task ColorRangeProbeReadsTheRangeFlag(bool fullRange, string expected)
    {
        // The expected value is parsed from its name, so true maps to DetectedVideoColorRange.Full
        // and false to Limited, checked against the clip media.FullRange returns for that flag.
        Assert.Equal(Enum.Parse<DetectedVideoColorRange>(expected), await VideoColorRangeService.ProbeAsync(MediaFiles.Ffprobe, media.FullRange(fullRange)));
    }
}
