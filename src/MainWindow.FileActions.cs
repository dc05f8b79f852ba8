/*
 * Runs the file-level actions on the video that is open in the main window. It names and places
 * A-B clip exports, finds FFmpeg and turns its error text into user messages, and opens, locates,
 * copies, renames, moves or recycles the current file. Each action that changes the file follows
 * the same steps. It checks the file is reachable, gets a plan or a confirmation, and starts a
 * file operation that hands back an id and a cancellation token. It may then pick the next
 * playlist entry. Next it releases the file from the media engines, changes it, updates per-file
 * settings and the playlist, and finishes the operation. Last it reopens the destination, the next
 * file or the source. A local operationFinished flag keeps the finally block from finishing an
 * operation a second time.
 */
using LibVLCSharp.Shared;
using Microsoft.Win32;
using GlassVideoPlayer.Platform;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Choices are tried in order: the configured export folder, then a "Clips" subfolder beside
    /// the current file, then the user's Videos folder. When GetDirectoryName returns null, for
    /// example on a root path, the empty fallback makes the result just "Clips".
    /// </summary>
    private string GetSavedClipFolder()
    {
        if (!string.IsNullOrWhiteSpace(_settings.ClipExport.Folder))
        {
            return _settings.ClipExport.Folder;
        }

        if (_currentFile != null)
        {
            return Path.Combine(Path.GetDirectoryName(_currentFile) ?? string.Empty, "Clips");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    private string GetSavedClipContainer()
    {
        // Anything other than "mkv", in any letter case, falls back to mp4, so callers only ever
        // see one of these two values.
        return string.Equals(_settings.ClipExport.Container, "mkv", StringComparison.OrdinalIgnoreCase) ? "mkv" : "mp4";
    }

    private string GetSavedClipMode()
    {
        // Only "exact", in any letter case, selects exact mode; every other stored value means
        // stream copy.
        return string.Equals(_settings.ClipExport.Mode, "exact", StringComparison.OrdinalIgnoreCase) ? "exact" : "copy";
    }


    /// <summary>
    /// The name joins the source stem with the A and B marks, turning colons and dots into dashes.
    /// For example, if FormatPreciseTime gave "01:02.500" for A, the token would be "01-02-500",
    /// giving "movie_A-01-02-500_B-....mp4". With no file open the stem is "clip".
    /// </summary>
    private string BuildClipFileName(string container)
    {
        string source = _currentFile == null ? "clip" : Path.GetFileNameWithoutExtension(_currentFile);
        string aToken = FormatPreciseTime(_aMs).Replace(':', '-').Replace('.', '-');
        string bToken = FormatPreciseTime(_bMs).Replace(':', '-').Replace('.', '-');
        return SanitizeFileName($"{source}_A-{aToken}_B-{bToken}.{container}");
    }

    /// <summary>
    /// Returns the plain path when it is free. Otherwise it tries name_2 up to name_9999. For
    /// example, if clip.mp4 and clip_2.mp4 exist, it returns clip_3.mp4.
    /// </summary>
    private static string GetUniqueOutputPath(string folder, string fileName)
    {
        string path = Path.Combine(folder, fileName);
        if (!File.Exists(path)) return path;

        string name = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        for (int i = 2; i < 10000; i++)
        {
            path = Path.Combine(folder, $"{name}_{i}{extension}");
            if (!File.Exists(path)) return path;
        }
        // Once every numbered name is taken, a GUID in "N" format (32 hex digits, no dashes) makes
        // the name unique.
        return Path.Combine(folder, $"{name}_{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Both sides are made absolute and lose one trailing separator before an ordinal,
    /// case-insensitive compare, so "C:\Videos\" and "c:\videos" count as equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private void ShowClipError(string title, string message)
    {
        ShowUserError(title, message, null, null, true);
    }

    private static string? ResolveFfmpegPath()
    {
        // Searches starting from the application's base directory. The result is nullable, so
        // callers must handle the case where FFmpeg is not found.
        return FfmpegLocator.ResolveFfmpegPath(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Lower-cases FFmpeg's error output and tests known phrases in a fixed order, and the first
    /// match wins. An output that mentions both a missing encoder and a denied permission is
    /// therefore reported as the encoder problem.
    /// </summary>
    private static string BuildFriendlyFfmpegError(string error, string mode, string container)
    {
        string normalized = error.ToLowerInvariant();
        if (normalized.Contains("unknown encoder") || normalized.Contains("encoder not found"))
        {
            return "В этой сборке FFmpeg нет кодировщика H.264/AAC. Используй обычную сборку FFmpeg или режим «Быстро».";
        }

        if (normalized.Contains("invalid data found") || normalized.Contains("could not find codec parameters"))
        {
            return "FFmpeg не смог прочитать кодек исходного файла. Возможно, видео повреждено или использует редкий формат.";
        }

        // Header and codec-parameter failures depend on the target. Stream copy into MP4 gets a
        // hint to switch to MKV or exact mode, and any other mix gets the general container
        // message.
        if (normalized.Contains("could not write header") || normalized.Contains("not currently supported in container") ||
            normalized.Contains("incorrect codec parameters"))
        {
            if (container == "mp4" && mode == "copy")
            {
                return "Кодеки исходника нельзя без перекодирования положить в MP4. Открой «Экспорт…» и выбери MKV либо режим «Точно».";
            }

            return "Выбранный контейнер не поддерживает одну из дорожек. Попробуй другой контейнер или точную обрезку.";
        }

        if (normalized.Contains("permission denied") || normalized.Contains("access is denied"))
        {
            return "Нет доступа к выбранной папке или файлу. Выбери другую папку и повтори.";
        }

        if (normalized.Contains("resource busy") || normalized.Contains("being used by another process"))
        {
            return "Файл занят другим приложением. Закрой программу, которая использует его, и повтори.";
        }

        if (normalized.Contains("no such file or directory") || normalized.Contains("file not found"))
        {
            return "Исходный файл или папка результата были перемещены или удалены во время обработки.";
        }

        if (normalized.Contains("no space left on device") || normalized.Contains("not enough space"))
        {
            return "На диске закончилось свободное место.";
        }

        // The "png" container marks a single-frame grab, which gets its own fallback text before
        // the general one.
        if (container == "png")
        {
            return "FFmpeg не смог извлечь этот кадр. Возможно, текущая позиция недоступна декодеру или видеопоток повреждён.";
        }

        return "FFmpeg завершил обработку с ошибкой. Попробуй режим «Точно», контейнер MKV или другую копию исходного файла.";
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore. On Windows these
    /// include both slashes, so the result stays a single name inside the target folder.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name;
    }

    private void ShowOpenDialog()
    {
        OpenFileDialog dialog = new()
        {
            Title = UiLocalization.Translate("Open video", _settings.Language),
            Filter = LocalizeDialogFilter(MediaFileSupport.DialogFilter),
            Multiselect = false
        };

        // A chosen file always opens from position 0.
        if (dialog.ShowDialog(this) == true)
        {
            OpenVideo(dialog.FileName, 0, true, false);
        }
    }

    private void OpenExplorerAndSelect()
    {
        // The string is the action title passed to TryGetAccessibleCurrentFile, and when it fails
        // this method does nothing more.
        if (!TryGetAccessibleCurrentFile("Открытие папки", out string file))
        {
            return;
        }
        TryShowFileInExplorer(file);
    }

    private void OpenCurrentFileInDorroNia()
    {
        if (!TryGetAccessibleCurrentFile("Открытие в DorroNia", out string file))
        {
            return;
        }

        // A null result means none of the fixed locations or PATH entries held DorroNia.exe.
        string? editor = ResolveDorroNiaPath();
        if (editor == null)
        {
            ShowUserError(
                "DorroNia не найден",
                "Редактор не установлен рядом с Obdebex и не найден в системе.",
                null,
                "Установи DorroNia или положи папку DorroNia рядом с ObdeBex.exe.",
                false);
            return;
        }

        try
        {
            // Uses shell execute with the quoted path as the only argument. The returned Process
            // is disposed at once, so no handle to the editor is kept.
            Process.Start(new ProcessStartInfo
            {
                FileName = editor,
                Arguments = Quote(file),
                UseShellExecute = true
            })?.Dispose();
            // The view-transform popover is hidden only after the launch call returns without
            // throwing.
            ViewTransformPopover.Visibility = Visibility.Collapsed;
            ShowIndicator("Открываю исходник в DorroNia…", 2400);
        }
        catch (Exception exception)
        {
            ShowUserError(
                "DorroNia не открылся",
                "Windows не смогла запустить редактор.",
                exception,
                "Проверь установку DorroNia или запусти его вручную.",
                false);
        }
    }

    /// <summary>
    /// Search order: beside the executable, in a DorroNia subfolder there, under Program Files,
    /// then under local app data.
    /// </summary>
    private static string? ResolveDorroNiaPath()
    {
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "DorroNia.exe"),
            Path.Combine(AppContext.BaseDirectory, "DorroNia", "DorroNia.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorroNia", "DorroNia.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroNia", "DorroNia.exe")
        ];

        foreach (string candidate in candidates)
        {
            try
            {
                // An exception on one candidate only skips that candidate, so one bad location
                // does not stop the search.
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch { }
        }

        string? pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue)) return null;
        // Only after the fixed locations fail is each PATH entry tried in order. Empty entries are
        // dropped and whitespace is trimmed before the file name is appended.
        foreach (string directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                string candidate = Path.Combine(directory, "DorroNia.exe");
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch { }
        }
        return null;
    }

    private void CopyCurrentFileToClipboard()
    {
        if (!TryGetAccessibleCurrentFile("Копирование файла", out string file))
        {
            return;
        }
        try
        {
            // Puts the file on the clipboard as a file drop list rather than text, so pasting in
            // Explorer copies the file. The clipboard can be held by another process, which is why
            // failures are caught and shown.
            Clipboard.SetFileDropList(new StringCollection { file });
            ShowIndicator("Файл скопирован", 1350);
        }
        catch (Exception exception)
        {
            ShowUserError(
                "Не удалось скопировать файл",
                "Буфер обмена сейчас недоступен.",
                exception,
                "Подожди несколько секунд и повтори действие.",
                false);
        }
    }

    private void CopyCurrentPath()
    {
        if (!TryGetAccessibleCurrentFile("Копирование пути", out string file))
        {
            return;
        }
        try
        {
            // Copies the full path as plain text; a failure here is reported the same way as for
            // the file copy.
            Clipboard.SetText(file);
            ShowIndicator("Путь скопирован", 1350);
        }
        catch (Exception exception)
        {
            ShowUserError(
                "Не удалось скопировать путь",
                "Буфер обмена сейчас недоступен.",
                exception,
                "Подожди несколько секунд и повтори действие.",
                false);
        }
    }

    private void CurrentFileDragHandle_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Right-click toggles the popover: a second right-click while it is open closes it.
        CancelCurrentFileDragArm();

        // Every branch sets e.Handled, so the right-click goes no further up the element tree.
        if (FileActionsPopover.Visibility == Visibility.Visible)
        {
            HideFileActionsPopover();
            e.Handled = true;
            return;
        }

        HideViewTransformPopover();
        if (!TryGetAccessibleCurrentFile("Действия с видео", out string file))
        {
            e.Handled = true;
            return;
        }

        // The hidden-interface flag is cleared so the controls shown next, together with the
        // popover, stay visible.
        _hardInterfaceHidden = false;
        FileActionsNameText.Text = Path.GetFileName(file);
        FileActionsNameText.ToolTip = Path.GetFileName(file);
        UpdateActionFolderUi();
        FileActionsPopover.Visibility = Visibility.Visible;
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
        e.Handled = true;
    }

    private void HideFileActionsPopover()
    {
        if (FileActionsPopover != null)
        {
            FileActionsPopover.Visibility = Visibility.Collapsed;
        }
    }

    private void CloseFileActionsButton_Click(object sender, RoutedEventArgs e)
    {
        HideFileActionsPopover();
    }
    private void OpenFileActionSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        HideFileActionsPopover();
        if (SettingsOverlay.Visibility != Visibility.Visible) ToggleSettings();
    }

    private void RenameCurrentFileButton_Click(object sender, RoutedEventArgs e) => OpenRenameCurrentFile();
    private void MoveCurrentFileButton_Click(object sender, RoutedEventArgs e) => ChooseMoveCurrentFileFolder();
    private void RecycleCurrentFileButton_Click(object sender, RoutedEventArgs e) => RecycleCurrentFile();

    private void MoveToActionFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Each action-folder button keeps its zero-based folder index in Tag. A Tag that does not
        // parse as an integer silently ignores the click.
        if (sender is not FrameworkElement element ||
            !int.TryParse(Convert.ToString(element.Tag, CultureInfo.InvariantCulture), out int index))
        {
            return;
        }

        MoveCurrentFileToActionFolder(index);
    }

    private void OpenRenameCurrentFile()
    {
        HideFileActionsPopover();
        if (!TryGetAccessibleCurrentFile("Переименование", out string file))
        {
            return;
        }
        // The file is stored when the dialog opens, so confirming can detect that a different
        // video became current in the meantime.
        _renameSourceFile = file;
        RenameFileNameTextBox.Text = Path.GetFileNameWithoutExtension(file);
        RenameFileExtensionText.Text = Path.GetExtension(file);
        RenameFileErrorText.Visibility = Visibility.Collapsed;
        RenameFileErrorText.Text = string.Empty;
        RenameFileOverlay.Visibility = Visibility.Visible;
        UpdateControlVisibilityByMode(true);
        // Focus and selection are deferred to Input priority so they run after the overlay has
        // become visible.
        Dispatcher.BeginInvoke(() =>
        {
            RenameFileNameTextBox.Focus();
            RenameFileNameTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void CancelRenameFile()
    {
        _renameSourceFile = null;
        RenameFileOverlay.Visibility = Visibility.Collapsed;
        RenameFileErrorText.Visibility = Visibility.Collapsed;
        // Returns keyboard focus to the window so playback shortcuts work again after the overlay
        // closes.
        Focus();
        UpdateControlVisibilityByMode(true);
    }

    private void CancelRenameFileButton_Click(object sender, RoutedEventArgs e) => CancelRenameFile();

    private async void ConfirmRenameFileButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfirmRenameCurrentFileAsync();
    }

    private async Task ConfirmRenameCurrentFileAsync()
    {
        string? source = _renameSourceFile;
        // Aborts when the overlay was opened for a file that is no longer the current one, or when
        // no source was recorded.
        if (source == null || !CurrentFileActionService.PathsEqual(source, _currentFile))
        {
            CancelRenameFile();
            ShowIndicator("Текущее видео уже изменилось", 2200);
            return;
        }

        if (!CurrentFileActionService.TryCreateRenamePlan(
                source,
                RenameFileNameTextBox.Text,
                out FileRelocationPlan? plan,
                out string message) || plan == null)
        {
            // On an invalid name the overlay stays open: the service's message is translated and
            // the text is selected again for another try.
            RenameFileErrorText.Text = UiLocalization.Translate(message, _settings.Language);
            RenameFileErrorText.Visibility = Visibility.Visible;
            RenameFileNameTextBox.Focus();
            RenameFileNameTextBox.SelectAll();
            return;
        }

        CancelRenameFile();
        // The overlay is closed before relocating, and a rename never jumps to the next video.
        await RelocateCurrentFileAsync(plan, autoAdvance: false, "Переименование");
    }

    private async void ChooseMoveCurrentFileFolder()
    {
        HideFileActionsPopover();
        if (!TryGetAccessibleCurrentFile("Перенос видео", out string file))
        {
            return;
        }
        // The folder picker opens in the video's own folder.
        OpenFolderDialog dialog = new()
        {
            Title = UiLocalization.Translate("Move video to", _settings.Language),
            InitialDirectory = Path.GetDirectoryName(file),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        if (!CurrentFileActionService.TryCreateMovePlan(
                file,
                dialog.FolderName,
                out FileRelocationPlan? plan,
                out string message) || plan == null)
        {
            ShowUserError("Видео не перемещено", message, null, null, true);
            return;
        }

        // Whether to jump to the next video after the move comes from the quick-action setting.
        await RelocateCurrentFileAsync(plan, _settings.QuickFileActions.AutoAdvanceAfterMoveOrDelete, "Перенос видео");
    }

    private async void MoveCurrentFileToActionFolder(int index)
    {
        HideFileActionsPopover();
        if (!TryGetAccessibleCurrentFile("Быстрый перенос", out string file))
        {
            return;
        }
        // The index is zero-based, which is why the error message shows index + 1.
        string? folder = GetActionFolder(index);
        if (folder == null)
        {
            ShowUserError(
                "Папка-действие недоступна",
                $"Папка-действие {index + 1} не настроена или больше не существует.",
                null,
                "Открой настройки и выбери папку заново.",
                true);
            return;
        }

        if (!CurrentFileActionService.TryCreateMovePlan(
                file,
                folder,
                out FileRelocationPlan? plan,
                out string message) || plan == null)
        {
            ShowUserError("Видео не перемещено", message, null, null, true);
            return;
        }

        await RelocateCurrentFileAsync(
            plan,
            _settings.QuickFileActions.AutoAdvanceAfterMoveOrDelete,
            UiLocalization.Format(_settings.Language, "Move → {0}", Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))));
    }

    private async Task RelocateCurrentFileAsync(
        FileRelocationPlan plan,
        bool autoAdvance,
        string operationTitle)
    {
        // When the operation cannot begin, the method returns without touching the file.
        if (!TryBeginFileOperation(
                operationTitle,
                "Подготавливаю безопасный перенос…",
                out int operationId,
                out CancellationToken cancellationToken))
        {
            return;
        }

        string source = plan.SourcePath;
        // Position and play state are taken before the file is released, so the video can be
        // reopened where it was.
        double positionMs = Math.Max(0, CurrentMs);
        bool wasPlaying = _isPlaying;
        string? nextFile = null;
        bool operationFinished = false;
        try
        {
            if (autoAdvance)
            {
                UpdateFileOperationStage(
                    operationId,
                    "Ищу следующее доступное видео…",
                    true);
                // The next file is chosen while the playlist still holds the source, before
                // InvalidatePlaylistAfterFileMutation runs further down.
                nextFile = await ResolveNextFileForActionAsync(source, cancellationToken);
            }

            UpdateFileOperationStage(
                operationId,
                "Освобождаю видео из медиадвижков…",
                true);
            await ReleaseCurrentFileForActionAsync(source, cancellationToken);
            // Cancellation is checked once more after release, so a cancel at this point leaves
            // the source file untouched.
            cancellationToken.ThrowIfCancellationRequested();

            UpdateFileOperationStage(
                operationId,
                plan.IsSameVolume
                    ? "Перемещаю файл…"
                    : "Копирую и проверяю файл на другом диске…",
                plan.IsSameVolume);

            // A Progress created here posts its callbacks through the UI thread's context. A move
            // on the same volume shows fixed text, while a copy to another disk shows a
            // percentage, e.g. a fraction of 0.37 shows "37%".
            IProgress<double> relocateProgressReporter = new Progress<double>(
                fraction => UpdateFileOperationProgress(
                    operationId,
                    fraction,
                    plan.IsSameVolume
                        ? "Перемещаю файл…"
                        : $"Копирование на другой диск · {fraction * 100:0}%"));
            await CurrentFileActionService.RelocateAsync(
                plan,
                relocateProgressReporter,
                cancellationToken);

            // Per-file settings follow the file to its new path, and the playlist is refreshed,
            // only after the relocation has completed.
            MigratePerFileSettings(source, plan.DestinationPath);
            InvalidatePlaylistAfterFileMutation(source);

            PlaybackDiagnostics.Info(
                "file-action",
                "relocate.completed",
                ("source", PlaybackDiagnostics.DescribeMedia(source)),
                ("destination", PlaybackDiagnostics.DescribeMedia(plan.DestinationPath)),
                ("sameVolume", plan.IsSameVolume),
                ("autoAdvance", autoAdvance),
                ("hasNext", nextFile != null));

            // The operation is finished before any video is opened. Setting the flag keeps the
            // finally block from finishing it again.
            FinishFileOperation(operationId);
            operationFinished = true;
            // Advancing requires the setting, a chosen candidate and that candidate still
            // existing; otherwise the moved file reopens at the saved position.
            var openedNext = autoAdvance && nextFile != null && File.Exists(nextFile);
            if (openedNext)
            {
                OpenVideo(nextFile!, 0, wasPlaying, false);
            }
            else
            {
                OpenVideo(plan.DestinationPath, positionMs, wasPlaying, false);
            }

            // The indicator is queued at Background priority, so it runs after work already queued
            // at higher priority.
            Dispatcher.BeginInvoke(() => ShowIndicator(
                openedNext ? operationTitle + " · открыто следующее" : operationTitle + " завершён",
                2400), DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            PlaybackDiagnostics.Info(
                "file-action",
                "relocate.cancelled",
                ("source", PlaybackDiagnostics.DescribeMedia(source)));
            FinishFileOperation(operationId);
            operationFinished = true;
            // After a cancel, the source is reopened only if it still exists and closing the
            // window was not approved during the operation.
            if (!_closingApprovedDuringOperation && File.Exists(source))
            {
                OpenVideo(source, positionMs, wasPlaying, false);
            }

            ShowIndicator("Перенос отменён · исходник сохранён", 2600);
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error(
                "file-action",
                "relocate.failed",
                exception,
                ("source", PlaybackDiagnostics.DescribeMedia(source)),
                ("destination", PlaybackDiagnostics.DescribeMedia(plan.DestinationPath)));
            FinishFileOperation(operationId);
            operationFinished = true;
            // The fallback prefers the source and then the destination, so whichever copy exists
            // after a partial transfer gets reopened.
            string? fallback = File.Exists(source)
                ? source
                : File.Exists(plan.DestinationPath)
                    ? plan.DestinationPath
                    : null;
            if (!_closingApprovedDuringOperation && fallback != null)
            {
                OpenVideo(fallback, positionMs, wasPlaying, false);
            }

            if (!_closingApprovedDuringOperation)
            {
                ShowUserError(
                    "Видео не перемещено",
                    "Windows не смогла завершить безопасный перенос.",
                    exception,
                    "Проверь доступ к исходной и выбранной папкам. Плеер уже попытался вернуть доступную копию.",
                    false);
            }
        }
        finally
        {
            if (!operationFinished)
            {
                FinishFileOperation(operationId);
            }
        }
    }

    private async void RecycleCurrentFile()
    {
        HideFileActionsPopover();
        if (!TryGetAccessibleCurrentFile("Удаление в корзину", out string file))
        {
            return;
        }

        // The confirmation defaults to No, so pressing Enter or closing the box keeps the file.
        MessageBoxResult confirmation = MessageBox.Show(
            Localized(
                "Move \"" + Path.GetFileName(file) + "\" to the Recycle Bin?\n\nThe file can be restored using standard Windows tools.",
                "Переместить «" + Path.GetFileName(file) + "» в корзину?\n\nФайл можно будет восстановить стандартными средствами Windows."),
            AppName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (!TryBeginFileOperation(
                "Удаление в корзину",
                "Подготавливаю безопасное удаление…",
                out int operationId,
                out CancellationToken cancellationToken))
        {
            return;
        }

        double positionMs = Math.Max(0, CurrentMs);
        bool wasPlaying = _isPlaying;
        string? nextFile = null;
        bool operationFinished = false;
        try
        {
            if (_settings.QuickFileActions.AutoAdvanceAfterMoveOrDelete)
            {
                UpdateFileOperationStage(
                    operationId,
                    "Ищу следующее доступное видео…",
                    true);
                // The next file is chosen before the recycle call, while the playlist still lists
                // the current file.
                nextFile = await ResolveNextFileForActionAsync(file, cancellationToken);
            }

            UpdateFileOperationStage(
                operationId,
                "Освобождаю видео из медиадвижков…",
                true);
            await ReleaseCurrentFileForActionAsync(file, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            UpdateFileOperationStage(
                operationId,
                "Перемещаю файл в корзину Windows…",
                true);

            // Unlike a move, recycling drops the file's stored settings instead of carrying them
            // over.
            CurrentFileActionService.SendToRecycleBin(file);
            RemovePerFileSettings(file);
            InvalidatePlaylistAfterFileMutation(file);

            PlaybackDiagnostics.Info(
                "file-action",
                "recycle.completed",
                ("media", PlaybackDiagnostics.DescribeMedia(file)),
                ("hasNext", nextFile != null));

            FinishFileOperation(operationId);
            operationFinished = true;
            var openedNext = nextFile != null && File.Exists(nextFile);
            if (openedNext)
            {
                OpenVideo(nextFile!, 0, wasPlaying, false);
            }
            else
            {
                // With no next file to open, the player is left empty, since the old path no
                // longer exists.
                ShowEmptyPlayerAfterFileAction();
            }

            ShowIndicator(!openedNext
                ? "Видео перемещено в корзину"
                : "Видео в корзине · открыто следующее", 2600);
        }
        catch (OperationCanceledException)
        {
            FinishFileOperation(operationId);
            operationFinished = true;
            if (!_closingApprovedDuringOperation && File.Exists(file))
            {
                OpenVideo(file, positionMs, wasPlaying, false);
            }
            ShowIndicator("Удаление отменено · файл сохранён", 2400);
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error(
                "file-action",
                "recycle.failed",
                exception,
                ("media", PlaybackDiagnostics.DescribeMedia(file)));
            FinishFileOperation(operationId);
            operationFinished = true;
            // On failure the order is: reopen the file if it survived, else open the chosen next
            // file, else show an empty player. All of this is skipped once closing was approved.
            if (!_closingApprovedDuringOperation)
            {
                if (File.Exists(file))
                {
                    OpenVideo(file, positionMs, wasPlaying, false);
                }
                else if (nextFile != null && File.Exists(nextFile))
                {
                    OpenVideo(nextFile, 0, wasPlaying, false);
                }
                else
                {
                    ShowEmptyPlayerAfterFileAction();
                }
            }

            if (!_closingApprovedDuringOperation)
            {
                ShowUserError(
                    "Не удалось переместить видео в корзину",
                    "Windows не завершила операцию.",
                    exception,
                    "Проверь доступ к корзине или попробуй ещё раз.",
                    false);
            }
        }
        finally
        {
            if (!operationFinished)
            {
                FinishFileOperation(operationId);
            }
        }
    }

    private async Task<string?> ResolveNextFileForActionAsync(
        string currentFile,
        CancellationToken cancellationToken)
    {
        // When the playlist is still loading and holds at most the current file, the pending scan
        // request is signalled and the load is awaited, so a next candidate can exist.
        if (_playlistIsLoading && _playlist.Count <= 1)
        {
            _playlistScanRequest?.TrySetResult(true);
            if (_playlistLoadTask != null)
            {
                // The wait honours the operation's token, so cancelling does not block on a slow
                // folder scan.
                await _playlistLoadTask.WaitAsync(cancellationToken);
            }
        }

        // Chooses from the playlist starting at the current index, passing in the set of files
        // that failed to play.
        return CurrentFileActionService.FindNextCandidate(_playlist, _playlistIndex, currentFile, _failedMediaFiles, 1);
    }
}
