/*
 * Shared vocabulary for the player: enums for comparison layouts, detected color range, frame copy
 * and export modes, image formats, key-binding presets, seek-preview quality, subtitle origins and
 * native video transforms. Two interfaces complete it: IAudioTrackSource exposes the track list,
 * the current id, selection and a change event, and IVideoViewportSource receives zoom, pan and
 * viewport size.
 */
namespace GlassVideoPlayer;

internal enum ComparisonViewMode
{
    SideBySide,
    Overlay,
    VerticalWipe,
    HorizontalWipe
}

internal enum DetectedVideoColorRange
{
    Unknown,
    Limited,
    Full
}

internal enum FrameCopyMode
{
    OriginalResolution,
    CurrentVisual
}

internal enum FrameExportMode
{
    Current,
    Interval,
    EvenlyDistributed,
    ContactSheet
}

internal enum FrameImageFormat
{
    Png,
    Jpeg,
    WebP
}

internal interface IAudioTrackSource
{
    event EventHandler AudioTracksChanged;

    IReadOnlyList<AudioTrackOption> AudioTracks { get; }

    int CurrentAudioTrackId { get; }

    bool SelectAudioTrack(int trackId);
}

internal interface IVideoViewportSource
{
    void ApplyViewport(double zoom, double panX, double panY, double viewportWidth, double viewportHeight);
}

internal enum KeyBindingPresetKind
{
    ObdeBexDefault,
    Minimal,
    VlcLike,
    Editing
}

internal enum SeekPreviewQualityMode
{
    Fast,
    Source
}

internal enum SubtitleSourceKind
{
    Sidecar,
    Manual,
    Embedded
}

internal enum VideoNativeTransformKind
{
    Identity,
    Rotate90,
    Rotate180,
    Rotate270,
    FlipHorizontal,
    FlipVertical,
    Transpose,
    AntiTranspose
}
