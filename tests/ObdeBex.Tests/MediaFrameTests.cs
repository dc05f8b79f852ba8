/*
 * Tests frame capture and frame-export planning. Capture tests call FrameCaptureService and
 * ExternalProcessRunner.RunBinaryAsync on the shared media and check the success flags and image
 * sizes, reading PNG dimensions from the header and other images through MediaInfoService.
 * Planning tests call FrameExportService.TryCreatePlan and BuildOutputFileName without starting
 * any process. They pin the generated timestamps, the refused limits and the file-name template.
 */
using System.Diagnostics;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

[Collection("Media")]
public class MediaFrameTests(MediaFiles media)
{
    [Theory]
    [InlineData("Source")]
    [InlineData("Fast")]
    public async Task SeekPreviewGivesAFrameNearTheEndOfASingleKeyframeVideo(string mode)
    {
        var quality = Enum.Parse<SeekPreviewQualityMode>(mode);
        // The only keyframe is at 0 s: a fast preview must fall back to it, not wait for a later one.
        var result = await FrameCaptureService.ExtractSeekPreviewAsync(
            MediaFiles.Ffmpeg, media.Plain, TimeSpan.FromSeconds(3.9), quality, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.False(result.Cancelled);
        // Source quality returns the frame at its 320×240 size; Fast returns 960×720, three times
        // each side.
        Assert.Equal(quality == SeekPreviewQualityMode.Source ? (320, 240) : (960, 720), MediaFiles.PngSize(result.Png!));
    }

    [Fact]
    public async Task RunBinaryAsyncReportsTheDeadlineAsCancelled()
    {
        var watch = Stopwatch.StartNew();
        // -re makes ffmpeg emit an endless source in real time, so only the 0.3 s overall deadline
        // stops it; that stop must be reported as Cancelled with Success false.
        var result = await ExternalProcessRunner.RunBinaryAsync(
            MediaFiles.Ffmpeg, "-hide_banner -loglevel error -nostdin -re -f lavfi -i testsrc -f rawvideo pipe:1",
            CancellationToken.None, 256 * 1024 * 1024, overallTimeoutSeconds: 0.3);

        Assert.True(result.Cancelled);
        Assert.False(result.Success);
        // The 5 s upper bound leaves time for the process to shut down after the deadline.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.3, 5);
    }

    [Fact]
    public async Task RunBinaryAsyncFailsWhenTheOutputPassesTheLimit()
    {
        // Two seconds of raw testsrc video far exceeds the 100 000-byte cap, so the run fails
        // without counting as cancelled and returns no output.
        var result = await ExternalProcessRunner.RunBinaryAsync(
            MediaFiles.Ffmpeg, "-hide_banner -loglevel error -nostdin -f lavfi -i testsrc=duration=2 -f rawvideo pipe:1",
            CancellationToken.None, 100_000);

        Assert.False(result.Success);
        Assert.False(result.Cancelled);
        Assert.Empty(result.StandardOutput);
    }

    [Fact]
    public async Task CopiedFrameIsAPngAtTheDisplayAspectRatio()
    {
        var result = await FrameCaptureService.ExtractCompatibleFrameAsync(
            MediaFiles.Ffmpeg, MediaFiles.Ffprobe, media.Anamorphic, TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.False(result.ToneMappedHdr);
        // 320 pixels at a 4:3 sample aspect ratio display as 320 × 4/3 ≈ 427 wide, with the height
        // unchanged at 240.
        Assert.Equal((427, 240), MediaFiles.PngSize(result.Png!));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CopiedHdrFrameIsToneMapped(bool withFfprobe)
    {
        var result = await FrameCaptureService.ExtractCompatibleFrameAsync(
            MediaFiles.Ffmpeg, withFfprobe ? MediaFiles.Ffprobe : null, media.Hdr, TimeSpan.FromSeconds(0.5), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.True(result.ToneMappedHdr);
    }

    [Theory]
    [InlineData("Png", false)]
    [InlineData("Jpeg", false)]
    [InlineData("WebP", false)]
    [InlineData("Jpeg", true)]
    public async Task SavedFrameHasTheDisplayAspectRatio(string imageFormat, bool hdr)
    {
        var format = Enum.Parse<FrameImageFormat>(imageFormat);
        var output = Path.Combine(media.Folder, $"saved-{format}-{hdr}{FrameExportService.GetExtension(format)}");

        var result = await FrameCaptureService.ExportFrameToFileAsync(
            MediaFiles.Ffmpeg, hdr ? media.Hdr : media.Anamorphic, TimeSpan.FromSeconds(0.5), output, format, hdr, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        var image = await MediaInfoService.LoadAsync(output, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        // The anamorphic source is stretched to 427×240; the HDR source has square pixels and
        // stays 320×240.
        Assert.Equal(hdr ? (320, 240) : (427, 240), (image.Width, image.Height));
    }

    [Fact]
    public async Task ContactSheetPngConvertsToJpeg()
    {
        var png = Path.Combine(media.Folder, "sheet.png");
        var jpeg = Path.Combine(media.Folder, "sheet.jpg");
        // Produces a PNG of the first frame to feed the conversion.
        Assert.True((await FrameCaptureService.ExportFrameToFileAsync(
            MediaFiles.Ffmpeg, media.Plain, TimeSpan.Zero, png, FrameImageFormat.Png, false, CancellationToken.None)).Success);

        var result = await FrameCaptureService.ConvertPngAsync(MediaFiles.Ffmpeg, png, jpeg, FrameImageFormat.Jpeg, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Equal("mjpeg", (await MediaInfoService.LoadAsync(jpeg, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None)).VideoCodec);
    }

    [Fact]
    public void IntervalPlanTakesAFrameEverySecond()
    {
        Assert.True(FrameExportService.TryCreatePlan(
            FrameExportMode.Interval, 0, 4000, false, 0, 0, 1, 0, out var plan, out var error), error);

        // A 1 s interval over 0–4000 ms gives 0, 1000, 2000 and 3000; the 4000 ms end is not
        // included.
        Assert.Equal([0d, 1000, 2000, 3000], plan!.TimestampsMs);
    }

    [Fact]
    public void CountPlanSpreadsFramesOverTheABRange()
    {
        // With A/B on, a count of 3 spreads frames over 1000–3000 including both ends: 1000, 2000,
        // 3000.
        Assert.True(FrameExportService.TryCreatePlan(
            FrameExportMode.EvenlyDistributed, 0, 4000, true, 1000, 3000, 1, 3, out var plan, out var error), error);

        Assert.Equal([1000d, 2000, 3000], plan!.TimestampsMs);
    }

    [Theory]
    [InlineData("Interval", true, 3000, 1000, 1, 0)]
    [InlineData("Interval", false, 0, 0, 0.04, 0)]
    [InlineData("EvenlyDistributed", false, 0, 0, 1, 2001)]
    [InlineData("ContactSheet", false, 0, 0, 1, 101)]
    public void PlansOutsideTheLimitsAreRefused(string mode, bool useAb, double aMs, double bMs, double intervalSeconds, int count)
    {
        Assert.False(FrameExportService.TryCreatePlan(
            Enum.Parse<FrameExportMode>(mode), 0, 600_000, useAb, aMs, bMs, intervalSeconds, count, out var plan, out var error));
        Assert.Null(plan);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void OutputFileNameFollowsTheTemplate()
    {
        // 1000 ms becomes 00-00-01-000 and frame 25 becomes f00000025. In the second call {index}
        // is padded to 0002, the contact-sheet flag puts "contact-sheet" where the time would go,
        // and the format supplies the extension.
        Assert.Equal("a_00-00-01-000_f00000025.png", FrameExportService.BuildOutputFileName(
            "{video}", "a", 0, 1, 1000, 25, FrameImageFormat.Png, true, true, false));
        Assert.Equal("0002 a_contact-sheet.jpg", FrameExportService.BuildOutputFileName(
            "{index} {video}", "a", 1, 2, 1000, null, FrameImageFormat.Jpeg, false, false, true));
    }
}
