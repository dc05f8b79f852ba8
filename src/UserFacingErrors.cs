/*
 * Turns exceptions into short Russian messages for the user and wraps file checks used around
 * producing output. These checks validate a readable input, probe that an output folder accepts
 * writes, check that a target can be replaced, estimate clip size against free disk space, and
 * commit a finished temporary file over the destination with a backup. The validators return a
 * bool plus an error string instead of throwing, and route failures through Describe.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;

namespace GlassVideoPlayer;

internal static class UserFacingErrors
{
    /// <summary>
    /// An AggregateException is reduced to its base exception first. The order of the arms matters:
    /// FileNotFound, DirectoryNotFound and PathTooLong derive from IOException, so they must come
    /// before the general IOException arms. ArgumentNullException falls under ArgumentException.
    /// Null input and unmatched types give fallback.
    /// </summary>
    public static string Describe(Exception? exception, string fallback)
    {
        if (exception is AggregateException aggregate)
        {
            exception = aggregate.GetBaseException();
        }

        return exception switch
        {
            null => fallback,
            OperationCanceledException => "Операция отменена.",
            FileNotFoundException => "Файл больше не существует. Возможно, его переместили, переименовали или удалили.",
            DirectoryNotFoundException => "Папка больше не существует или недоступна.",
            UnauthorizedAccessException or SecurityException => "Windows не разрешает доступ к этому файлу или папке. Выбери другое расположение или проверь права доступа.",
            PathTooLongException => "Путь или имя файла слишком длинные. Выбери более короткое имя или папку.",
            JsonException => "Файл настроек повреждён или имеет неподдерживаемый формат.",
            NotSupportedException => "Этот путь или формат сейчас не поддерживается.",
            ArgumentException => "Указан некорректный путь или имя файла.",
            COMException => "Системная служба или буфер обмена временно заняты. Повтори действие через несколько секунд.",
            IOException io when IsDiskFull(io) => "На выбранном диске недостаточно свободного места.",
            IOException io when IsSharingViolation(io) => "Файл занят другим приложением. Закрой программу, которая изменяет или перемещает его, и повтори действие.",
            IOException => "Не удалось прочитать или записать файл. Проверь, что он существует, не заблокирован и диск доступен.",
            Win32Exception => "Windows не смогла выполнить действие. Проверь доступ к файлу и повтори попытку.",
            _ => fallback
        };
    }

    internal static bool IsSharingViolation(IOException exception)
    {
        // The low 16 bits of HResult hold the Win32 error code. For example, 0x80070020 masks to
        // 0x20, which is 32 and matches here.
        int win32Code = exception.HResult & 0xffff;
        return win32Code is 32 or 33;
    }

    private static bool IsDiskFull(IOException exception)
    {
        int win32Code = exception.HResult & 0xffff;
        return win32Code is 39 or 112;
    }
}

internal static class FileOperationSafety
{
    private const long Megabyte = 1024L * 1024;

    /// <summary>
    /// Resolves the path to an absolute one and requires that the file exists. It opens the file
    /// for reading with ReadWrite and Delete sharing, so a file another program holds open still
    /// passes. A zero-length file fails. After a failure, normalizedPath may still hold the
    /// resolved path.
    /// </summary>
    public static bool TryValidateReadableFile(string? path, out string normalizedPath, out string error)
    {
        normalizedPath = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Сначала открой видеофайл.";
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(path);
            if (!File.Exists(normalizedPath))
            {
                error = "Файл больше не существует. Возможно, его переместили, переименовали или удалили.";
                return false;
            }

            using var stream = new FileStream(
                normalizedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                FileOptions.SequentialScan);
            if (stream.Length <= 0)
            {
                error = "Файл пустой и не содержит видео.";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            error = UserFacingErrors.Describe(exception, "Файл сейчас недоступен. Проверь его расположение и повтори действие.");
            return false;
        }
    }

    /// <summary>
    /// Creates the folder, then writes one byte to a uniquely named probe file opened with
    /// CreateNew and DeleteOnClose. The finally block removes the probe if it still exists and
    /// ignores any error. A null path makes GetFullPath throw, and that is reported with the
    /// ArgumentException message.
    /// </summary>
    public static bool TryPrepareOutputDirectory(string? path, out string normalizedPath, out string error)
    {
        normalizedPath = string.Empty;
        error = string.Empty;

        string? probePath = null;
        try
        {
            normalizedPath = Path.GetFullPath(path!);
            Directory.CreateDirectory(normalizedPath);
            probePath = Path.Combine(normalizedPath, $".obdebex-write-{Guid.NewGuid():N}.tmp");
            using var stream = new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
            stream.WriteByte(0);
            return true;
        }
        catch (Exception exception)
        {
            error = UserFacingErrors.Describe(exception, "Папка недоступна для записи. Выбери другое расположение.");
            return false;
        }
        finally
        {
            if (probePath is not null)
            {
                try
                {
                    if (File.Exists(probePath))
                    {
                        File.Delete(probePath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A missing file passes. An existing one must open for read-write with no sharing, which fails
    /// while another process holds it open.
    /// </summary>
    public static bool TryValidateReplaceableFile(string path, out string error)
    {
        error = string.Empty;
        if (!File.Exists(path))
        {
            return true;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (Exception exception)
        {
            error = UserFacingErrors.Describe(exception, "Существующий файл сейчас нельзя заменить. Закрой его в других приложениях и повтори.");
            return false;
        }
    }

    /// <summary>
    /// Scales the source size by the selected share of the duration, clamped to between 0.001 and
    /// 1, then applies a 1.8x factor with a 128 MB floor for exact clips, or 1.25x with a 32 MB
    /// floor otherwise. For example, a 1000 MB source cut to 30 s of 300 s, not exact, gives 100 MB
    /// × 1.25 = 125 MB. If the size cannot be read, the result is 256 or 64 MB.
    /// </summary>
    public static long EstimateClipBytes(
        string input,
        double selectedDurationMs,
        double totalDurationMs,
        bool exact)
    {
        try
        {
            long sourceBytes = Math.Max(1, new FileInfo(input).Length);
            double ratio = totalDurationMs > 0
                ? Math.Clamp(selectedDurationMs / totalDurationMs, 0.001, 1.0)
                : 1.0;
            double expected = sourceBytes * ratio;
            double multiplier = exact ? 1.8 : 1.25;
            long reserve = exact ? 128L * Megabyte : 32L * Megabyte;
            double ceiling = Math.Ceiling(expected * multiplier);
            if (!double.IsFinite(ceiling) || ceiling >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return Math.Max(reserve, (long)ceiling);
        }
        catch
        {
            return exact ? 256L * Megabyte : 64L * Megabyte;
        }
    }

    /// <summary>
    /// Returns true without a warning whenever the root or drive cannot be determined, the drive is
    /// not ready, or anything throws. The requirement is the estimate plus the extra bytes plus a
    /// margin of max(128 MB, estimate/4), summed as decimal so overflow caps at long.MaxValue. For
    /// example, an estimate of 400 MB gives a margin of 128 MB and a requirement of 528 MB.
    /// </summary>
    public static bool HasEnoughSpace(
        string outputPath,
        long estimatedOutputBytes,
        long additionalBytes,
        out string warning)
    {
        warning = string.Empty;
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(outputPath));
            if (string.IsNullOrWhiteSpace(root))
            {
                return true;
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                return true;
            }

            long safetyMargin = Math.Max(128L * Megabyte, estimatedOutputBytes / 4);
            decimal required = (decimal)Math.Max(0, estimatedOutputBytes)
                + Math.Max(0, additionalBytes)
                + safetyMargin;
            long requiredBytes = required >= long.MaxValue ? long.MaxValue : (long)required;
            if (drive.AvailableFreeSpace >= requiredBytes)
            {
                return true;
            }

            warning = $"Для безопасного сохранения нужно примерно {FormatBytes(requiredBytes)}, " +
                      $"а на диске доступно {FormatBytes(drive.AvailableFreeSpace)}. " +
                      "Освободи место или выбери другую папку.";
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Negative values show as 0 Б. The thresholds are binary (1024-based), so 1536 formats as 1.5
    /// КБ, with the decimal separator taken from the current culture.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        long safeBytes = Math.Max(0, bytes);
        if (safeBytes >= 1024L * Megabyte)
        {
            return $"{safeBytes / (1024.0 * Megabyte):0.##} ГБ";
        }

        if (safeBytes >= Megabyte)
        {
            return $"{safeBytes / (double)Megabyte:0.#} МБ";
        }

        if (safeBytes >= 1024)
        {
            return $"{safeBytes / 1024.0:0.#} КБ";
        }

        return $"{safeBytes} Б";
    }

    /// <summary>
    /// Makes up to four attempts and swallows errors, waiting 80, 160, 240 and 320 ms after each
    /// failed attempt. It reports true as soon as the file is gone, and otherwise gives the result
    /// of a final existence check.
    /// </summary>
    public static async Task<bool> TryDeleteTemporaryFileAsync(string file)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return true;
                }

                File.Delete(file);
                if (!File.Exists(file))
                {
                    return true;
                }
            }
            catch
            {
            }

            await Task.Delay(80 * (attempt + 1));
        }

        return !File.Exists(file);
    }

    /// <summary>
    /// Without overwrite, or when no output exists, this is a plain move. Otherwise the existing
    /// output is moved to a unique backup name and the temporary file is moved in. If that move
    /// fails and the output is absent, the backup is restored and the exception is rethrown. After
    /// success, the backup is deleted best-effort and the result of that deletion is ignored.
    /// </summary>
    public static async Task CommitVerifiedOutputAsync(string temporaryFile, string output, bool overwriteExisting)
    {
        if (!overwriteExisting || !File.Exists(output))
        {
            File.Move(temporaryFile, output);
            return;
        }

        string backup = $"{output}.obdebex-backup-{Guid.NewGuid():N}";
        File.Move(output, backup);
        try
        {
            File.Move(temporaryFile, output);
        }
        catch
        {
            if (!File.Exists(output) && File.Exists(backup))
            {
                File.Move(backup, output);
            }

            throw;
        }

        await TryDeleteTemporaryFileAsync(backup);
    }
}
