/*
 * Shape of the player's settings.json: every property has a default from its initializer, so a
 * missing key keeps that default. Per-file data sits in dictionaries that compare path keys
 * without case. Exports, screenshots, file actions and subtitles each get a nested section.
 * Choices backed by enums are stored as the enum member name, taken with nameof.
 * PlaybackPositionState and ResumePlaybackMode feed the resume rule in PlaybackPositionRules.
 */
using System.Text.Json.Serialization;

namespace GlassVideoPlayer;

/// <summary>
/// settings.json: read and written with the default JsonSerializer options.
/// Per-file dictionaries are keyed by the full path of the video.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] // keeps the path-keyed dictionaries case-insensitive
internal sealed class PlayerSettings
{
    /// <summary>
    /// Volume on a 0–100 scale; it starts at full.
    /// </summary>
    public int Volume { get; set; } = 100;
    /// <summary>
    /// Path keys compare without case, so "C:\Video.mp4" and "c:\video.mp4" share one entry.
    /// </summary>
    public Dictionary<string, PlaybackPositionState> PlaybackPositions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> AudioTrackSelections { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<VideoMarker>> VideoMarkers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public ClipExportSettings ClipExport { get; set; } = new();
    public FrameExportSettings FrameExport { get; set; } = new();
    public QuickScreenshotSettings QuickScreenshot { get; set; } = new();
    public QuickFileActionSettings QuickFileActions { get; set; } = new();
    public StoredBindingPreset? UserBindingPreset { get; set; }
    public SubtitleSettings Subtitles { get; set; } = new();
    /// <summary>
    /// Stored as the FrameCopyMode member name rather than its number.
    /// </summary>
    public string FrameCopyMode { get; set; } = nameof(GlassVideoPlayer.FrameCopyMode.OriginalResolution);
    public string SeekPreviewQuality { get; set; } = nameof(SeekPreviewQualityMode.Fast);
    public int InterfaceScalePercent { get; set; } = 100;
    public int DisplayDefaultsVersion { get; set; }
    /// <summary>
    /// Starts at 0 while brightness itself is enabled by default.
    /// </summary>
    public double VideoBrightnessPercent { get; set; }
    public bool VideoBrightnessEnabled { get; set; } = true;
    /// <summary>
    /// Null values are allowed and are kept as null.
    /// </summary>
    public Dictionary<string, string?> KeyBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string BindingPreset { get; set; } = "ObdeBex Default";
    /// <summary>
    /// The name of a ResumePlaybackMode member; Automatic resumes without asking.
    /// </summary>
    public string ResumeMode { get; set; } = nameof(ResumePlaybackMode.Automatic);
    public string Language { get; set; } = "en";
    public bool ComparisonSharedTransform { get; set; }
    public bool SmoothHighResolutionPlayback { get; set; }
    public bool HasCompletedInitialVisibleLicenseCheck { get; set; }
    public bool HasShownInterfaceHideHint { get; set; }
    public string UpdateChannel { get; set; } = "stable";
}

/// <summary>
/// Options for A–B clip export.
/// </summary>
internal sealed class ClipExportSettings
{
    /// <summary>null: the Clips folder beside the video.</summary>
    public string? Folder { get; set; }
    public string Container { get; set; } = "mp4";
    /// <summary>
    /// "copy" is the default mode text.
    /// </summary>
    public string Mode { get; set; } = "copy";
    public bool LimitSize { get; set; }
    /// <summary>
    /// Target size in MiB, used together with LimitSize.
    /// </summary>
    public double TargetSizeMiB { get; set; } = 50;
    public bool OpenFolderAfterExport { get; set; }
}

internal sealed class FrameExportSettings
{
    public string? Folder { get; set; }
    public string Format { get; set; } = nameof(FrameImageFormat.Png);
    public string Mode { get; set; } = nameof(FrameExportMode.Current);
    /// <summary>
    /// "{video}" is a placeholder in the name template.
    /// </summary>
    public string NameTemplate { get; set; } = "{video}";
    /// <summary>
    /// Interval, count and columns all default to 0.
    /// </summary>
    public double IntervalSeconds { get; set; }
    public int Count { get; set; }
    public int ContactColumns { get; set; }
    public bool UseAbRange { get; set; }
    public bool AddTimecode { get; set; }
    public bool AddFrameNumber { get; set; }
    public bool OpenFolderAfterExport { get; set; }
}

internal sealed class QuickScreenshotSettings
{
    /// <summary>
    /// Quick screenshots default to JPEG, while frame export defaults to PNG.
    /// </summary>
    public string Format { get; set; } = nameof(FrameImageFormat.Jpeg);
    public bool AddTimecode { get; set; }
    public bool AddFrameNumber { get; set; }
    public bool OpenFolderAfterExport { get; set; }
}

internal sealed class QuickFileActionSettings
{
    /// <summary>One slot per action folder; null marks an empty slot.</summary>
    public List<string?> ActionFolders { get; set; } = new();
    /// <summary>
    /// Off by default.
    /// </summary>
    public bool AutoAdvanceAfterMoveOrDelete { get; set; }
}

internal sealed class SubtitleSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Subtitle delay in milliseconds, starting at 0.
    /// </summary>
    public double DelayMs { get; set; }
    public bool AutoLoadSidecar { get; set; } = true;
}

internal sealed class PlaybackPositionState
{
    /// <summary>
    /// Resume position in milliseconds.
    /// </summary>
    public double PositionMs { get; set; }
    /// <summary>
    /// PlaybackPositionRules.Store drops the entries with the oldest value here once the count
    /// limit is exceeded.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// PlaybackPositionRules.Resolve returns a saved position only for Automatic, and for Ask when
/// confirmed; AlwaysStart and Disabled open at 0.
/// </summary>
internal enum ResumePlaybackMode
{
    Automatic,
    Ask,
    AlwaysStart,
    Disabled
}
