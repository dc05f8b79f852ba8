/*
 * Finds ffmpeg.exe and ffprobe.exe by probing bundled locations beside the application first, then
 * each directory listed in the PATH values. ResolveExecutable does the search for both tools, and
 * ffprobe lookups first try the folder of an already-found ffmpeg. A tool that cannot be found
 * yields null rather than an exception.
 */
namespace GlassVideoPlayer.Platform;

internal static class FfmpegLocator
{
    public static string? ResolveFfmpegPath(string baseDirectory)
        => ResolveExecutable(
            "ffmpeg.exe",
            baseDirectory,
            ReadCurrentPathValues());

    public static string? ResolveFfprobePath(
        string baseDirectory,
        string? ffmpegPath = null)
    {
        // A sibling ffprobe next to the resolved ffmpeg wins, keeping both tools from one folder;
        // a malformed ffmpeg path falls through to the general search.
        if (!string.IsNullOrWhiteSpace(ffmpegPath))
        {
            try
            {
                var sibling = Path.Combine(
                    Path.GetDirectoryName(ffmpegPath)!,
                    "ffprobe.exe");
                if (File.Exists(sibling))
                {
                    return sibling;
                }
            }
            catch (Exception exception) when (
                exception is ArgumentException or IOException or
                NotSupportedException)
            {
            }
        }

        return ResolveExecutable(
            "ffprobe.exe",
            baseDirectory,
            ReadCurrentPathValues());
    }

    internal static string? ResolveExecutable(
        string executableName,
        string baseDirectory,
        IEnumerable<string?> pathValues)
    {
        // Bundled copies beat PATH: the base directory itself, then its ffmpeg subfolder.
        var bundledCandidates = new[]
        {
            Path.Combine(baseDirectory, executableName),
            Path.Combine(baseDirectory, "ffmpeg", executableName)
        };
        foreach (var bundled in bundledCandidates)
        {
            if (File.Exists(bundled))
            {
                return bundled;
            }
        }

        // Directories are deduplicated case-insensitively across all PATH values, so a folder
        // listed in both the process and user PATH is probed once.
        var seenDirectories = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var pathValue in pathValues)
        {
            if (string.IsNullOrWhiteSpace(pathValue))
            {
                continue;
            }

            var entries = pathValue.Split(
                Path.PathSeparator,
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                // A bad entry is skipped without aborting the rest of the search.
                try
                {
                    // Whitespace and quotes are stripped and %VAR% references expanded, so
                    // "%ProgramFiles%\ffmpeg\bin" becomes an absolute folder before probing.
                    var expanded = Environment.ExpandEnvironmentVariables(
                        entry.Trim().Trim('"'));
                    if (string.IsNullOrWhiteSpace(expanded) ||
                        !seenDirectories.Add(expanded))
                    {
                        continue;
                    }

                    var candidate = Path.Combine(expanded, executableName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (Exception exception) when (
                    exception is ArgumentException or IOException or
                    NotSupportedException)
                {
                }
            }
        }

        return null;
    }

    private static IEnumerable<string?> ReadCurrentPathValues()
    {
        // The process PATH comes first, then the persisted user and machine values.
        yield return Environment.GetEnvironmentVariable("PATH");

        // If the user lookup throws, both values stay null and only the process PATH is searched;
        // if only the machine lookup throws, the user value is still yielded.
        string? userPath = null;
        string? machinePath = null;
        try
        {
            userPath = Environment.GetEnvironmentVariable(
                "Path",
                EnvironmentVariableTarget.User);
            machinePath = Environment.GetEnvironmentVariable(
                "Path",
                EnvironmentVariableTarget.Machine);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Security.SecurityException)
        {
        }

        yield return userPath;
        yield return machinePath;
    }
}
