/*
 * Runs FFmpeg and FFprobe as child processes to pull single video frames as PNG bytes or image
 * files, and builds WPF bitmaps from them or from the current on-screen view. Seek previews come
 * in two quality modes: Fast, which has a short timeout and a keyframe-only decode, and Source,
 * which has neither. Full-quality extraction first decides whether the stream is HDR, unless the
 * caller passes that in, and tone-maps HDR frames to BT.709. Each bitmap is returned frozen in
 * Bgra32. Each extraction maps the process result the same way: cancelled, valid output, or an
 * error text taken from stderr or a fixed fallback message.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GlassVideoPlayer;

internal static class FrameCaptureService
{
    /// <summary>
    /// 256 MiB, handed to the binary runner as the output byte limit for one frame.
    /// </summary>
    private const int MaximumFrameBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Converted to seconds for the runner, so a fast preview process gets 0.3 s in all.
    /// </summary>
    internal const int FastSeekPreviewExtractionDeadlineMs = 300;
    internal const int FastSeekPreviewDisplayDeadlineMs = 180;

    /// <summary>
    /// Source previews never go stale; a Fast preview is shown only if it arrived within 180 ms, so
    /// one that took 200 ms is dropped.
    /// </summary>
    internal static bool IsSeekPreviewFresh(
        SeekPreviewQualityMode qualityMode,
        TimeSpan elapsed) =>
        qualityMode == SeekPreviewQualityMode.Source ||
        elapsed.TotalMilliseconds <= FastSeekPreviewDisplayDeadlineMs;

    public static async Task<FrameExtractionResult> ExtractSeekPreviewAsync(
        string ffmpeg,
        string input,
        TimeSpan position,
        SeekPreviewQualityMode qualityMode,
        CancellationToken cancellationToken)
    {
        var args = BuildSeekPreviewArguments(input, position, qualityMode);
        // Only the Fast path passes an overall timeout; the result mapping is the same as the
        // Source path below except for the fallback message.
        if (qualityMode == SeekPreviewQualityMode.Fast)
        {
            var run = await ExternalProcessRunner.RunBinaryAsync(
                ffmpeg,
                args,
                cancellationToken,
                MaximumFrameBytes,
                overallTimeoutSeconds: FastSeekPreviewExtractionDeadlineMs / 1000.0)
                .ConfigureAwait(false);
            // Success needs both a good exit and output that starts with the PNG signature;
            // otherwise the trimmed stderr is the error, or the fixed message if stderr is blank.
            return run.Cancelled
                ? new FrameExtractionResult(null, null, true)
                : run.Success && HasPngSignature(run.StandardOutput)
                    ? new FrameExtractionResult(run.StandardOutput, null, false)
                    : new FrameExtractionResult(
                        null,
                        string.IsNullOrWhiteSpace(run.StandardError)
                            ? "Не удалось извлечь быстрый предпросмотр перехода."
                            : run.StandardError.Trim(),
                        false);
        }
        var result = await ExternalProcessRunner.RunBinaryAsync(
            ffmpeg, args, cancellationToken, MaximumFrameBytes).ConfigureAwait(false);
        return result.Cancelled
            ? new FrameExtractionResult(null, null, true)
            : result.Success && HasPngSignature(result.StandardOutput)
                ? new FrameExtractionResult(result.StandardOutput, null, false)
                : new FrameExtractionResult(null,
                    string.IsNullOrWhiteSpace(result.StandardError)
                        ? "Не удалось извлечь кадр перехода."
                        : result.StandardError.Trim(),
                    false);
    }

    /// <summary>
    /// The first scale sets width to round(ih*dar) and setsar=1 makes pixels square, so a 720x480
    /// frame with a 16:9 display ratio becomes 853x480. Fast mode then rescales to 960 wide with an
    /// even height (-2).
    /// </summary>
    internal static string BuildSeekPreviewFilter(SeekPreviewQualityMode qualityMode) =>
        qualityMode == SeekPreviewQualityMode.Source
            ? "scale='round(ih*dar)':ih,setsar=1,format=rgba"
            : "scale='round(ih*dar)':ih,setsar=1," +
              "scale=960:-2:force_original_aspect_ratio=decrease,format=rgba";

    internal static string BuildSeekPreviewArguments(
        string input,
        TimeSpan position,
        SeekPreviewQualityMode qualityMode)
    {
        var filter = BuildSeekPreviewFilter(qualityMode);
        // skip_frame nokey decodes only keyframes in the region after the
        // pre-input seek, so a cold frame request cannot walk every
        // delta frame from an earlier keyframe. Preview quality remains:
        // display aspect ratio, display resize, RGBA output. PNG
        // compression is deliberately a separate speed/size trade-off:
        // full uses level 1, fast uses level 0.
        return "-hide_banner -loglevel error -nostdin " +
            (qualityMode == SeekPreviewQualityMode.Fast ? "-skip_frame nokey " : string.Empty) +
            $"-ss {ToFfmpegTime(position)} " +
            (qualityMode == SeekPreviewQualityMode.Fast ? "-noaccurate_seek " : string.Empty) +
            $"-i {Quote(input)} -map 0:v:0 -an -sn -dn -frames:v 1 -threads 1 " +
            $"-vf \"{filter}\" " +
            $"-c:v png -compression_level {(qualityMode == SeekPreviewQualityMode.Fast ? 0 : 1)} " +
            (qualityMode == SeekPreviewQualityMode.Fast ? "-fps_mode passthrough " : string.Empty) +
            "-f image2pipe pipe:1";
    }

    public static async Task<FrameExtractionResult> ExtractCompatibleFrameAsync(
        string ffmpeg,
        string? ffprobe,
        string input,
        TimeSpan position,
        CancellationToken cancellationToken,
        bool? knownHdr = null)
    {
        // A caller that already knows the HDR state skips the extra probe process.
        var hdr = knownHdr ?? await DetectHdrAsync(
            ffmpeg, ffprobe, input, cancellationToken).ConfigureAwait(false);
        // HDR frames are linearized, converted to BT.709 primaries, Hable tone-mapped, then
        // returned to BT.709 transfer and matrix before the shared aspect-correcting scale.
        string tonemap = hdr ? "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709," +
            "tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=rgba," : string.Empty;
        var vf = tonemap + "scale='round(ih*dar)':ih,setsar=1,format=rgba";
        var args = $"-hide_banner -loglevel error -nostdin -ss {ToFfmpegTime(position)} -i {Quote(input)} " +
                   $"-map 0:v:0 -an -sn -dn -frames:v 1 -vf \"{vf}\" -c:v png -f image2pipe pipe:1";
        var result = await ExternalProcessRunner.RunBinaryAsync(
            ffmpeg, args, cancellationToken, MaximumFrameBytes).ConfigureAwait(false);
        return result.Cancelled
            ? new FrameExtractionResult(null, null, true)
            : result.Success && HasPngSignature(result.StandardOutput)
                ? new FrameExtractionResult(result.StandardOutput, null, false, hdr)
                : new FrameExtractionResult(null,
                    string.IsNullOrWhiteSpace(result.StandardError)
                        ? "Не удалось извлечь кадр."
                        : result.StandardError.Trim(),
                    false);
    }

    public static async Task<FrameFileExportResult> ExportFrameToFileAsync(
        string ffmpeg,
        string input,
        TimeSpan position,
        string output,
        FrameImageFormat format,
        bool toneMapHdr,
        CancellationToken cancellationToken)
    {
        // PNG keeps an RGBA pixel format; JPEG and WebP are fed yuv420p.
        var pixelFormat = format == FrameImageFormat.Png ? "rgba" : "yuv420p";
        var videoFilter = toneMapHdr ? "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709," +
            "tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,scale='round(ih*dar)':ih,setsar=1,format=" + pixelFormat
            : $"scale='round(ih*dar)':ih,setsar=1,format={pixelFormat}";
        var encoder = format switch
        {
            FrameImageFormat.Png => "-c:v png -compression_level 6",
            FrameImageFormat.Jpeg => "-c:v mjpeg -q:v 2",
            _ => "-c:v libwebp -quality 92 -compression_level 4"
        };

        // -y lets FFmpeg overwrite an existing output file.
        var args = $"-hide_banner -loglevel error -nostdin -y -ss {ToFfmpegTime(position)} -i {Quote(input)} " +
                   $"-map 0:v:0 -an -sn -dn -frames:v 1 -vf \"{videoFilter}\" " +
                   $"{encoder} {Quote(output)}";
        var result = await ExternalProcessRunner.RunAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
        if (result.Cancelled) return new FrameFileExportResult(false, null, true);
        // Success needs both a clean exit and an output file of at least 128 bytes.
        return result.Success && IsValidImageFile(output)
            ? new FrameFileExportResult(true, null, false)
            : new FrameFileExportResult(false,
                string.IsNullOrWhiteSpace(result.StandardError)
                    ? "FFmpeg не создал корректный файл кадра."
                    : result.StandardError.Trim(),
                false);
    }

    public static async Task<FrameFileExportResult> ConvertPngAsync(
        string ffmpeg,
        string inputPng,
        string output,
        FrameImageFormat format,
        CancellationToken cancellationToken)
    {
        // Only JPEG and WebP targets are accepted; a PNG target throws before any process starts.
        if (format == FrameImageFormat.Png)
            throw new ArgumentException("PNG не требует преобразования.", nameof(format));
        var encoder = format == FrameImageFormat.Jpeg
            ? "-c:v mjpeg -q:v 2 -pix_fmt yuv420p"
            : "-c:v libwebp -quality 92 -compression_level 4 -pix_fmt yuv420p";
        var result = await ExternalProcessRunner.RunAsync(
            ffmpeg,
            $"-hide_banner -loglevel error -nostdin -y -i {Quote(inputPng)} " +
            $"-frames:v 1 {encoder} {Quote(output)}",
            cancellationToken).ConfigureAwait(false);
        if (result.Cancelled) return new FrameFileExportResult(false, null, true);
        return result.Success && IsValidImageFile(output)
            ? new FrameFileExportResult(true, null, false)
            : new FrameFileExportResult(
                false,
                string.IsNullOrWhiteSpace(result.StandardError)
                    ? "Не удалось преобразовать контактный лист."
                    : result.StandardError.Trim(),
                false);
    }

    /// <summary>
    /// Renders the source the way the view shows it: fitted, centered, then zoomed, mirrored,
    /// rotated and panned, over a black background the size of the viewport.
    /// </summary>
    internal static BitmapSource CreateCurrentVisualBitmap(BitmapSource source,
        double viewportWidth, double viewportHeight, double dpiScaleX, double dpiScaleY,
        double zoom, int rotation, double panX, double panY,
        bool mirrorHorizontal, bool mirrorVertical)
    {
        // Sizes and DPI factors are clamped first, so a zero or huge viewport still yields a
        // bitmap from 1 to 16384 pixels per side.
        viewportWidth = Math.Clamp(viewportWidth, 1, 16384);
        viewportHeight = Math.Clamp(viewportHeight, 1, 16384);
        dpiScaleX = Math.Clamp(dpiScaleX, 0.5, 4);
        dpiScaleY = Math.Clamp(dpiScaleY, 0.5, 4);
        int width = Math.Clamp((int)Math.Round(viewportWidth * dpiScaleX), 1, 16384);
        int height = Math.Clamp((int)Math.Round(viewportHeight * dpiScaleY), 1, 16384);
        // Using 96 times the DPI scale lets drawing happen in device-independent units while the
        // bitmap holds physical pixels.
        var target = new RenderTargetBitmap(width, height, 96 * dpiScaleX, 96 * dpiScaleY,
            PixelFormats.Pbgra32);
        // Uniform fit: an 1920x1080 source in a 1000x450 viewport gets fit = min(0.52, 0.4167) =
        // 0.4167, drawn at 800x450 starting at x = 100.
        double fit = Math.Min(viewportWidth / source.PixelWidth, viewportHeight / source.PixelHeight);
        double imageWidth = Math.Max(1, source.PixelWidth * fit);
        double imageHeight = Math.Max(1, source.PixelHeight * fit);
        var image = new Rect((viewportWidth - imageWidth) / 2, (viewportHeight - imageHeight) / 2,
            imageWidth, imageHeight);
        double centerX = viewportWidth / 2;
        double centerY = viewportHeight / 2;
        // TransformGroup applies children in order: scale and mirror about the viewport center,
        // then rotate about it, then shift by the pan offsets.
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(
            VideoViewTransformService.GetScaleX(zoom, mirrorHorizontal),
            VideoViewTransformService.GetScaleY(zoom, mirrorVertical),
            centerX, centerY));
        group.Children.Add(new RotateTransform(rotation, centerX, centerY));
        group.Children.Add(new TranslateTransform(panX, panY));

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, viewportWidth, viewportHeight));
            context.PushTransform(group);
            context.DrawImage(source, image);
            context.Pop();
        }
        target.Render(visual);
        target.Freeze();
        return ConvertToClipboardFormat(target);
    }

    internal static BitmapSource DecodeCompatibleBitmap(byte[] png)
    {
        using var stream = new MemoryStream(png, writable: false);
        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) throw new InvalidDataException("PNG не содержит кадра.");
        return ConvertToClipboardFormat(decoder.Frames[0]);
    }

    /// <summary>
    /// Frozen bitmaps are read-only and can cross threads. A source already in Bgra32 is frozen in
    /// place rather than copied.
    /// </summary>
    private static BitmapSource ConvertToClipboardFormat(BitmapSource source)
    {
        if (source.Format == PixelFormats.Bgra32)
        {
            source.Freeze();
            return source;
        }
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32,
            destinationPalette: null, alphaThreshold: 0);
        converted.Freeze();
        return converted;
    }

    internal static async Task<bool> DetectHdrAsync(
        string ffmpeg,
        string? ffprobe,
        string input,
        CancellationToken cancellationToken)
    {
        // ffprobe reads the colorspace metadata directly when it is
        // available. A successful probe with no color_transfer is SDR.
        var usingFfprobe = ffprobe is not null;
        // ffprobe prints only the color_transfer value on stdout. Without ffprobe, FFmpeg runs at
        // info level with zero output frames to a null sink so that it logs the stream description
        // on stderr.
        var result = ffprobe is not null
            ? await ExternalProcessRunner.RunAsync(ffprobe,
                "-v error -select_streams v:0 -show_entries stream=color_transfer " +
                $"-of default=noprint_wrappers=1:nokey=1 {Quote(input)}",
                cancellationToken).ConfigureAwait(false)
            : await ExternalProcessRunner.RunAsync(ffmpeg,
                $"-hide_banner -loglevel info -nostdin -i {Quote(input)} " +
                "-map 0:v:0 -frames:v 0 -f null NUL",
                cancellationToken).ConfigureAwait(false);
        // Cancellation surfaces as an exception here rather than as a result, unlike the
        // extraction methods.
        if (result.Cancelled) throw new OperationCanceledException(cancellationToken);
        // A failed probe is treated as SDR.
        if (!result.Success) return false;
        var output = usingFfprobe ? result.StandardOutput : result.StandardError;
        // Matches the PQ (smpte2084) and HLG (arib-std-b67) transfer names.
        return output.Contains("smpte2084", StringComparison.OrdinalIgnoreCase) ||
               output.Contains("arib-std-b67", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsValidImageFile(string path)
    {
        try
        {
            // Any I/O exception while checking counts as an invalid file.
            return File.Exists(path) && new FileInfo(path).Length >= 128;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the standard 8-byte PNG file signature.
    /// </summary>
    private static bool HasPngSignature(byte[] data) =>
        data.Length >= 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' &&
        data[3] == (byte)'G' &&
        data[4] == 13 && data[5] == 10 && data[6] == 26 && data[7] == 10;

    /// <summary>
    /// Hours come from TotalHours, so they can pass 24: 1 h 2 min 3.045 s gives 01:02:03.045.
    /// </summary>
    private static string ToFfmpegTime(TimeSpan time) =>
        $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";

    private static string Quote(string value) => ClipExportTools.Quote(value);
}
