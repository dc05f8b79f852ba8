/*
 * Defines the accepted video extensions and uses them both for the open-file dialog filter and for
 * path checks.
 */
namespace GlassVideoPlayer;

internal static class MediaFileSupport
{
    private static readonly string[] VideoExtensions =
        [".mp4", ".mkv", ".avi", ".mov", ".webm", ".wmv", ".m4v", ".flv", ".ts", ".mts", ".m2ts"];

    /// <summary>
    /// Builds "Video files|*.mp4;*.mkv;…|All files|*.*".
    /// </summary>
    public static string DialogFilter { get; } =
        "Video files|" + string.Join(";", VideoExtensions.Select(extension => "*" + extension)) + "|All files|*.*";

    /// <summary>
    /// Matches the last extension without case, so "clip.MP4" counts.
    /// </summary>
    public static bool IsVideoPath(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
