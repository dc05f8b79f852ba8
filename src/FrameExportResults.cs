using System.Windows.Media.Imaging;

namespace GlassVideoPlayer;

/// <summary>A frame captured into memory as PNG bytes; <see cref="Bitmap"/> decodes it once for WPF.</summary>
internal sealed record FrameExtractionResult(byte[]? Png, string? Error, bool Cancelled, bool ToneMappedHdr = false)
{
    private BitmapSource? _bitmap;

    /// <summary>
    /// Success depends only on having non-empty PNG bytes, never on Error.
    /// </summary>
    public bool Success => Png is { Length: > 0 };

    /// <summary>
    /// Decoded lazily on first access and cached; decoding throws if the PNG holds no frame.
    /// </summary>
    public BitmapSource? Bitmap => Png is { Length: > 0 } png
        ? _bitmap ??= FrameCaptureService.DecodeCompatibleBitmap(png)
        : null;
}

/// <summary>Result of writing one frame (or a converted contact sheet) to a file.</summary>
internal sealed record FrameFileExportResult(bool Success, string? Error, bool Cancelled);

/// <summary>What to export, where and how to name it.</summary>
internal sealed record FrameExportRequest(
    FrameExportPlan Plan,
    FrameImageFormat Format,
    string Folder,
    string NameTemplate,
    bool AddTimecode,
    bool AddFrameNumber,
    int ContactColumns,
    bool OpenFolderAfterExport);
