/*
 * Runs real ffmpeg clip exports on the shared 4-second test video and checks the results.
 * ClipExportTools builds the arguments, ExternalProcessRunner executes them while reporting
 * progress, then VerifyClipAsync and MediaInfoService inspect the output file. The "Media"
 * collection shares one MediaFiles fixture, so media and tool links are created once for all these
 * tests.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

[Collection("Media")]
public class MediaClipTests(MediaFiles media)
{
    /// <summary>
    /// The clip spans 1–3 s of the 4 s source; Length is also the duration that progress is
    /// measured against.
    /// </summary>
    private static readonly TimeSpan Start = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Length = TimeSpan.FromSeconds(2);

    [Theory]
    [InlineData("mp4", "copy", "ffmpeg")]
    [InlineData("mkv", "copy", "ffmpeg")]
    [InlineData("mp4", "exact", "ffmpeg-openh264")]
    public async Task ClipIsCutWithProgressAndVerified(string container, string mode, string tool)
    {
        var ffmpeg = Path.Combine(media.Tools, tool);
        var output = Path.Combine(media.Folder, $"clip-{mode}.{container}");
        var progress = new List<double>();

        var run = await ExternalProcessRunner.RunAsync(
            ffmpeg, ClipExportTools.BuildClipArguments(media.Plain, output, Start, Length, container, mode),
            CancellationToken.None, new SynchronousProgress(progress), Length.TotalMilliseconds);
        var verification = await ClipExportTools.VerifyClipAsync(ffmpeg, output, Length.TotalMilliseconds, mode, CancellationToken.None);

        Assert.True(run.Success, run.StandardError);
        Assert.Equal(1, progress[^1]);
        Assert.True(verification.Success, verification.Error);
        var info = await MediaInfoService.LoadAsync(output, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        Assert.Equal("h264", info.VideoCodec);
        // Only the exact clip's length is checked (1.9–2.2 s); a copied cut depends on keyframe
        // positions, and the source has a single keyframe.
        if (mode == "exact") Assert.InRange(info.DurationMs!.Value, 1900, 2200);
    }

    [Fact]
    public async Task TargetSizeClipStaysWithinItsSize()
    {
        var ffmpeg = Path.Combine(media.Tools, "ffmpeg-openh264");
        var output = Path.Combine(media.Folder, "clip-size.mp4");
        // Plans a 1 MB target for the 2000 ms clip; the check below uses the plan's own limit
        // instead of a fixed number.
        Assert.True(ClipSizeTargeting.TryCreatePlan(1, Length.TotalMilliseconds, out var plan, out var error), error);

        var run = await ExternalProcessRunner.RunAsync(
            ffmpeg, ClipExportTools.BuildTargetSizeClipArguments(media.Plain, output, Start, Length, "mp4", plan),
            CancellationToken.None);
        var verification = await ClipExportTools.VerifyClipAsync(ffmpeg, output, Length.TotalMilliseconds, "exact", CancellationToken.None);

        Assert.True(run.Success, run.StandardError);
        Assert.True(verification.Success, verification.Error);
        Assert.True(ClipSizeTargeting.IsOutputWithinTarget(new FileInfo(output).Length, plan));
    }

    [Theory]
    [InlineData("tiny")]
    [InlineData("garbage")]
    [InlineData("too long")]
    public async Task VerifyRefusesABrokenOrWrongClip(string kind)
    {
        var output = Path.Combine(media.Folder, $"bad-{kind.Replace(' ', '-')}.mp4");
        var expectedMs = Length.TotalMilliseconds;
        // tiny is 100 zero bytes, garbage is 4096 patterned bytes that are not media, and "too
        // long" is the whole 4 s source where 2 s is expected.
        switch (kind)
        {
            case "tiny":
                File.WriteAllBytes(output, new byte[100]);
                break;
            case "garbage":
                File.WriteAllBytes(output, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
                break;
            default:
                File.Copy(media.Plain, output, true);
                break;
        }

        var verification = await ClipExportTools.VerifyClipAsync(
            Path.Combine(media.Tools, "ffmpeg"), output, expectedMs, "exact", CancellationToken.None);

        Assert.False(verification.Success);
        Assert.NotEmpty(verification.Error!);
    }

    /// <summary>
    /// Locks the list because reports may arrive on a thread other than the test's.
    /// </summary>
    private sealed class SynchronousProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value)
        {
            lock (values) values.Add(value);
        }
    }
}
