/*
 * Reads the native width and height of a video by running ffprobe with JSON output and checking
 * what comes back. TryRead blocks the calling thread on the asynchronous process runner and
 * returns null when the tool cannot be located or the run does not succeed. Parse accepts only a
 * stream object whose numeric size fields are in range.
 */
using System.Text.Json;
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer;

internal static class VideoDimensionsProbe
{
    /// <summary>
    /// Возвращает собственный размер ПЕРВОГО видеопотока по данным ffprobe.
    /// Ожидание синхронное; таймаут в 3 секунды ограничивает худший случай.
    /// </summary>
    public static (int Width, int Height)? TryRead(string sourcePath)
    {
        // ffprobe is looked up relative to the application's base directory.
        var ffprobe = FfmpegLocator.ResolveFfprobePath(AppContext.BaseDirectory);
        if (ffprobe is null)
        {
            return null;
        }
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // Same quoting rule as the color-range probe: inner quotes become \".
        var quoted = "\"" + sourcePath.Replace("\"", "\\\"") + "\"";
        // Running the async call through Task.Run means its continuations do not need the caller's
        // synchronization context while GetResult blocks. The probesize and analyzeduration
        // options bound how much input ffprobe reads.
        var result = Task.Run(() => ExternalProcessRunner.RunAsync(
            ffprobe,
            "-v error -probesize 4194304 -analyzeduration 2000000 -select_streams v:0 -show_entries stream=width,height -of json " + quoted,
            deadline.Token))
            .GetAwaiter().GetResult();
        return result.Success ? Parse(result.StandardOutput) : null;
    }

    /// <summary>
    /// Разбор JSON, который отдаёт ffprobe -show_entries stream=width,height
    /// -of json. Возвращает первый видеопоток с положительными размерами
    /// или null (список пуст / JSON не распознан / параметры вне
    /// допустимого: ширина или высота > 16384, либо произведение > 33 177 600).
    /// </summary>
    internal static (int Width, int Height)? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into null.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("streams", out var streams) ||
                streams.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            foreach (var stream in streams.EnumerateArray())
            {
                // A stream that fails any check is skipped rather than ending the search, so a
                // later valid stream can still be returned. The checks run left to right, so the
                // size product is computed only after both sides are known to be in range.
                if (stream.ValueKind != JsonValueKind.Object ||
                    !stream.TryGetProperty("width", out var width) ||
                    !stream.TryGetProperty("height", out var height) ||
                    width.ValueKind != JsonValueKind.Number ||
                    height.ValueKind != JsonValueKind.Number ||
                    !width.TryGetInt32(out var w) ||
                    !height.TryGetInt32(out var h) ||
                    w <= 0 || w > 16384 ||
                    h <= 0 || h > 16384 ||
                    (long)w * h > 33_177_600)
                {
                    continue;
                }
                return (w, h);
            }
        }
        catch (JsonException)
        {
            return null;
        }
        return null;
    }
}
