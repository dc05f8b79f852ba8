namespace GlassVideoPlayer;

/// <summary>Describes one filesystem relocation.</summary>
internal sealed record FileRelocationPlan(
    string SourcePath,
    string DestinationPath,
    bool IsCaseOnlyRename,
    bool IsSameVolume);
