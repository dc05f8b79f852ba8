/*
 * Exercises PlaylistCacheStore against real folders created under a temporary root, which Dispose
 * deletes. A saved list must load back with its names, paths and times intact. It must turn stale
 * once the folder's write time moves and drop entries that lie outside the folder. The cache
 * directory must also keep at most 32 playlist files.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public sealed class PlaylistTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own root and no files are
    /// shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("obdebex-playlist-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string MakeFolder(string name, params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var file in files) File.WriteAllText(Path.Combine(folder, file), "x");
        return folder;
    }

    /// <summary>
    /// A fixed UTC modified time lets the loaded value be compared exactly.
    /// </summary>
    private static PlaylistEntry Entry(string folder, string name) =>
        new(Path.Combine(folder, name), name, Path.GetExtension(name), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));

    [Fact]
    public void SavedFolderLoadsFreshUntilTheFolderChanges()
    {
        var folder = MakeFolder("videos", "a.mp4", "b.mkv");
        var store = new PlaylistCacheStore(Path.Combine(_root, "cache"));
        var stamp = PlaylistCacheStore.GetDirectoryStampUtcTicks(folder);

        Assert.True(store.TrySave(folder, new[] { Entry(folder, "a.mp4"), Entry(folder, "b.mkv") }, stamp));
        // Adding a trailing separator still finds the entry saved for the plain folder path.
        var loaded = store.TryLoad(folder + Path.DirectorySeparatorChar);

        Assert.NotNull(loaded);
        Assert.True(loaded.IsFresh);
        Assert.Equal(new[] { "a.mp4", "b.mkv" }, loaded.Entries.Select(entry => entry.FileName));
        Assert.Equal(Path.Combine(folder, "b.mkv"), loaded.Entries[1].FullPath);
        Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), loaded.Entries[0].ModifiedUtc);

        // Moving the folder's write time away from the saved stamp keeps the cached list loadable
        // but marks it as not fresh.
        Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddMinutes(5));
        Assert.False(store.TryLoad(folder)!.IsFresh);
    }

    [Fact]
    public void ForeignAndEscapingEntriesAreRefused()
    {
        var folder = MakeFolder("videos", "a.mp4");
        var other = MakeFolder("other", "c.mp4");
        var cache = Path.Combine(_root, "cache");
        var store = new PlaylistCacheStore(cache);

        // A list whose only entry lies in another folder is not saved, so nothing can be loaded
        // for the folder.
        Assert.False(store.TrySave(folder, new[] { Entry(other, "c.mp4") }, 1));
        Assert.Null(store.TryLoad(folder));

        // A mixed list is saved, but the foreign entry is dropped, which leaves a single entry.
        Assert.True(store.TrySave(folder, new[] { Entry(folder, "a.mp4"), Entry(other, "c.mp4") }, 1));
        Assert.Single(store.TryLoad(folder)!.Entries);

        var cacheFile = Directory.GetFiles(cache, "playlist-*.json").Single();
        // The stored name is rewritten into a relative path that climbs out of the folder; load
        // then rejects the whole cache file and returns null.
        File.WriteAllText(cacheFile, File.ReadAllText(cacheFile).Replace("\"a.mp4\"", "\"../other/c.mp4\""));
        Assert.Null(store.TryLoad(folder));
    }

    [Fact]
    public void AtMost32FoldersStayCached()
    {
        var cache = Path.Combine(_root, "cache");
        var store = new PlaylistCacheStore(cache);
        // Saves 34 distinct folders, two more than the limit, with the loop index used as each
        // stamp.
        for (var index = 0; index < 34; index++)
        {
            var folder = MakeFolder("f" + index, "v.mp4");
            Assert.True(store.TrySave(folder, new[] { Entry(folder, "v.mp4") }, index));
        }

        Assert.Equal(32, Directory.GetFiles(cache, "playlist-*.json").Length);
    }
}
