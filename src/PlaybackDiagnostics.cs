/*
 * Records playback events as single pipe-separated text lines in a per-session file under the
 * application-data folder. Initialize creates the folder, trims old sessions and starts one
 * background task that drains a bounded channel into the file. Until Initialize succeeds, and
 * again after Shutdown, the channel is null and every Write call returns without logging. Gate
 * guards the channel, the writer task and the paths. Lines are built on the caller's thread and
 * queued without blocking. DescribeMedia and DescribeDirectory turn paths into short hash ids, so
 * log lines can refer to media without naming it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace GlassVideoPlayer;

/// <summary>
/// Best‑effort diagnostics for local playback.
/// </summary>
/// <remarks>
/// The recorder never writes user paths, file names, URLs, tokens or credentials. It writes local logs only,
/// keeps a small number of session files and drops queued lines instead of blocking playback when disk I/O is slow.
/// </remarks>
internal static class PlaybackDiagnostics
{
    /// <summary>
    /// TrimOldLogs keeps this many minus one older files, leaving room for the new session's file.
    /// </summary>
    private const int MaximumLogFiles = 8;
    /// <summary>
    /// When the queue is full, DropOldest discards the oldest waiting line, and new writes still
    /// succeed.
    /// </summary>
    private const int MaximumQueuedLines = 512;
    /// <summary>
    /// Lines that would push the file past this size are skipped, but the queue keeps draining.
    /// </summary>
    private const long MaximumSessionBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    /// <summary>
    /// Supplies the "+Nms" offset in every line, counted from first use of this class.
    /// </summary>
    private static readonly Stopwatch SessionClock = Stopwatch.StartNew();
    /// <summary>
    /// Caches are keyed by full path, ignoring case. A media path's extension and size are read
    /// once and reused for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> MediaDescriptions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> DirectoryDescriptions = new(StringComparer.OrdinalIgnoreCase);
    private static Channel<string>? _channel;
    private static Task? _writerTask;
    private static string? _logDirectory;
    private static string? _currentLogPath;
    private static int _sequence;

    public static string? LogDirectory { get { lock (Gate) return _logDirectory; } }
    public static string? CurrentLogPath { get { lock (Gate) return _currentLogPath; } }

    /// <summary>
    /// Runs only once per active session, since a set channel means it already ran. On any failure
    /// it resets every field and logs nothing. session.started is written only after a successful
    /// setup, outside the lock.
    /// </summary>
    public static void Initialize(string appName)
    {
        lock (Gate)
        {
            if (_channel is not null)
            {
                return;
            }

            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
                var directory = Path.Combine(root, "Logs");
                Directory.CreateDirectory(directory);
                TrimOldLogs(directory);

                // UTC time plus the process id keep concurrent instances from sharing a file.
                // CreateNew in the writer fails rather than append to an existing one.
                var fileName = $"playback-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log";
                var path = Path.Combine(directory, fileName);
                var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(MaximumQueuedLines)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.DropOldest,
                    AllowSynchronousContinuations = false
                });
                _logDirectory = directory;
                _currentLogPath = path;
                _channel = channel;
                _writerTask = Task.Run(() => WriteQueuedLinesAsync(path, channel.Reader));
            }
            catch
            {
                _channel = null;
                _writerTask = null;
                _logDirectory = null;
                _currentLogPath = null;
                return;
            }
        }

        Info(
            "app",
            "session.started",
            ("version", AldavelAppVersion.Current),
            ("runtime", Environment.Version),
            ("os", Environment.OSVersion.VersionString),
            ("x64", Environment.Is64BitProcess));
    }

    public static void Info(string category, string eventName, params (string Key, object? Value)[] fields) =>
        Write("INFO", category, eventName, fields);

    public static void Warning(string category, string eventName, params (string Key, object? Value)[] fields) =>
        Write("WARN", category, eventName, fields);

    /// <summary>
    /// Only the exception's type name, HRESULT and throwing method name are added, never its
    /// message or stack trace. For example, an HResult of -2147024894 is written as 0x80070002.
    /// </summary>
    public static void Error(string category, string eventName, Exception? exception = null, params (string Key, object? Value)[] fields)
    {
        var allFields = new List<(string Key, object? Value)>(fields);
        if (exception is not null)
        {
            allFields.Add(("exception", exception.GetType().FullName));
            allFields.Add(("hresult", $"0x{exception.HResult:X8}"));
            allFields.Add(("method", exception.TargetSite?.Name));
        }
        Write("ERROR", category, eventName, allFields.ToArray());
    }

    /// <summary>
    /// Yields "id=none" for blank input, otherwise "id=&lt;12 hex&gt; ext=&lt;extension&gt;
    /// size=&lt;bytes&gt;". Size is -1 when no file exists there. If the path cannot be resolved,
    /// the raw text is hashed and the extension is given as unknown.
    /// </summary>
    public static string DescribeMedia(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "id=none";
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            return MediaDescriptions.GetOrAdd(fullPath, static value =>
            {
                var extension = Path.GetExtension(value).ToLowerInvariant();
                var size = File.Exists(value) ? new FileInfo(value).Length : -1L;
                return $"id={CreateStableId(value)} ext={SanitizeValue(extension)} size={size}";
            });
        }
        catch
        {
            return "id=" + CreateStableId(path) + " ext=unknown size=-1";
        }
    }

    public static string DescribeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "id=none";
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            return DirectoryDescriptions.GetOrAdd(fullPath, static value => "id=" + CreateStableId(value));
        }
        catch
        {
            return "id=" + CreateStableId(path);
        }
    }

    /// <summary>
    /// Upper-casing before hashing gives paths that differ only in case the same id, which matches
    /// the case-insensitive caches. The first 6 bytes of the SHA-256 hash become 12 lowercase hex
    /// characters.
    /// </summary>
    internal static string CreateStableId(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToUpperInvariant())).AsSpan(0, 6)).ToLowerInvariant();

    /// <summary>
    /// CR, LF and tab become spaces, and '|' becomes '/', so a value cannot split a line or fake a
    /// field separator. Runs of spaces then collapse, and the text is cut to 320 characters. For
    /// example, "a\r\n|b" becomes "a  /b" and then "a /b". Null becomes an empty string.
    /// </summary>
    internal static string SanitizeValue(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        text = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Replace('|', '/').Trim();
        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ", StringComparison.Ordinal);
        }
        return text.Length <= 320 ? text : text[..320];
    }

    /// <summary>
    /// Fields are detached under the lock, so concurrent Write calls see null and drop their lines.
    /// session.stopped is therefore queued straight onto the detached channel. Completing the
    /// writer lets the task drain what is queued and exit, and the wait is bounded by timeout.
    /// </summary>
    public static void Shutdown(TimeSpan timeout)
    {
        Channel<string>? channel;
        Task? writerTask;
        lock (Gate)
        {
            channel = _channel;
            writerTask = _writerTask;
            _channel = null;
            _writerTask = null;
        }

        if (channel is null)
        {
            return;
        }

        WriteDirect(channel, BuildLine("INFO", "app", "session.stopped", Array.Empty<(string Key, object? Value)>()));
        channel.Writer.TryComplete();
        if (writerTask is null)
        {
            return;
        }
        try
        {
            writerTask.Wait(timeout);
        }
        catch { }
    }

    private static void Write(string level, string category, string eventName, IReadOnlyList<(string Key, object? Value)> fields)
    {
        Channel<string>? channel;
        // Only the channel snapshot is taken under the lock, so formatting does not hold Gate.
        lock (Gate) channel = _channel;
        if (channel is null)
        {
            return;
        }

        WriteDirect(channel, BuildLine(level, category, eventName, fields));
    }

    private static void WriteDirect(Channel<string> channel, string line)
    {
        try
        {
            // TryWrite returns false without throwing once the channel has been completed, so a
            // line that races with Shutdown is simply lost.
            channel.Writer.TryWrite(line);
        }
        catch
        {
            // Diagnostics must never become a playback failure.
        }
    }

    /// <summary>
    /// Produces fields joined by " | ": an ISO round-trip UTC timestamp, "+&lt;elapsed&gt;ms",
    /// "#&lt;sequence&gt;", "t&lt;thread id&gt;", level, category, event, then sanitized key=value
    /// pairs.
    /// </summary>
    private static string BuildLine(string level, string category, string eventName, IReadOnlyList<(string Key, object? Value)> fields)
    {
        var builder = new StringBuilder(256);
        var sequence = Interlocked.Increment(ref _sequence);
        builder.Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        builder.Append(" | +");
        builder.Append(SessionClock.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture));
        builder.Append("ms | #");
        builder.Append(sequence.ToString(CultureInfo.InvariantCulture));
        builder.Append(" | t");
        builder.Append(Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture));
        builder.Append(" | ");
        builder.Append(SanitizeValue(level));
        builder.Append(" | ");
        builder.Append(SanitizeValue(category));
        builder.Append(" | ");
        builder.Append(SanitizeValue(eventName));
        foreach (var field in fields)
        {
            builder.Append(" | ");
            builder.Append(SanitizeValue(field.Key));
            builder.Append('=');
            builder.Append(SanitizeValue(field.Value));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Ends when WaitToReadAsync returns false, which happens once the channel is completed and
    /// empty. Disposing the writer then flushes the rest. Shared read/write/delete access lets the
    /// file be read, or deleted by another instance's trimming, while it is open.
    /// </summary>
    private static async Task WriteQueuedLinesAsync(string path, ChannelReader<string> reader)
    {
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = false };
            var writtenBytes = 0L;
            while (await reader.WaitToReadAsync())
            {
                // Pick up a tiny batch so disk writes do not compete with video rendering on weak PCs.
                await Task.Delay(60);
                while (reader.TryRead(out var line))
                {
                    // The byte count is an estimate: the UTF-8 size plus the newline length.
                    // Because an oversized line is skipped rather than ending the loop, a shorter
                    // later line can still fit under the cap.
                    var estimatedBytes = Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                    if (writtenBytes + estimatedBytes > MaximumSessionBytes)
                    {
                        continue;
                    }
                    await writer.WriteLineAsync(line);
                    writtenBytes += estimatedBytes;
                }
                await writer.FlushAsync();
            }
        }
        catch
        {
            // A broken log disk must never take the player down.
        }
    }

    /// <summary>
    /// Files are sorted newest first by last write time, and all past the seventh are deleted. For
    /// example, 10 existing logs lose their 3 oldest. Failures on one file or on the listing are
    /// ignored.
    /// </summary>
    private static void TrimOldLogs(string directory)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "playback-*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(MaximumLogFiles - 1)
                .ToArray())
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }
}
