/*
 * Saves and loads a per-folder playlist snapshot as JSON in one cache folder, with the file named
 * from a hash of the folder's normalized path. Loading rebuilds full paths from stored bare file
 * names and rejects the whole snapshot if any entry could point outside the folder. It reports
 * freshness by comparing the stored folder timestamp with the current one. Saving writes a
 * temporary file, moves it over the cache file, then trims the cache folder. Every failure becomes
 * null or false rather than an exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GlassVideoPlayer;

/// <summary>
/// Запись плейлиста: что нужно знать о файле без разбора метаданных его
/// контейнера.
/// </summary>
internal sealed record PlaylistEntry(
    string FullPath,
    string FileName,
    string Extension,
    DateTime ModifiedUtc);

internal sealed record PlaylistCacheLoadResult(
    IReadOnlyList<PlaylistEntry> Entries,
    bool IsFresh,
    long CachedDirectoryStampUtcTicks,
    long CurrentDirectoryStampUtcTicks);

/// <summary>
/// Дисковый слепок списка плейлиста. Он хранится отдельно для каждой папки
/// и создается атомарно.
/// </summary>
internal sealed class PlaylistCacheStore
{
    /// <summary>
    /// A document whose version differs is ignored on load, as if no cache existed.
    /// </summary>
    private const int CacheVersion = 1;
    private const int MaximumCacheFiles = 32;
    private readonly string _cacheDirectory;

    public PlaylistCacheStore(string cacheDirectory)
    {
        if (string.IsNullOrWhiteSpace(cacheDirectory))
            throw new ArgumentException("Папка кэша не задана.", nameof(cacheDirectory));
        _cacheDirectory = Path.GetFullPath(cacheDirectory);
    }

    public PlaylistCacheLoadResult? TryLoad(string directory)
    {
        try
        {
            var normalizedDirectory = NormalizeDirectory(directory);
            var directoryId = CreateDirectoryId(normalizedDirectory);
            var cachePath = GetCachePath(directoryId);
            if (!File.Exists(cachePath))
                return null;

            var document = JsonSerializer.Deserialize<PlaylistCacheDocument>(File.ReadAllText(cachePath, Encoding.UTF8));
            // Null JSON, another version, an id different from this folder's, or an empty list all
            // count as no cache; TrySave never writes an empty list either.
            if (document == null
                || document.Version != CacheVersion
                || !string.Equals(document.DirectoryId, directoryId, StringComparison.Ordinal)
                || document.Entries.Count == 0)
            {
                return null;
            }

            var entries = new List<PlaylistEntry>(document.Entries.Count);
            foreach (var item in document.Entries)
            {
                // One bad entry discards the whole snapshot instead of being skipped.
                if (!IsSafeFileName(item.FileName))
                    return null;
                var fullPath = Path.GetFullPath(Path.Combine(normalizedDirectory, item.FileName));
                // This is a second guard after IsSafeFileName. For example, ".." passes the name
                // check but resolves to the parent folder, whose own parent is not this folder, so
                // the snapshot is rejected.
                if (!string.Equals(Path.GetDirectoryName(fullPath), normalizedDirectory, StringComparison.OrdinalIgnoreCase))
                    return null;

                DateTime modifiedUtc;
                try
                {
                    // Ticks below zero are raised to DateTime.MinValue; ticks beyond
                    // DateTime.MaxValue throw and fall back to MinValue below.
                    modifiedUtc = new DateTime(
                        Math.Max(DateTime.MinValue.Ticks, item.ModifiedUtcTicks),
                        DateTimeKind.Utc);
                }
                catch (ArgumentOutOfRangeException)
                {
                    modifiedUtc = DateTime.MinValue;
                }
                entries.Add(new PlaylistEntry(fullPath, item.FileName, Path.GetExtension(item.FileName), modifiedUtc));
            }

            // A stamp of 0 means the folder time could not be read; the result is fresh whenever
            // both stamps are equal.
            var currentDirectoryStampUtcTicks = GetDirectoryStampUtcTicks(normalizedDirectory);
            return new PlaylistCacheLoadResult(
                entries,
                document.DirectoryStampUtcTicks == currentDirectoryStampUtcTicks,
                document.DirectoryStampUtcTicks,
                currentDirectoryStampUtcTicks);
        }
        catch
        {
            return null;
        }
    }

    public bool TrySave(
        string directory,
        IReadOnlyCollection<PlaylistEntry> entries,
        long directoryStampUtcTicks)
    {
        // Holds the temp file path until the move succeeds, so the finally block deletes a
        // leftover temp file only after a failure.
        string? tempPath = null;
        try
        {
            var normalizedDirectory = NormalizeDirectory(directory);
            var directoryId = CreateDirectoryId(normalizedDirectory);
            // Entries with unsafe names or from another folder are dropped silently. Timestamps
            // are converted to UTC ticks, with Unspecified kinds treated as local time.
            var documentEntries = entries
                .Where(entry => IsSafeFileName(entry.FileName)
                    && string.Equals(
                        Path.GetDirectoryName(Path.GetFullPath(entry.FullPath)),
                        normalizedDirectory,
                        StringComparison.OrdinalIgnoreCase))
                .Select(entry => new PlaylistCacheEntryDocument
                {
                    FileName = entry.FileName,
                    ModifiedUtcTicks = entry.ModifiedUtc.ToUniversalTime().Ticks
                })
                .ToList();
            if (documentEntries.Count == 0)
                return false;

            var document = new PlaylistCacheDocument
            {
                Version = CacheVersion,
                DirectoryId = directoryId,
                DirectoryStampUtcTicks = directoryStampUtcTicks,
                SavedUtc = DateTime.UtcNow,
                Entries = documentEntries
            };

            Directory.CreateDirectory(_cacheDirectory);
            var cachePath = GetCachePath(directoryId);
            // A fresh GUID suffix keeps concurrent saves of the same folder from sharing a temp
            // file; the name ends in .tmp, so trimming never matches it.
            tempPath = cachePath + $".{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(document), new UTF8Encoding(false));
            // The cache file is replaced only once the full document is on disk, so a failed write
            // leaves the previous snapshot as it was.
            File.Move(tempPath, cachePath, overwrite: true);
            tempPath = null;
            // The file just written has the newest write time, so it normally survives the trim to
            // the 32 newest files.
            TrimOldCacheFiles();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (tempPath != null)
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    public static long GetDirectoryStampUtcTicks(string directory)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(NormalizeDirectory(directory)).Ticks;
        }
        catch
        {
            return 0;
        }
    }

    internal static string CreateDirectoryId(string directory)
    {
        // Upper-casing makes paths that differ only in case share one id, matching the
        // case-insensitive comparisons elsewhere; the first 12 bytes of SHA-256 give 24 lowercase
        // hex characters.
        var normalized = NormalizeDirectory(directory).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))[..12]).ToLowerInvariant();
    }

    private static string NormalizeDirectory(string directory)
    {
        // Removes a trailing separator so C:\Videos\ and C:\Videos give the same id, while a root
        // such as C:\ keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    private string GetCachePath(string directoryId)
    {
        return Path.Combine(_cacheDirectory, "playlist-" + directoryId + ".json");
    }

    private static bool IsSafeFileName(string fileName)
    {
        // A name equal to its own file-name part has no folder component; sub\a.mp4, for example,
        // reduces to a.mp4 and is refused.
        return !string.IsNullOrWhiteSpace(fileName)
            && string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal)
            && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private void TrimOldCacheFiles()
    {
        try
        {
            foreach (var file in new DirectoryInfo(_cacheDirectory)
                .EnumerateFiles("playlist-*.json")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(MaximumCacheFiles))
            {
                // Failures on individual files are ignored, so one locked file doesn't stop the
                // rest from being removed.
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    private sealed class PlaylistCacheDocument
    {
        public int Version { get; set; }
        public string DirectoryId { get; set; } = string.Empty;
        public long DirectoryStampUtcTicks { get; set; }
        public DateTime SavedUtc { get; set; }
        public List<PlaylistCacheEntryDocument> Entries { get; set; } = new();
    }

    private sealed class PlaylistCacheEntryDocument
    {
        public string FileName { get; set; } = string.Empty;
        public long ModifiedUtcTicks { get; set; }
    }
}
