/*
 * Checks that a playback session log lands in the app's data folder under Logs with a timestamped
 * file name. It also checks that logged values keep no user path: media is described by an id and
 * extension, and newlines and pipes inside values are replaced.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class PlaybackDiagnosticsTests
{
    [Fact]
    public void SessionLogIsWrittenUnderAppDataWithoutUserPaths()
    {
        // A unique app name keeps this log folder apart from real runs and lets the finally block
        // delete it whole.
        var appName = "obdebex-test-" + Guid.NewGuid().ToString("N");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        try
        {
            PlaybackDiagnostics.Initialize(appName);
            var logPath = PlaybackDiagnostics.CurrentLogPath;
            PlaybackDiagnostics.Info("video", "open.started", ("media", PlaybackDiagnostics.DescribeMedia("/home/someone/secret-holiday.mp4")),
                ("note", "two\nlines | piped"));
            // Shutdown runs before the file is read, so the session.stopped line has already been
            // written last.
            PlaybackDiagnostics.Shutdown(TimeSpan.FromSeconds(5));

            Assert.NotNull(logPath);
            Assert.Equal(Path.Combine(root, "Logs"), Path.GetDirectoryName(logPath));
            Assert.Matches(@"^playback-\d{8}-\d{6}-\d+\.log$", Path.GetFileName(logPath));
            var lines = File.ReadAllLines(logPath!);
            Assert.Contains(lines, line => line.Contains(" | INFO | app | session.started | version="));
            Assert.Contains(lines, line => line.Contains(" | INFO | video | open.started | media=id=") && line.Contains("ext=.mp4")
                && line.EndsWith("note=two lines / piped"));
            Assert.EndsWith(" | INFO | app | session.stopped", lines[^1]);
            Assert.DoesNotContain("secret", string.Join("\n", lines));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
