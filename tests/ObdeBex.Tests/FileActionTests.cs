/*
 * Exercises the rename/move service and the file-safety helpers against real files in a temporary
 * folder for each test. A test builds files with MakeFile, asks a Try... method to validate the
 * request and produce a relocation plan, then passes that plan to RelocateAsync. A refused plan
 * comes back null with an error text. Recorder captures progress values so tests can check their
 * order and can cancel a copy while it runs. The FindNextCandidate test pins how the next playlist
 * entry is chosen around the current index, and the last test checks user-facing messages.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public sealed class FileActionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh folder; Dispose
    /// deletes it recursively afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("obdebex-files-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders and writes a zero-filled file of the given size, so
    /// nested paths such as busy/clip.mp4 work; returns the full path.
    /// </summary>
    private string MakeFile(string relative, int bytes = 3)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>
    /// Records each reported value in order, then runs the optional callback, so a test can react
    /// to progress (for example by cancelling) while a relocation is still running.
    /// </summary>
    private sealed class Recorder(Action<double>? onReport = null) : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) { Values.Add(value); onReport?.Invoke(value); }
    }

    [Fact]
    public async Task RenameKeepsTheExtensionAndMovesTheFile()
    {
        var source = MakeFile("clip.mp4");
        // A fixed, distinct timestamp shows whether the relocation carries the last-write time
        // over instead of leaving the current time.
        File.SetLastWriteTimeUtc(source, new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc));

        // The stem is padded with spaces; the expected "final cut.mp4" below shows that the plan
        // trims it and appends the source's extension. On refusal, the error text becomes the
        // assertion message.
        Assert.True(CurrentFileActionService.TryCreateRenamePlan(source, " final cut ", out var plan, out var error), error);
        await CurrentFileActionService.RelocateAsync(plan!, null, CancellationToken.None);

        Assert.False(File.Exists(source));
        Assert.True(File.Exists(Path.Combine(_root, "final cut.mp4")));
        Assert.Equal(new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(plan!.DestinationPath));
    }

    /// <summary>
    /// Each row gives a stem and a fragment of the expected error text: empty, a path separator, a
    /// trailing dot, a reserved device name, the current name, and the name of a file that already
    /// exists (taken.mp4 is created below).
    /// </summary>
    [Theory]
    [InlineData("", "Введи новое имя")]
    [InlineData("a/b", "недопустимые символы")]
    [InlineData("name.", "недопустимые символы")]
    [InlineData("com1", "зарезервировано Windows")]
    [InlineData("clip", "совпадает с текущим")]
    [InlineData("taken", "уже существует")]
    public void BadRenamesAreRefused(string stem, string reason)
    {
        var source = MakeFile("clip.mp4");
        MakeFile("taken.mp4");

        Assert.False(CurrentFileActionService.TryCreateRenamePlan(source, stem, out var plan, out var error));
        Assert.Null(plan);
        Assert.Contains(reason, error);
    }

    [Fact]
    public void BadMovesAreRefused()
    {
        var source = MakeFile("clip.mp4");
        // Occupies busy/clip.mp4, so a move into "busy" would collide with a file of the same
        // name.
        MakeFile(Path.Combine("busy", "clip.mp4"));

        // Four cases, each refused with its own message: no folder chosen, a folder that does not
        // exist, the folder that already holds the file, and a folder that already has a file with
        // the same name.
        Assert.False(CurrentFileActionService.TryCreateMovePlan(source, null, out _, out var error));
        Assert.Contains("Выбери папку", error);
        Assert.False(CurrentFileActionService.TryCreateMovePlan(source, Path.Combine(_root, "gone"), out _, out error));
        Assert.Contains("больше не существует", error);
        Assert.False(CurrentFileActionService.TryCreateMovePlan(source, _root, out _, out error));
        Assert.Contains("уже находится", error);
        Assert.False(CurrentFileActionService.TryCreateMovePlan(source, Path.Combine(_root, "busy"), out _, out error));
        Assert.Contains("Ничего не перезаписано", error);
    }

    [Fact]
    public async Task CopyingMoveKeepsTimesReportsProgressAndLeavesNoTemporaryFile()
    {
        // 3 MiB plus 17 bytes is large enough for several progress reports (at least four are
        // asserted below), and the odd tail checks that the full length is copied.
        var source = MakeFile("clip.mp4", 3 * 1024 * 1024 + 17);
        var target = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        var lastWrite = new DateTime(2022, 6, 7, 8, 9, 10, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(source, lastWrite);
        Assert.True(CurrentFileActionService.TryCreateMovePlan(source, target, out var plan, out var error), error);
        var progress = new Recorder();

        // Forcing IsSameVolume to false makes RelocateAsync take its copying path, even though
        // source and target sit on the same disk.
        await CurrentFileActionService.RelocateAsync(plan! with { IsSameVolume = false }, progress, CancellationToken.None);

        var moved = Path.Combine(target, "clip.mp4");
        Assert.False(File.Exists(source));
        Assert.Equal(3 * 1024 * 1024 + 17, new FileInfo(moved).Length);
        Assert.Equal(lastWrite, File.GetLastWriteTimeUtc(moved));
        // The target must contain only the moved file, so no temporary file used during the copy
        // may remain.
        Assert.Equal(new[] { moved }, Directory.GetFiles(target));
        Assert.True(progress.Values.Count >= 4);
        // Progress must be non-decreasing (equal to its own sorted order) and must finish at
        // exactly 1.
        Assert.Equal(progress.Values.OrderBy(value => value), progress.Values);
        Assert.Equal(1, progress.Values[^1]);
    }

    [Fact]
    public async Task CancelledOrBlockedMoveKeepsTheSourceAndCleansUp()
    {
        var source = MakeFile("clip.mp4", 3 * 1024 * 1024);
        var target = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        // The plan is built directly with both flags false, so it skips the validation done by
        // TryCreateMovePlan.
        var plan = new FileRelocationPlan(source, Path.Combine(target, "clip.mp4"), false, false);
        using var cancellation = new CancellationTokenSource();

        // The recorder cancels the token on the first progress report, so the copy is interrupted
        // after it has started.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CurrentFileActionService.RelocateAsync(
            plan, new Recorder(_ => cancellation.Cancel()), cancellation.Token));
        // A destination equal to the source must fail with IOException rather than complete.
        await Assert.ThrowsAsync<IOException>(
            () => CurrentFileActionService.RelocateAsync(plan with { DestinationPath = source }, null, CancellationToken.None));

        // After both failures the source is untouched and the target folder holds no partial or
        // temporary file.
        Assert.True(File.Exists(source));
        Assert.Empty(Directory.GetFiles(target));
    }

    [Fact]
    public void NextCandidateWrapsGoesBackAndSkipsFailedAndMissingFiles()
    {
        var a = MakeFile("a.mp4");
        var b = MakeFile("b.mp4");
        var c = MakeFile("c.mp4");
        var missing = Path.Combine(_root, "missing.mp4");
        // missing is never created, so the search has to step over it.
        var playlist = new[] { a, missing, b, c };
        var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // From index 3 (c, the last entry) the search wraps to a. Forward from index 0, missing is
        // skipped and b is returned. With direction -1, the search wraps backwards from a to c.
        Assert.Equal(a, CurrentFileActionService.FindNextCandidate(playlist, 3, c, none));
        Assert.Equal(b, CurrentFileActionService.FindNextCandidate(playlist, 0, a, none));
        Assert.Equal(c, CurrentFileActionService.FindNextCandidate(playlist, 0, a, none, -1));
        // The failed set ignores case, so b's upper-cased path still excludes b and c comes next.
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { b.ToUpperInvariant() };
        Assert.Equal(c, CurrentFileActionService.FindNextCandidate(playlist, 0, a, failed));
        // A one-entry playlist holding only the current file has no other candidate, which gives
        // null.
        Assert.Null(CurrentFileActionService.FindNextCandidate(new[] { a }, 0, a, none));
    }

    [Fact]
    public void SafetyChecksDescribeUnreadableFilesAndMissingSpace()
    {
        Assert.False(FileOperationSafety.TryValidateReadableFile(null, out _, out var error));
        Assert.Equal("Сначала открой видеофайл.", error);
        Assert.False(FileOperationSafety.TryValidateReadableFile(MakeFile("empty.mp4", 0), out _, out error));
        Assert.Equal("Файл пустой и не содержит видео.", error);
        Assert.True(FileOperationSafety.TryValidateReadableFile(MakeFile("ok.mp4"), out var normalized, out _));
        // On success, the out value is the file's full path.
        Assert.Equal(Path.Combine(_root, "ok.mp4"), normalized);

        // long.MaxValue / 2 bytes cannot fit, so the check fails and the warning states the
        // approximate space needed.
        Assert.False(FileOperationSafety.HasEnoughSpace(Path.Combine(_root, "x.mp4"), long.MaxValue / 2, 0, out var warning));
        Assert.StartsWith("Для безопасного сохранения нужно примерно", warning);
        // An IOException with this HResult is described as a file in use, and Translate renders
        // that description in English.
        Assert.Equal("The file is in use by another application. Close the program that changes or moves it and try again.",
            UiLocalization.Translate(UserFacingErrors.Describe(new IOException("busy", unchecked((int)0x80070020)), "fallback"), "en"));
    }
}
