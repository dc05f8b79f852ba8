/*
 * Plans and carries out rename, move and recycle-bin actions on a video file, and picks the next
 * playable entry in a playlist. The TryCreate methods validate user input without touching the
 * disk, and report failure through a message instead of throwing; on success they return a
 * FileRelocationPlan, which RelocateAsync executes later after checking the source and destination
 * again. RelocateAsync chooses among a two-step case-only rename, a direct File.Move, or a
 * copy-then-delete into a temporary file. Every path comparison goes through PathsEqual, which
 * compares full paths case-insensitively.
 */
using System.IO;

namespace GlassVideoPlayer;

internal static class CurrentFileActionService
{
    /// <summary>
    /// One MiB, used both as each FileStream's internal buffer size and as the chunk size of the
    /// copy loop, so progress is reported once per chunk of up to this size.
    /// </summary>
    private const int CopyBufferSize = 1024 * 1024;

    public static bool TryCreateRenamePlan(string sourcePath,
                                           string? requestedStem,
                                           out FileRelocationPlan? plan,
                                           out string error)
    {
        plan = null;
        error = string.Empty;
        try
        {
            var source = Path.GetFullPath(sourcePath);
            // A null stem becomes empty and is rejected below; surrounding whitespace is dropped,
            // so "  clip  " is treated as "clip".
            var requested = requestedStem?.Trim() ?? string.Empty;
            if (requested.Length == 0)
            {
                error = "Введи новое имя файла.";
                return false;
            }

            // Separators are checked on their own as well as through GetInvalidFileNameChars,
            // because that set differs by platform; this keeps the new name inside the source
            // folder.
            if (requested == "." || requested == ".." ||
                requested.EndsWith(' ') || requested.EndsWith('.') ||
                requested.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                requested.Contains(Path.DirectorySeparatorChar) ||
                requested.Contains(Path.AltDirectorySeparatorChar))
            {
                error = "Имя содержит недопустимые символы или заканчивается точкой/пробелом.";
                return false;
            }
            if (IsReservedWindowsName(requested))
            {
                error = "Это имя зарезервировано Windows. Выбери другое.";
                return false;
            }

            var folder = Path.GetDirectoryName(source);
            if (folder is null)
            {
                error = "Не удалось определить папку исходного видео.";
                return false;
            }

            var extension = Path.GetExtension(source);
            // The original extension is always kept, so the user only edits the stem: stem "clip"
            // on "a.mp4" gives "<folder>\clip.mp4".
            var destination = Path.GetFullPath(Path.Combine(folder, requested + extension));
            // Computed before the ordinal check: if the paths match ignoring case but differ
            // ordinally, as in "Clip.mp4" versus "clip.mp4", the plan becomes a case-only rename.
            var caseOnly = PathsEqual(source, destination);
            if (string.Equals(source, destination, StringComparison.Ordinal))
            {
                error = "Новое имя совпадает с текущим.";
                return false;
            }
            // A case-only rename skips the existence check, because the destination resolves to
            // the source file itself.
            if (!caseOnly && File.Exists(destination))
            {
                error = "Файл с таким именем уже существует. Ничего не перезаписано.";
                return false;
            }

            plan = new FileRelocationPlan(source, destination, caseOnly, true);
            return true;
        }
        catch (Exception ex)
        {
            error = UserFacingErrors.Describe(ex,
                                              "Не удалось подготовить новое имя файла.");
            return false;
        }
    }

