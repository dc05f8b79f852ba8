/*
 * Runs ffmpeg from a fixed path through ExternalProcessRunner.RunAsync and checks three outcomes:
 * a successful run that reports progress, a run stopped by a cancellation token, and failures
 * returned as a result instead of thrown. The tests need ffmpeg at that path, and they write into
 * a temporary folder that Dispose removes.
 */
using System.Diagnostics;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public sealed class ProcessRunnerTests : IDisposable
{
    private const string Ffmpeg = "/usr/bin/ffmpeg";
    private readonly string _root = Directory.CreateTempSubdirectory("obdebex-process-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Report locks the list, so values that arrive from another thread are added one at a time.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task FfmpegRunReportsProgressUpToOne()
    {
        var output = Path.Combine(_root, "out.mp4");
        var progress = new Recorder();

        // "-progress pipe:1" makes ffmpeg write key=value progress lines to standard output; the
        // last argument, 2000, equals the source's 2 s duration in milliseconds.
        var result = await ExternalProcessRunner.RunAsync(Ffmpeg,
            $"-v error -f lavfi -i testsrc=duration=2:size=320x240:rate=25 -progress pipe:1 -nostats -y \"{output}\"",
            CancellationToken.None, progress, 2000);

        Assert.True(result.Success, result.StandardError);
        Assert.Equal(0, result.ExitCode);
        Assert.True(new FileInfo(output).Length > 0);
        Assert.Contains("progress=end", result.StandardOutput);
        // Only the final report is exactly 1; every earlier value stays between 0 and 0.95, and at
        // least one of them is above 0.
        Assert.Equal(1, progress.Values[^1]);
        Assert.Contains(progress.Values, value => value is > 0 and <= .95);
        Assert.All(progress.Values.SkipLast(1), value => Assert.InRange(value, 0, .95));
    }

    [Fact]
    public async Task CancelStopsALongRunQuickly()
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
        var watch = Stopwatch.StartNew();

        // "-re" reads the 60 s source at its native rate, so only the 400 ms token can end the run
        // quickly; the 10 s bound leaves room for the process to shut down.
        var result = await ExternalProcessRunner.RunAsync(Ffmpeg,
            "-v error -re -f lavfi -i testsrc=duration=60:size=320x240:rate=25 -f null -", cancellation.Token);

        Assert.True(result.Cancelled);
        Assert.False(result.Success);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task FailuresAreReportedNotThrown()
    {
        var failed = await ExternalProcessRunner.RunAsync(Ffmpeg, "-v error -i /nonexistent/input.mp4 -f null -");
        Assert.False(failed.Success);
        Assert.False(failed.Cancelled);
        Assert.NotEqual(0, failed.ExitCode);
        Assert.NotEmpty(failed.StandardError);

        // A missing executable gives an unsuccessful result that carries a fixed localized message
        // in StandardError, instead of an exception.
        var missing = await ExternalProcessRunner.RunAsync(Path.Combine(_root, "no-such-tool"), "");
        Assert.False(missing.Success);
        Assert.Equal("Windows не смогла выполнить действие. Проверь доступ к файлу и повтори попытку.", missing.StandardError);
    }
}
