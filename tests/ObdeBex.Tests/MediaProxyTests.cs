/*
 * Exercises PlaybackProxyService.PrepareAsync, which decides whether a clip plays directly or
 * through a smaller copy kept in a cache folder. Each test makes its own cache subfolder under the
 * fixture folder and calls PrepareAsync with the source, the ffmpeg and ffprobe paths, the cache,
 * a maximum edge and a flag. It then inspects the returned PlaybackPath with
 * MediaInfoService.LoadAsync. The 3840x2160 clip comes back as a 1920x1080 proxy, while a small
 * source or an edge of 0 keeps the source path and writes nothing to the cache.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

[Collection("Media")]
public class MediaProxyTests(MediaFiles media)
{
    [Fact]
    public async Task LargeSourceGetsAProxyThatIsReused()
    {
        var cache = Directory.CreateDirectory(Path.Combine(media.Folder, "proxy-cache")).FullName;
        // Progress values are gathered through the Progress class below, which locks the list so
        // that reports arriving concurrently do not race on it.
        var progress = new List<double>();

        var first = await PlaybackProxyService.PrepareAsync(
            media.Uhd, MediaFiles.Ffmpeg, MediaFiles.Ffprobe, cache, PlaybackProxyService.PrimaryMaximumEdge, true,
            CancellationToken.None, new Progress(progress));
        // The second call uses the same cache and has no progress reporter, so its result must
        // come from the proxy the first call left there.
        var second = await PlaybackProxyService.PrepareAsync(
            media.Uhd, MediaFiles.Ffmpeg, MediaFiles.Ffprobe, cache, PlaybackProxyService.PrimaryMaximumEdge, true,
            CancellationToken.None);

        Assert.True(first.IsProxy);
        Assert.Equal((3840, 2160), (first.SourceWidth, first.SourceHeight));
        Assert.NotEmpty(progress);
        var proxy = await MediaInfoService.LoadAsync(first.PlaybackPath, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        Assert.Equal((1920, 1080), (proxy.Width, proxy.Height));
        Assert.Equal("mpeg4", proxy.VideoCodec);
        Assert.True(second.IsProxy);
        Assert.Equal(first.PlaybackPath, second.PlaybackPath);
        // No file matching .obdebex-proxy-* may remain after both calls, so anything PrepareAsync
        // writes under that prefix has to be renamed or removed by the time it returns.
        Assert.Empty(Directory.GetFiles(cache, ".obdebex-proxy-*"));
    }

    [Fact]
    public async Task QuotedFileNameGetsAProxyThatReplacesATruncatedCacheFile()
    {
        var cache = Directory.CreateDirectory(Path.Combine(media.Folder, "proxy-quoted")).FullName;
        // The file name contains double quotes and a word that looks like an ffmpeg option, so the
        // path must reach ffmpeg as one argument for the proxy to come out right.
        var source = Path.Combine(media.Folder, "say \"hi\" -an.mp4");
        File.Copy(media.Uhd, source, true);
        // BuildCachePath yields the path PrepareAsync uses for this source, edge and flag. Writing
        // 1024 zero bytes there puts a truncated cache entry in place before the call.
        var cached = PlaybackProxyService.BuildCachePath(source, cache, PlaybackProxyService.PrimaryMaximumEdge, false);
        File.WriteAllBytes(cached, new byte[1024]);

        var result = await PlaybackProxyService.PrepareAsync(
            source, MediaFiles.Ffmpeg, MediaFiles.Ffprobe, cache, PlaybackProxyService.PrimaryMaximumEdge, false,
            CancellationToken.None);

        Assert.True(result.IsProxy);
        // The same cache path is returned, so the 1024-byte file must have been replaced by a real
        // 1920x1080 proxy rather than handed back as it was.
        Assert.Equal(cached, result.PlaybackPath);
        var proxy = await MediaInfoService.LoadAsync(cached, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        Assert.Equal((1920, 1080), (proxy.Width, proxy.Height));
    }

    [Fact]
    public async Task PortraitPhoneClipKeepsItsShapeInTheProxy()
    {
        var cache = Directory.CreateDirectory(Path.Combine(media.Folder, "proxy-rotated")).FullName;
        // media.Make copies the UHD clip's streams unchanged and adds rotate=90 metadata to the
        // first video stream, so the stored frames stay landscape while the rotation says
        // portrait.
        var source = media.Make("rotated.mp4", $"-i \"{media.Uhd}\" -c copy -metadata:s:v:0 rotate=90");

        var result = await PlaybackProxyService.PrepareAsync(
            source, MediaFiles.Ffmpeg, MediaFiles.Ffprobe, cache, PlaybackProxyService.PrimaryMaximumEdge, false,
            CancellationToken.None);

        Assert.True(result.IsProxy);
        var proxy = await MediaInfoService.LoadAsync(result.PlaybackPath, MediaFiles.Ffprobe, 0, 0, 0, CancellationToken.None);
        // The proxy must be 1080x1920, which means the rotation is applied when scaling rather
        // than the 3840x2160 frame being scaled straight to 1920x1080.
        Assert.Equal((1080, 1920), (proxy.Width, proxy.Height));
    }

    /// <summary>
    /// Two cases: the small plain clip with the primary edge, and the UHD clip with edge 0. Both
    /// must return the source path with IsProxy false and leave the cache folder empty.
    /// </summary>
    [Theory]
    [InlineData(false, PlaybackProxyService.PrimaryMaximumEdge)]
    [InlineData(true, 0)]
    public async Task SmallSourceOrNoEdgePlaysTheOriginal(bool large, int maximumEdge)
    {
        var source = large ? media.Uhd : media.Plain;
        var cache = Directory.CreateDirectory(Path.Combine(media.Folder, "proxy-original")).FullName;

        var result = await PlaybackProxyService.PrepareAsync(
            source, MediaFiles.Ffmpeg, MediaFiles.Ffprobe, cache, maximumEdge, true, CancellationToken.None);

        Assert.False(result.IsProxy);
        Assert.Equal(source, result.PlaybackPath);
        Assert.Empty(Directory.GetFiles(cache));
    }

    /// <summary>
    /// Adds each reported value to the given list, under a lock on that list.
    /// </summary>
    private sealed class Progress(List<double> values) : IProgress<double>
    {
        public void Report(double value)
        {
            lock (values) values.Add(value);
        }
    }
}
