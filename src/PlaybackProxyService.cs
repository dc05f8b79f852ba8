/*
 * Decides whether a video is large enough to need a smaller playback copy, and builds or reuses
 * one in a cache folder with the external ffmpeg and ffprobe tools. Any missing tool, probe
 * failure or unusable cache folder falls back to playing the original file. Cache lookups happen
 * first without locking, and encoding runs under a process-wide one-at-a-time gate with a second
 * lookup inside it. A non-HDR source is first encoded with CUDA decoding, and any failure that is
 * not a cancellation retries with software decoding. After each successful encode, the oldest
 * cache files are trimmed to keep the folder under its byte cap.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

/// <summary>
/// Result of preparation; when IsProxy is false, PlaybackPath equals OriginalPath, and the source
/// dimensions stay 0 if they were never probed.
/// </summary>
internal sealed record PlaybackProxyResult(
    string OriginalPath,
    string PlaybackPath,
    bool IsProxy,
    int SourceWidth,
    int SourceHeight);

internal static class PlaybackProxyService
{
    public const int PrimaryMaximumEdge = 1920;
    public const int ComparisonMaximumEdge = 1280;
    private const int ProxyThresholdEdge = 1920;
    private const long ProxyThresholdPixels = 3_686_400;
    private const long MinimumValidProxyBytes = 64L * 1024;
    private const long MaximumCacheBytes = 2_147_483_648;
    private const string CacheSchema = "v3";
    /// <summary>
    /// Allows one encode at a time across every caller, so concurrent requests for the same file do
    /// not run ffmpeg twice.
    /// </summary>
    private static readonly SemaphoreSlim PreparationGate = new(1, 1);

    public static async Task<PlaybackProxyResult> PrepareAsync(
        string originalPath,
        string ffmpeg,
        string ffprobe,
        string cacheDirectory,
        int maximumEdge,
        bool includeAudio,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        // The full path is used both for the result and inside the cache key, so relative and
        // absolute spellings of one file share a cache entry.
        var normalizedPath = Path.GetFullPath(originalPath);
        if (string.IsNullOrWhiteSpace(ffmpeg) || string.IsNullOrWhiteSpace(ffprobe) || maximumEdge <= 0)
        {
            return Original(normalizedPath);
        }

        MediaFileMetadata metadata;
        try
        {
            metadata = await MediaInfoService.LoadAsync(normalizedPath, ffprobe, 0, 0, 0, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the caller; every other probe error just means playing the
            // original.
            throw;
        }
        catch
        {
            return Original(normalizedPath);
        }

        var sourceWidth = metadata.Width ?? 0;
        var sourceHeight = metadata.Height ?? 0;
        // Missing dimensions become 0, which ShouldCreateProxy rejects.
        if (!ShouldCreateProxy(sourceWidth, sourceHeight, maximumEdge))
        {
            return Original(normalizedPath, sourceWidth, sourceHeight);
        }

        var target = VideoPresentationSizing.FitWithinMaximumEdge(sourceWidth, sourceHeight, maximumEdge);
        if (!FileOperationSafety.TryPrepareOutputDirectory(cacheDirectory, out var normalizedCacheDirectory, out _))
        {
            return Original(normalizedPath, sourceWidth, sourceHeight);
        }

        var output = BuildCachePath(normalizedPath, normalizedCacheDirectory, maximumEdge, includeAudio);
        if (IsValidProxy(output))
        {
            TryTouch(output);
            PlaybackDiagnostics.Info(
                "proxy",
                "cache.hit",
                ("source", PlaybackDiagnostics.DescribeMedia(normalizedPath)),
                ("edge", maximumEdge),
                ("audio", includeAudio));
            return new PlaybackProxyResult(normalizedPath, output, true, sourceWidth, sourceHeight);
        }

        // The first IsValidProxy check runs unlocked for speed; this re-check after waiting
        // catches a proxy that another caller finished while this one was queued.
        await PreparationGate.WaitAsync(cancellationToken);
        try
        {
            if (IsValidProxy(output))
            {
                TryTouch(output);
                return new PlaybackProxyResult(normalizedPath, output, true, sourceWidth, sourceHeight);
            }

            progress?.Report(0.0);
            // Encoding goes to a unique temporary name, so a partial or failed encode never
            // appears under the cache name that IsValidProxy checks.
            var temporary = Path.Combine(normalizedCacheDirectory, $".obdebex-proxy-{Guid.NewGuid():N}.mkv");
            var durationMs = metadata.DurationMs ?? 0;
            try
            {
                var hdr = IsHdr(metadata);
                // HDR sources skip the CUDA attempt because only the software path can apply tone
                // mapping.
                var hardwareArguments = hdr
                    ? null
                    : BuildArguments(normalizedPath, temporary, target, includeAudio, hardwareDecode: true, toneMapHdr: false);
                ProcessRunResult? result = null;
                var usedHardwareDecode = false;
                if (hardwareArguments is not null)
                {
                    result = await ExternalProcessRunner.RunAsync(
                        ffmpeg,
                        hardwareArguments,
                        cancellationToken,
                        progress,
                        durationMs);
                    usedHardwareDecode = result.Success;
                }

                // Runs when there was no hardware attempt, or it failed without being cancelled;
                // the leftover partial output is deleted first, and the software pass receives the
                // HDR flag.
                if (result is null || (!result.Success && !result.Cancelled))
                {
                    await FileOperationSafety.TryDeleteTemporaryFileAsync(temporary);
                    result = await ExternalProcessRunner.RunAsync(
                        ffmpeg,
                        BuildArguments(normalizedPath, temporary, target, includeAudio, false, hdr),
                        cancellationToken,
                        progress,
                        durationMs);
                    usedHardwareDecode = false;
                }

                if (result.Cancelled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                if (!result.Success || !IsValidProxy(temporary))
                {
                    PlaybackDiagnostics.Warning(
                        "proxy",
                        "generation.failed",
                        ("source", PlaybackDiagnostics.DescribeMedia(normalizedPath)),
                        ("edge", maximumEdge),
                        ("exitCode", result.ExitCode));
                    return Original(normalizedPath, sourceWidth, sourceHeight);
                }

                // If a valid file already sits at the cache name, the new encode is discarded
                // rather than replacing it.
                if (!IsValidProxy(output))
                {
                    File.Move(temporary, output, true);
                }
                else
                {
                    await FileOperationSafety.TryDeleteTemporaryFileAsync(temporary);
                }

                TryTouch(output);
                PlaybackDiagnostics.Info(
                    "proxy",
                    "generation.completed",
                    ("source", PlaybackDiagnostics.DescribeMedia(normalizedPath)),
                    ("edge", maximumEdge),
                    ("width", target.Width),
                    ("height", target.Height),
                    ("audio", includeAudio),
                    ("hardwareDecode", usedHardwareDecode));
                CleanupCache(normalizedCacheDirectory, output);
                return new PlaybackProxyResult(normalizedPath, output, true, sourceWidth, sourceHeight);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    await FileOperationSafety.TryDeleteTemporaryFileAsync(temporary);
                }
            }
        }
        finally
        {
            PreparationGate.Release();
        }
    }

    /// <summary>
    /// Both the pixel count and the longest edge must exceed their limits. For example, 3840x2160
    /// with maximumEdge 1920 gives 8,294,400 pixels and an edge of 3840, so a proxy is made; with
    /// maximumEdge 3840 the edge test fails and the original is played.
    /// </summary>
    internal static bool ShouldCreateProxy(int width, int height, int maximumEdge)
        => width > 0
            && height > 0
            && maximumEdge > 0
            && (long)width * height > ProxyThresholdPixels
            && Math.Max(width, height) > Math.Max(ProxyThresholdEdge, maximumEdge);

    /// <summary>
    /// The hash covers the schema, the upper-cased path, size, write time, edge and audio flag, so
    /// editing or replacing the source yields a new name and orphans the old entry. A missing
    /// source hashes with zeros for size and time.
    /// </summary>
    internal static string BuildCachePath(string source, string cacheDirectory, int maximumEdge, bool includeAudio)
    {
        var info = new FileInfo(source);
        var identity = string.Join(
            '|',
            CacheSchema,
            info.FullName.ToUpperInvariant(),
            info.Exists ? info.Length : 0,
            info.Exists ? info.LastWriteTimeUtc.Ticks : 0,
            maximumEdge,
            includeAudio);
        var key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        var directory = Path.GetFullPath(cacheDirectory);
        return Path.Combine(directory, $"obdebex-{CacheSchema}-{maximumEdge}-{(includeAudio ? "av" : "v")}-{key}.mkv");
    }

    internal static string BuildArguments(
        string input,
        string output,
        VideoPresentationSize target,
        bool includeAudio,
        bool hardwareDecode,
        bool toneMapHdr)
    {
        var acceleration = hardwareDecode
            ? "-hwaccel cuda -hwaccel_output_format cuda "
            : string.Empty;
        // ffmpeg turns a rotated source upright before the filters, so the software scale fits either orientation.
        var edge = Math.Max(target.Width, target.Height);
        var fit = $"{edge}:{edge}:force_original_aspect_ratio=decrease:force_divisible_by=2";
        var videoFilter = hardwareDecode
            ? $"scale_cuda={target.Width}:{target.Height},hwdownload,format=nv12,format=yuv420p"
            : toneMapHdr
            ? "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709," +
              $"tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,scale={fit}:flags=fast_bilinear,format=yuv420p"
            : $"scale={fit}:flags=fast_bilinear,format=yuv420p";
        // The question mark makes the audio map optional, so sources with no audio track still
        // encode. Audio is stream-copied, not re-encoded.
        var audio = includeAudio ? "-map 0:a? -c:a copy " : "-an ";
        return "-hide_banner -loglevel error -nostdin -y " +
               acceleration +
               $"-i {Quote(input)} -map 0:v:0 {audio}-sn -dn -map_metadata 0 " +
               $"-vf \"{videoFilter}\" " +
               "-c:v mpeg4 -q:v 3 -g 30 -fps_mode cfr -progress pipe:1 -nostats " +
               Quote(output);
    }

    private static PlaybackProxyResult Original(
        string path,
        int width = 0,
        int height = 0)
        => new(path, path, false, width, height);

    /// <summary>
    /// Matches any of four substrings case-insensitively against the probed colour description; a
    /// missing description counts as not HDR.
    /// </summary>
    private static bool IsHdr(MediaFileMetadata metadata)
    {
        var color = metadata.ColorDescription ?? string.Empty;
        return color.Contains("2084", StringComparison.OrdinalIgnoreCase)
               || color.Contains("hlg", StringComparison.OrdinalIgnoreCase)
               || color.Contains("arib", StringComparison.OrdinalIgnoreCase)
               || color.Contains("bt2020", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Files under 64 KiB are treated as broken or truncated encodes, and any I/O error counts as
    /// invalid.
    /// </summary>
    private static bool IsValidProxy(string path)
    {
        try
        {
            return File.Exists(path) && new FileInfo(path).Length >= MinimumValidProxyBytes;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The access time is set explicitly because CleanupCache ranks files by it, and filesystems
    /// may not update it on reads.
    /// </summary>
    private static void TryTouch(string path)
    {
        try
        {
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
        }
        catch
        {
            // Cache recency is only a retention heuristic.
        }
    }

    /// <summary>
    /// Files are sorted newest-access first, then walked in reverse so the least recently used go
    /// first. Deletion stops as soon as the total fits the cap, and the file just produced is never
    /// deleted even if it alone exceeds the cap.
    /// </summary>
    private static void CleanupCache(string directory, string currentFile)
    {
        try
        {
            var files = new DirectoryInfo(directory)
                .EnumerateFiles($"obdebex-{CacheSchema}-*.mkv", SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastAccessTimeUtc)
                .ThenByDescending(file => file.LastWriteTimeUtc)
                .ToArray();
            var total = files.Sum(file => file.Length);
            foreach (var file in files.Reverse())
            {
                if (total <= MaximumCacheBytes)
                {
                    break;
                }

                if (string.Equals(file.FullName, currentFile, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var size = file.Length;
                    file.Delete();
                    // The total only drops when the delete succeeds, so locked files keep counting
                    // and older ones may be removed in their place.
                    total -= size;
                }
                catch
                {
                    // Another process may still be using it; leave it for later retention passes.
                }
            }
        }
        catch
        {
            // Cache cleanup never blocks playback.
        }
    }

    private static string Quote(string value) => ClipExportTools.Quote(value);
}