    public static bool TryCreateMovePlan(string sourcePath,
                                         string? destinationDirectory,
                                         out FileRelocationPlan? plan,
                                         out string error)
    {
        plan = null;
        error = string.Empty;
        try
        {
            var source = Path.GetFullPath(sourcePath);
            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                error = "Выбери папку назначения.";
                return false;
            }

            var folder = Path.GetFullPath(destinationDirectory);
            if (!Directory.Exists(folder))
            {
                error = "Папка назначения больше не существует.";
                return false;
            }

            // The file name is kept unchanged; only the folder differs.
            var destination = Path.GetFullPath(Path.Combine(folder, Path.GetFileName(source)));
            // Checked before File.Exists so that choosing the current folder gives its own message
            // instead of the "already exists" one.
            if (PathsEqual(source, destination))
            {
                error = "Видео уже находится в этой папке.";
                return false;
            }
            if (File.Exists(destination))
            {
                error = "В выбранной папке уже есть файл с таким именем. Ничего не перезаписано.";
                return false;
            }

            // Roots are compared ignoring case, so "C:\" and "c:\" count as the same volume and
            // allow a plain File.Move.
            var sourceRoot = Path.GetPathRoot(source);
            var destinationRoot = Path.GetPathRoot(destination);
            plan = new FileRelocationPlan(source,
                                           destination,
                                           false,
                                           string.Equals(sourceRoot,
                                                         destinationRoot,
                                                         StringComparison.OrdinalIgnoreCase));
            return true;
        }
        catch (Exception ex)
        {
            error = UserFacingErrors.Describe(ex, "Не удалось подготовить перенос видео.");
            return false;
        }
    }

    public static async Task RelocateAsync(FileRelocationPlan plan,
                                            IProgress<double>? progress,
                                            CancellationToken cancellationToken)
    {
        // Plans can be stale by the time they run, so source existence and destination absence are
        // checked again here rather than trusted from the plan.
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(plan.SourcePath))
        {
            throw new FileNotFoundException("Исходный файл больше не существует.", plan.SourcePath);
        }
        if (!plan.IsCaseOnlyRename && File.Exists(plan.DestinationPath))
        {
            throw new IOException("Файл назначения уже существует.");
        }

        if (plan.IsCaseOnlyRename)
        {
            await RenameChangingOnlyCaseAsync(plan, cancellationToken);
            ReportProgress(progress, 1);
            return;
        }

        if (plan.IsSameVolume)
        {
            try
            {
                // The sharing-violation retry is wrapped around the move, so a file briefly held
                // open by another process is retried rather than failing at once.
                await RetrySharingViolationAsync(
                    () => File.Move(plan.SourcePath, plan.DestinationPath),
                    cancellationToken);
                ReportProgress(progress, 1);
                return;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 17)
            {
                await CopyAcrossVolumesAsync(plan, progress, cancellationToken);
                return;
            }
        }

        await CopyAcrossVolumesAsync(plan, progress, cancellationToken);
    }

    /// <summary>
    /// The file is deleted through the Visual Basic FileSystem helper so it goes to the recycle
    /// bin; only error dialogs are shown, and a user cancel surfaces as an exception.
    /// </summary>
    public static void SendToRecycleBin(string sourcePath)
    {
        var path = Path.GetFullPath(sourcePath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Исходный файл больше не существует.", path);
        }
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            path,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
            Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);
    }

    public static string? FindNextCandidate(IReadOnlyList<string> playlist,
                                            int currentIndex,
                                            string? currentFile,
                                            IReadOnlySet<string> failedFiles,
                                            int direction = 1)
    {
        // Only the sign of direction is used: any positive value steps forward, any negative value
        // steps backward, and zero returns null.
        var step = Math.Sign(direction);
        if (playlist.Count <= 1 || step == 0)
        {
            return null;
        }

        // The caller's index is used only if it still points at currentFile; otherwise the file is
        // found by full-path search, and a file absent from the list yields null.
        var currentPosition =
            currentIndex >= 0 &&
            currentIndex < playlist.Count &&
            PathsEqual(playlist[currentIndex], currentFile)
                ? currentIndex
                : playlist.ToList().FindIndex(path => PathsEqual(path, currentFile));
        if (currentPosition < 0)
        {
            return null;
        }

        var position = currentPosition;
        // At most Count - 1 other entries are visited, so the search stops before it comes back to
        // the current position.
        for (var checkedCount = 0; checkedCount < playlist.Count - 1; checkedCount++)
        {
            // Adding Count keeps the result non-negative when stepping backward: with 5 entries,
            // (0 - 1 + 5) % 5 = 4 wraps to the end, and (4 + 1 + 5) % 5 = 0 wraps to the start.
            position = (position + step + playlist.Count) % playlist.Count;
            var candidate = playlist[position];
            // Entries equal to the current file (duplicates in the list) and entries that have
            // already failed are skipped without touching the disk.
            if (PathsEqual(candidate, currentFile) || failedFiles.Contains(candidate))
            {
                continue;
            }
            if (FileOperationSafety.TryValidateReadableFile(candidate,
                                                            out _,
                                                            out _))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Full paths are compared ignoring case, so relative and absolute spellings of one file match;
    /// blank input, or a path that GetFullPath rejects, gives false instead of throwing.
    /// </summary>
    public static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            return string.Equals(Path.GetFullPath(left),
                                 Path.GetFullPath(right),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static async Task RenameChangingOnlyCaseAsync(FileRelocationPlan plan,
                                                           CancellationToken cancellationToken)
    {
        // A case-only rename goes through a unique temporary name, so "clip" to "Clip" becomes two
        // moves rather than a move onto the same file.
        var folder = Path.GetDirectoryName(plan.SourcePath) ??
                     throw new DirectoryNotFoundException();
        var temporary = Path.Combine(
            folder,
            $".obdebex-rename-{Guid.NewGuid():N}{Path.GetExtension(plan.SourcePath)}");
        await RetrySharingViolationAsync(
            () => File.Move(plan.SourcePath, temporary),
            cancellationToken);
        try
        {
            await RetrySharingViolationAsync(
                () => File.Move(temporary, plan.DestinationPath),
                cancellationToken);
        }
        catch
        {
            if (!File.Exists(plan.SourcePath) && File.Exists(temporary))
            {
                try
                {
                    File.Move(temporary, plan.SourcePath);
                }
                catch
                {
                }
            }
            throw;
        }
    }

    private static async Task CopyAcrossVolumesAsync(FileRelocationPlan plan,
                                                      IProgress<double>? progress,
                                                      CancellationToken cancellationToken)
    {
        // The copy is written to a dot-prefixed, GUID-named temporary file in the destination
        // folder and is given the real name only after it is complete and its length is verified.
        var destinationFolder = Path.GetDirectoryName(plan.DestinationPath)
            ?? throw new DirectoryNotFoundException();
        var temporary = Path.Combine(
            destinationFolder,
            $".{Path.GetFileName(plan.DestinationPath)}" +
            $".obdebex-moving-{Guid.NewGuid():N}.tmp");
        // Times and attributes are read before copying, because the source is deleted afterwards
        // and the new file would otherwise carry the time of the copy.
        var sourceInfo = new FileInfo(plan.SourcePath);
        var sourceCreationUtc = sourceInfo.CreationTimeUtc;
        var sourceLastWriteUtc = sourceInfo.LastWriteTimeUtc;
        var sourceAttributes = sourceInfo.Attributes;
        try
        {
            // FileShare.Read | Delete lets other readers keep the source open while it is copied;
            // CreateNew on the temporary file throws rather than overwriting.
            await using (var source = new FileStream(plan.SourcePath,
                                                     FileMode.Open,
                                                     FileAccess.Read,
                                                     FileShare.Read | FileShare.Delete,
                                                     CopyBufferSize,
                                                     FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var destination = new FileStream(temporary,
                                                          FileMode.CreateNew,
                                                          FileAccess.Write,
                                                          FileShare.None,
                                                          CopyBufferSize,
                                                          FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var buffer = new byte[CopyBufferSize];
                long copied = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                    // The fraction is copied bytes over the source length, for example 3 MiB of 12
                    // MiB gives 0.25; a zero-length source never enters this branch and only
                    // receives the final 1.
                    ReportProgress(progress,
                                   source.Length <= 0
                                       ? 0
                                       : (double)copied / source.Length);
                }
                await destination.FlushAsync(cancellationToken);
                if (destination.Length != source.Length)
                {
                    throw new IOException("Размер скопированного файла не совпадает с исходником.");
                }
            }
            // This is the last cancellation point: once the temporary file is renamed, the
            // remaining steps run to completion.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, plan.DestinationPath);
            TryPreserveFileTimes(plan.DestinationPath, sourceCreationUtc, sourceLastWriteUtc);
            try
            {
                // Uses CancellationToken.None so that, with the destination already in place,
                // cancelling cannot stop halfway through removing the source.
                await RetrySharingViolationAsync(
                    () => File.Delete(plan.SourcePath),
                    CancellationToken.None);
            }
            catch
            {
                try
                {
                    // If the source cannot be deleted, the new copy is removed so the file exists
                    // only at its original location; if that also fails, a combined error is
                    // thrown.
                    File.Delete(plan.DestinationPath);
                }
                catch
                {
                    throw new IOException(
                        "Видео скопировано, но Windows не позволила удалить исходник или откатить копию.");
                }
                throw;
            }
            try
            {
                // Copying the attributes is best effort, and it happens after the times are set
                // and the source is deleted.
                File.SetAttributes(plan.DestinationPath, sourceAttributes);
            }
            catch
            {
            }
            ReportProgress(progress, 1);
        }
        catch
        {
            // Removes the temporary file after a failure during copying; once it has been renamed
            // it no longer exists, so the final file is never deleted here.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
            }
            throw;
        }
    }

    private static async Task RetrySharingViolationAsync(Action operation,
                                                          CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        // Eight attempts, with waits of 120, 240, … 840 ms between them (3360 ms in total); a
        // sharing violation on the eighth attempt, or any other error, is thrown at once.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                operation();
                return;
            }
            catch (IOException ex) when (UserFacingErrors.IsSharingViolation(ex) && attempt < 7)
            {
                lastError = ex;
                await Task.Delay(120 + attempt * 120, cancellationToken);
            }
        }
        throw lastError ?? new IOException("Файл занят другой программой.");
    }

    /// <summary>
    /// The stem has no extension here. Only the text before its first dot is checked, with trailing
    /// spaces and dots removed and case ignored: "con.backup" and "Aux" are reserved, "COM1" and
    /// "lpt9" are reserved, but "COM0" and "COM10" are not.
    /// </summary>
    private static bool IsReservedWindowsName(string stem)
    {
        var baseName = stem.Split('.', 2)[0]
            .TrimEnd(' ', '.')
            .ToUpperInvariant();
        if (baseName is "CON" or "PRN" or "AUX" or "NUL")
        {
            return true;
        }
        return baseName.Length == 4 &&
               (baseName.StartsWith("COM", StringComparison.Ordinal) ||
                baseName.StartsWith("LPT", StringComparison.Ordinal)) &&
               baseName[3] >= '1' && baseName[3] <= '9';
    }

    /// <summary>
    /// The value is clamped to [0, 1], and exceptions from the callback are swallowed so a faulty
    /// progress handler cannot abort a file operation.
    /// </summary>
    private static void ReportProgress(IProgress<double>? progress, double value)
    {
        try
        {
            progress?.Report(Math.Clamp(value, 0, 1));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each timestamp is set independently, so a failure to set the creation time does not stop the
    /// last-write time from being applied.
    /// </summary>
    private static void TryPreserveFileTimes(string path,
                                             DateTime creationUtc,
                                             DateTime lastWriteUtc)
    {
        try
        {
            File.SetCreationTimeUtc(path, creationUtc);
        }
        catch
        {
        }
        try
        {
            File.SetLastWriteTimeUtc(path, lastWriteUtc);
        }
        catch
        {
        }
    }
}
