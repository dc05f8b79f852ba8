/*
 * Builds a diagnostic bundle in memory from a redacted copy of the current playback log, when it
 * can be read, and a short system summary. Each part becomes an entry holding its archive name and
 * bytes. The entries are listed in a manifest whose total size is the sum of their sizes.
 * Redaction masks app tokens, email addresses, Windows and UNC paths, and 64-digit hex hashes. The
 * log path is fetched from the provider on every Prepare call.
 */
using System.Text;
using System.Text.RegularExpressions;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Diagnostics;

internal sealed partial class DiagnosticBundleBuilder : IDiagnosticBundleBuilder
{
    /// <summary>
    /// At most 2,097,152 bytes are read, taken from the start of the file.
    /// </summary>
    private const int MaximumLogBytes = 2 * 1024 * 1024;
    private readonly Func<string> _logPathProvider;

    public DiagnosticBundleBuilder()
        : this(() => PlaybackDiagnostics.CurrentLogPath)
    {
    }

    internal DiagnosticBundleBuilder(Func<string> logPathProvider)
    {
        _logPathProvider = logPathProvider;
    }

    public PreparedDiagnosticBundle Prepare()
    {
        List<PreparedDiagnosticEntry> entries = [];
        byte[] log = ReadRedactedLog(_logPathProvider());
        // A missing, empty or unreadable log leaves only the system summary in the bundle.
        if (log.Length > 0)
        {
            entries.Add(CreateEntry("logs", "Playback log", "playback.log", log));
        }

        string systemSummary = string.Join(
            Environment.NewLine,
            $"application=ObdeBex",
            $"version={AldavelAppVersion.Current}",
            $"runtime={Environment.Version}",
            $"os={Environment.OSVersion.VersionString}",
            $"architecture={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
            $"64bit={Environment.Is64BitProcess}");
        entries.Add(CreateEntry(
            "system",
            "System summary",
            "system.txt",
            Encoding.UTF8.GetBytes(systemSummary)));

        AldavelDiagnosticManifest manifest = new()
        {
            Entries = entries.Select(item => item.ManifestEntry).ToArray(),
            Notes = "",
            TotalSize = entries.Sum(item => item.ManifestEntry.Size)
        };
        return new PreparedDiagnosticBundle(manifest, entries);
    }

    internal static string Redact(string value)
    {
        // Tokens and emails are masked first, then paths, whose patterns run to the end of the
        // line or the next '|' and so also remove any hash there, then the remaining hashes; "open
        // C:\v\a.mp4 | ok" becomes "open [redacted-path]| ok".
        string result = AppTokenRegex().Replace(value, "[redacted-token]");
        result = EmailRegex().Replace(result, "[redacted-email]");
        result = WindowsPathRegex().Replace(result, "[redacted-path]");
        result = UncPathRegex().Replace(result, "[redacted-path]");
        return Sha256Regex().Replace(result, "[redacted-hash]");
    }

    /// <summary>
    /// Every entry is flagged as redacted, and its size is the byte count actually stored, which
    /// for the log is measured after redaction.
    /// </summary>
    private static PreparedDiagnosticEntry CreateEntry(
        string category,
        string label,
        string archiveName,
        byte[] content) =>
        new(
            new AldavelDiagnosticEntry
            {
                Category = category,
                Label = label,
                Redacted = true,
                Size = content.Length
            },
            archiveName,
            content);

    private static byte[] ReadRedactedLog(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return [];
        }

        try
        {
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The shared access lets other writers keep the log open while it is copied, and the
            // length is the file size or the cap, whichever is smaller.
            int length = (int)Math.Min(stream.Length, MaximumLogBytes);
            byte[] bytes = new byte[length];
            // Ending at end of file without throwing means a log that shrank meanwhile just yields
            // fewer bytes.
            length = stream.ReadAtLeast(bytes, length, throwOnEndOfStream: false);
            string redacted = Redact(Encoding.UTF8.GetString(bytes, 0, length));
            return Encoding.UTF8.GetBytes(redacted);
        }
        catch
        {
            // Any failure to read yields an empty log instead of failing the whole bundle.
            return [];
        }
    }

    /// <summary>
    /// A token match needs the fixed prefix followed by at least 16 letters, digits, '_' or '-'.
    /// </summary>
    [GeneratedRegex(@"\bbaro_app_[A-Za-z0-9_-]{16,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex AppTokenRegex();

    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// A path match starts at a drive letter and runs to the end of the line or the next '|'.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]:\\[^\r\n|]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"\\\\[^\r\n|]+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPathRegex();

    /// <summary>
    /// Also matches the fingerprints from DeviceFingerprint.Create, which are 64 lowercase hex
    /// digits.
    /// </summary>
    [GeneratedRegex(@"\b[0-9a-f]{64}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Sha256Regex();
}
