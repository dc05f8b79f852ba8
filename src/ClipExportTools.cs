/*
 * Builds the ffmpeg command lines that cut an A–B clip and then checks the file ffmpeg wrote. Each
 * command seeks with -ss before -i and limits the length with -t, and every path goes through
 * Quote. The clip is either stream-copied, re-encoded with libopenh264 at a fixed quality, or
 * re-encoded at the bitrates of a ClipSizePlan. Once ffmpeg has finished, VerifyClipAsync checks
 * the file size, decodes a short piece of the file and compares the ffprobe duration with the
 * expected one. Cancellation is rethrown, and every other failure comes back as a result with a
 * message.
 */
using System.Globalization;
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer;

/// <summary>
/// Success with a null Error means the clip passed. A failure carries a message for the user.
/// </summary>
internal sealed record ClipVerificationResult(bool Success, string? Error);

/// <summary>The A–B clip ffmpeg arguments and the check of the finished clip, shared by the window.</summary>
internal static class ClipExportTools
{
    /// <summary>
    /// Only mode "exact" re-encodes; any other value stream-copies. In both cases, -progress pipe:1
    /// with -nostats sends progress as key=value lines to standard output instead of the usual
    /// stats line.
    /// </summary>
    internal static string BuildClipArguments(
        string input,
        string output,
        TimeSpan start,
        TimeSpan duration,
        string container,
        string mode)
    {
        // This branch re-encodes video to H.264 and audio to AAC, so the clip can start where -ss
        // points. The copy branch keeps the source packets unchanged.
        if (mode == "exact")
        {
            string exactPrefix =
                $"-hide_banner -loglevel error -nostdin -y -ss {ToFfmpegTime(start)} " +
                $"-i {Quote(input)} -t {ToFfmpegTime(duration)} -map 0:v:0 -map 0:a? -map_metadata 0 -progress pipe:1 -nostats";
            // +faststart moves the MP4 index to the front of the file once writing ends. Other
            // containers get no extra option.
            string exactMp4Options = container == "mp4" ? " -movflags +faststart" : string.Empty;
            return $"{exactPrefix} -c:v libopenh264 -profile:v high -rc_mode quality -q:v 18 " +
                   $"-pix_fmt yuv420p -c:a aac -b:a 160k{exactMp4Options} {Quote(output)}";
        }

        string prefix = $"-hide_banner -loglevel error -nostdin -y -ss {ToFfmpegTime(start)} -i {Quote(input)} -t {ToFfmpegTime(duration)}";

        string mp4Options = container == "mp4" ? " -movflags +faststart" : string.Empty;
        // -c copy rewrites the streams without decoding them. The "?" in -map 0:a? lets a video
        // with no audio still succeed.
        return $"{prefix} -map 0:v:0 -map 0:a? -map_metadata 0 " +
               $"-c copy -progress pipe:1 -nostats{mp4Options} {Quote(output)}";
    }

    /// <summary>
    /// Same layout as the exact branch, but the encoder runs in bitrate mode. Video and audio rates
    /// come from the plan in kbit/s.
    /// </summary>
    internal static string BuildTargetSizeClipArguments(
        string input,
        string output,
        TimeSpan start,
        TimeSpan duration,
        string container,
        ClipSizePlan plan)
    {
        string mp4Options = container == "mp4" ? " -movflags +faststart" : string.Empty;
        return $"-hide_banner -loglevel error -nostdin -y -ss {ToFfmpegTime(start)} " +
            $"-i {Quote(input)} -t {ToFfmpegTime(duration)} -map 0:v:0 " +
            $"-map 0:a? -map_metadata 0 -c:v libopenh264 -profile:v high " +
            $"-rc_mode bitrate -b:v {plan.VideoBitrateKbps}k -pix_fmt yuv420p " +
            $"-c:a aac -b:a {plan.AudioBitrateKbps}k -progress pipe:1 -nostats{mp4Options} {Quote(output)}";
    }

    internal static string? ResolveFfprobePath(string? ffmpegPath = null)
    {
        // The search starts from the application's base directory and the given ffmpeg path. A
        // null result makes VerifyClipAsync skip the duration check.
        return FfmpegLocator.ResolveFfprobePath(AppContext.BaseDirectory, ffmpegPath);
    }

    internal static async Task<ClipVerificationResult> VerifyClipAsync(
        string ffmpeg,
        string output,
        double expectedDurationMs,
        string mode,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(output);
            // A missing file, or one under 1 KiB, counts as a failed export before any process is
            // started.
            if (!info.Exists || info.Length < 1024)
            {
                return new ClipVerificationResult(false, "FFmpeg создал пустой или слишком маленький файл.");
            }

            // Decodes the first 50 ms of the first video and audio stream (each optional) into the
            // null muxer, writing to NUL, the Windows null device. A non-zero exit means the file
            // cannot be read.
            var decode = await ExternalProcessRunner.RunAsync(ffmpeg,
                $"-hide_banner -nostdin -v error -i {Quote(output)} -t 00:00:00.050 -map 0:v:0? -map 0:a:0? -f null NUL",
                cancellationToken);
            // Cancellation is turned back into an exception, so it reaches the rethrow below
            // instead of becoming a failure result.
            if (decode.Cancelled) throw new OperationCanceledException(cancellationToken);
            if (!decode.Success)
            {
                return new ClipVerificationResult(
                    false,
                    "Новый файл не открывается декодером. Попробуй другой контейнер или точную обрезку.");
            }

            string? ffprobe = ResolveFfprobePath(ffmpeg);
            if (ffprobe == null)
            {
                // Without ffprobe, a file that decodes is accepted as is.
                return new ClipVerificationResult(true, null);
            }

            var probe = await ExternalProcessRunner.RunAsync(ffprobe,
                $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 {Quote(output)}",
                cancellationToken);
            if (probe.Cancelled) throw new OperationCanceledException(cancellationToken);
            // Takes the first non-empty line of ffprobe's output. If there is none, the empty
            // string fails TryParse below.
            string durationText = probe.StandardOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? string.Empty;
            if (!probe.Success ||
                !double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out double actualSeconds) ||
                actualSeconds <= 0)
            {
                return new ClipVerificationResult(false, "Не удалось определить длительность нового файла.");
            }

            double actualMs = actualSeconds * 1000;
            // Worked examples for an expected length of 10000 ms: exact gives max(750, 500) = 750
            // ms; copy gives max(2000, 2500) = 2500 ms. The copy mode allows the wider gap.
            double toleranceMs = mode == "exact"
                ? Math.Max(750, expectedDurationMs * 0.05)
                : Math.Max(2000, expectedDurationMs * 0.25);
            if (Math.Abs(actualMs - expectedDurationMs) > toleranceMs)
            {
                return new ClipVerificationResult(
                    false,
                    $"Получилась неожиданная длительность: {FormatPreciseTime(actualMs)} вместо {FormatPreciseTime(expectedDurationMs)}.");
            }

            return new ClipVerificationResult(true, null);
        }
        catch (OperationCanceledException)
        {
            // Passes cancellation on to the caller instead of reporting it as a failed check.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failure result with a user-facing description, built
            // from the given message.
            return new ClipVerificationResult(false, UserFacingErrors.Describe(ex,
                "Не удалось проверить новый файл после обработки."));
        }
    }

    internal static string ToFfmpegTime(TimeSpan time)
    {
        // TotalHours is cast, not taken modulo 24. For example, 25 h 3 min 4.5 s gives
        // "25:03:04.500".
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";
    }

    internal static string Quote(string value)
    {
        // One argument under the command-line rules that split ProcessStartInfo.Arguments: a quote is
        // escaped, and so is each backslash that stands before a quote or the closing quote.
        var quoted = new System.Text.StringBuilder("\"");
        // Counts backslashes still waiting to be written. How many are written depends on what
        // follows them.
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            // Before a quote, n backslashes become 2n+1, escaping both themselves and the quote.
            // Example: a\"b is written as a\\\"b. Elsewhere they are copied unchanged.
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped. Example: C:\dir\
        // becomes "C:\dir\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    internal static string FormatPreciseTime(double ms)
    {
        // A negative or NaN input is shown as 00:00:00.000.
        if (ms < 0 || double.IsNaN(ms)) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
    }
}
