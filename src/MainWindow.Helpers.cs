/*
 * Handles the player's export helpers: copying the current frame to the clipboard, cutting the A–B
 * range into a new video file, and the small error-text, folder and cleanup helpers these flows
 * use. Frame copy and clip export both resolve FFmpeg, register a cancellable file operation,
 * drive its stage and progress text, and always end it in a finally block. Clip export never
 * writes the final name directly: FFmpeg writes a uniquely named temporary file beside the target,
 * the result is checked, and only then is it committed. Several methods read shared window state
 * such as the A/B points, the current file, the settings object and the HDR cache fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Forms = System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a frame rate already known for the given path without probing again, or null. The
    /// cached media info is tried first and the comparison metadata second. Paths match
    /// case-insensitively, and a null, zero or negative Fps is skipped.
    /// </summary>
    private double? GetKnownFrameRate(string input)
    {
        // The nullable pattern "is > 0" fails for null, so a missing rate drops through to the
        // next source.
        if (_cachedMediaInfo is not null
            && string.Equals(_cachedMediaInfo.FullPath, input, StringComparison.OrdinalIgnoreCase)
            && _cachedMediaInfo.Fps is > 0)
        {
            return _cachedMediaInfo.Fps;
        }

        return _comparisonPrimaryMetadata is not null
            && string.Equals(_comparisonPrimaryMetadata.FullPath, input, StringComparison.OrdinalIgnoreCase)
            && _comparisonPrimaryMetadata.Fps is > 0
                ? _comparisonPrimaryMetadata.Fps
                : null;
    }

    /// <summary>
    /// Turns raw FFmpeg stderr from a frame export into a short Russian message. Checks run in
    /// order and the first match wins, so text containing both "permission denied" and "invalid
    /// data" gives the access message.
    /// </summary>
    private static string BuildFriendlyFrameExportError(string error, FrameImageFormat format)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            // Empty or whitespace stderr gives a generic failure message.
            return "FFmpeg не смог создать файл кадра.";
        }

        // Lower-casing once lets every later Contains check ignore case.
        var normalized = error.ToLowerInvariant();
        if (normalized.Contains("unknown encoder") || normalized.Contains("encoder not found"))
        {
            // The missing-encoder message names WebP only when WebP was the requested format.
            return format == FrameImageFormat.WebP
                ? "В этой сборке FFmpeg нет кодировщика WebP. Выбери PNG/JPEG или установи полную сборку FFmpeg."
                : "В этой сборке FFmpeg нет нужного кодировщика изображений.";
        }
        if (normalized.Contains("no such filter") || normalized.Contains("filter not found"))
        {
            return "Эта сборка FFmpeg не содержит фильтров для безопасного HDR → SDR. Установи полную сборку FFmpeg.";
        }
        if (normalized.Contains("permission denied") || normalized.Contains("access is denied"))
        {
            return "Нет доступа к выбранной папке. Выбери другое расположение.";
        }
        if (normalized.Contains("no space left") || normalized.Contains("not enough space"))
        {
            return "Во время экспорта закончилось свободное место.";
        }
        if (normalized.Contains("invalid data") || normalized.Contains("could not find codec"))
        {
            return "FFmpeg не смог прочитать видеопоток. Возможно, файл повреждён или использует редкий кодек.";
        }

        // Any text that matches no known pattern gets this generic advice.
        return "FFmpeg не смог извлечь один из кадров. Попробуй другой формат или другую копию видео.";
    }

    /// <summary>
    /// Uses the folder saved in settings when one is set. Otherwise it uses a "Frames" subfolder
    /// beside the input, so "D:\video\a.mkv" gives "D:\video\Frames".
    /// </summary>
    private string GetSavedFrameExportFolder(string input)
    {
        return !string.IsNullOrWhiteSpace(_settings.FrameExport.Folder)
            ? _settings.FrameExport.Folder
            : Path.Combine(Path.GetDirectoryName(input)!, "Frames");
    }

    /// <summary>
    /// Deletes a frame-export temporary directory with everything in it. It returns true when there
    /// was nothing to delete, and false when it refuses or fails.
    /// </summary>
    private static async Task<bool> TryDeleteFrameExportTemporaryDirectoryAsync(string directory)
    {
        try
        {
            // A blank path counts as already cleaned up.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return true;
            }

            var fullPath = Path.GetFullPath(directory);
            // The trailing separator is trimmed first, because GetFileName returns an empty string
            // for a path ending in a separator and the prefix check would then refuse.
            var leaf = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar));
            // Only a directory whose own name starts with the fixed temporary prefix is removed.
            // Any other path returns false and is left untouched.
            if (!leaf.StartsWith(".obdebex-frames-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A directory that is already gone counts as success.
            if (!Directory.Exists(fullPath))
            {
                return true;
            }

            // The recursive delete runs on the thread pool so a large folder does not block the UI
            // thread.
            await Task.Run(() => Directory.Delete(fullPath, true));
            return true;
        }
        catch
        {
            // Any exception, including one from path resolution or from the delete, is reported as
            // false rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// Opens the folder through the shell. If that fails, the user still sees the folder path in
    /// the indicator.
    /// </summary>
    private void TryOpenExportFolder(string folder)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch
        {
            ShowIndicator("Готово · папка: " + folder, 3200);
        }
    }

    /// <summary>
    /// Opens the log folder from PlaybackDiagnostics, if it exists, and logs whether it opened.
    /// </summary>
    private void OpenDiagnosticsFolder()
    {
        var folder = PlaybackDiagnostics.LogDirectory;
        // An unset or not-yet-created log directory only shows a brief notice.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            ShowIndicator("Папка диагностики пока недоступна", 2400);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            PlaybackDiagnostics.Info("diagnostics", "folder.opened");
            ShowIndicator("Открыта папка диагностики", 1350);
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("diagnostics", "folder.open-failed", ex);
            // On failure the user gets the manual path to the logs. The diagnostics button is
            // turned off because the diagnostics folder is the thing that failed to open.
            ShowUserError(
                "Диагностика не открылась",
                "Windows не смогла открыть папку журналов.",
                ex,
                @"Открой вручную: %APPDATA%\Obdebex\Logs",
                showDiagnostics: false);
        }
    }

    /// <summary>
    /// Copies the frame at the playhead to the clipboard. The steps are: check the file, find
    /// FFmpeg, start a cancellable operation, detect HDR, extract a bitmap in memory, optionally
    /// re-render it as currently displayed, then put it on the clipboard. It is async void, so
    /// every failure is caught here and shown to the user.
    /// </summary>
    private async void CopyCurrentFrameToClipboard()
    {
        if (!TryGetAccessibleCurrentFile("Копирование кадра", out var input))
        {
            return;
        }

        var ffmpeg = ResolveFfmpegPath();
        if (ffmpeg is null)
        {
            ShowUserError(
                "FFmpeg не найден",
                "Для копирования кадра нужен FFmpeg.",
                null,
                "Добавь ffmpeg.exe в PATH, положи рядом с ObdeBex.exe или в подпапку ffmpeg.",
                showDiagnostics: false);
            return;
        }

        // A negative playhead value is clamped to zero before it becomes the seek position.
        var position = TimeSpan.FromMilliseconds(Math.Max(0, CurrentMs));
        // The operation id and token tie the stage and progress updates to this run. The finally
        // block releases the operation on every exit after this point.
        if (!TryBeginFileOperation(
                "Копирование кадра",
                "Кадр " + FormatPreciseTime(position.TotalMilliseconds) + " · декодирование…",
                out var operationId,
                out var cancellationToken))
        {
            return;
        }

        try
        {
            UpdateFileOperationStage(operationId, "Получаю кадр напрямую в память…", indeterminate: true);
            // HDR is detected through a per-file cache, so copying several frames from one file
            // probes only once.
            var isHdr = await DetectHdrCachedAsync(
                ffmpeg,
                ResolveFfprobePath(ffmpeg),
                input,
                cancellationToken);
            // The HDR result is passed on so the extractor can tone-map to SDR. The result reports
            // cancellation, success, the bitmap, the error text and whether tone mapping was
            // applied.
            var result = await FrameCaptureService.ExtractCompatibleFrameAsync(
                ffmpeg,
                ResolveFfprobePath(ffmpeg),
                input,
                position,
                cancellationToken,
                isHdr);

            if (result.Cancelled)
            {
                ShowIndicator("Копирование кадра отменено", 2200);
                return;
            }

            // A failed or bitmap-less result is mapped to a friendly message from the FFmpeg error
            // text.
            if (!result.Success || result.Bitmap is null)
            {
                ShowUserError(
                    "Кадр не скопирован",
                    BuildFriendlyFrameCopyError(result.Error),
                    null,
                    null,
                    showDiagnostics: true);
                return;
            }

            // Cancellation is rechecked between steps so a cancel during extraction does not still
            // reach the clipboard.
            cancellationToken.ThrowIfCancellationRequested();
            var bitmap = result.Bitmap;
            var mode = GetFrameCopyMode();
            // In current-visual mode the full-resolution frame is re-rendered at the video
            // surface's size and DPI. The player's zoom, rotation, pan and mirroring are applied,
            // so the copy matches what is on screen.
            if (mode == FrameCopyMode.CurrentVisual)
            {
                var dpi = VisualTreeHelper.GetDpi(VideoSurface);
                bitmap = FrameCaptureService.CreateCurrentVisualBitmap(
                    bitmap,
                    VideoSurface.ActualWidth,
                    VideoSurface.ActualHeight,
                    dpi.DpiScaleX,
                    dpi.DpiScaleY,
                    _zoom,
                    _rotation,
                    _panX,
                    _panY,
                    _mirrorHorizontal,
                    _mirrorVertical);
            }

            cancellationToken.ThrowIfCancellationRequested();
            UpdateFileOperationStage(operationId, "Передаю изображение в буфер обмена…", indeterminate: true);
            await SetClipboardImageWithRetryAsync(bitmap, cancellationToken);
            UpdateFileOperationProgress(operationId, 1d, "Готово");

            // The label and the HDR suffix go into the final notice, for example "Кадр скопирован
            // · 1920 × 1080 · …".
            var modeLabel = UiLocalization.Translate(mode == FrameCopyMode.CurrentVisual ? "текущий вид" : "исходный кадр", _settings.Language);
            var hdrLabel = result.ToneMappedHdr ? " · HDR → SDR" : string.Empty;
            ShowIndicator($"Кадр скопирован · {bitmap.PixelWidth} × {bitmap.PixelHeight} · {modeLabel}{hdrLabel}", 2800);
        }
        catch (OperationCanceledException)
        {
            ShowIndicator("Копирование кадра отменено", 2200);
        }
        catch (Exception ex)
        {
            ShowUserError(
                "Кадр не скопирован",
                "Не удалось поместить изображение в буфер обмена.",
                ex,
                "Подожди несколько секунд и повтори действие.");
        }
        finally
        {
            FinishFileOperation(operationId);
        }
    }

    /// <summary>
    /// Puts the bitmap on the clipboard in up to four attempts. Only COMException is retried, and
    /// any other exception propagates at once.
    /// </summary>
    private static async Task SetClipboardImageWithRetryAsync(
        BitmapSource bitmap,
        CancellationToken cancellationToken)
    {
        // The shared Windows clipboard can be transiently occupied by another
        // application. Retain the completed frame and retry briefly instead of
        // forcing the user to repeat a successful extraction.
        Exception? lastError = null;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A fresh DataObject is built on each attempt. Passing false to SetDataObject
                // means the data is not kept on the clipboard after the process exits.
                var data = new DataObject();
                data.SetImage(bitmap);
                System.Windows.Clipboard.SetDataObject(data, false);
                return;
            }
            catch (COMException ex)
            {
                lastError = ex;
                if (attempt < 3)
                {
                    // The waits grow linearly, 80, 160 and 240 ms after attempts 0 to 2, for 480
                    // ms in total. There is no wait after the fourth failure, and the wait itself
                    // can be cancelled.
                    await Task.Delay(80 * (attempt + 1), cancellationToken);
                }
            }
        }

        // After four COM failures the last one is rethrown. The fallback exception is only reached
        // if no attempt ran.
        throw lastError ?? new COMException("Буфер обмена недоступен.");
    }

    /// <summary>
    /// Returns whether the input is HDR, with a single-entry cache in window fields. The cache key
    /// is the path (case-insensitive), the file length and the last-write time in UTC ticks, so a
    /// file replaced under the same name is probed again.
    /// </summary>
    private async Task<bool> DetectHdrCachedAsync(
        string ffmpeg,
        string ffprobe,
        string input,
        CancellationToken cancellationToken)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(input);
        }
        catch
        {
            // The source may become unavailable between open and copy. Do not
            // reuse stale metadata in that case; ask again and let FFmpeg surface
            // the concrete playback error instead.
            return await FrameCaptureService.DetectHdrAsync(ffmpeg, ffprobe, input, cancellationToken);
        }

        // All three parts of the key must match. Changing any one of them, such as re-saving the
        // file, forces a fresh probe.
        if (string.Equals(_hdrCacheFile, input, StringComparison.OrdinalIgnoreCase)
            && _hdrCacheLength == info.Length
            && _hdrCacheWriteTicks == info.LastWriteTimeUtc.Ticks)
        {
            return _hdrCacheValue;
        }

        // A fresh probe result is cached only after the probe finishes and the token is still not
        // cancelled. A cancelled or throwing probe leaves the previous entry in place.
        var value = await FrameCaptureService.DetectHdrAsync(ffmpeg, ffprobe, input, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        _hdrCacheFile = input;
        _hdrCacheLength = info.Length;
        _hdrCacheWriteTicks = info.LastWriteTimeUtc.Ticks;
        _hdrCacheValue = value;
        return value;
    }

    /// <summary>
    /// Maps frame-copy errors to messages. Missing filters and out-of-memory get specific advice,
    /// and everything else goes to the general FFmpeg error mapper, described as an exact PNG job.
    /// </summary>
    private static string BuildFriendlyFrameCopyError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "FFmpeg не смог получить текущий кадр.";
        }

        var text = error.ToLowerInvariant();
        if (text.Contains("no such filter") || text.Contains("filter not found"))
        {
            return "Эта сборка FFmpeg не умеет безопасно преобразовывать HDR. Установи полную сборку FFmpeg и повтори.";
        }

        if (text.Contains("cannot allocate memory") || text.Contains("out of memory"))
        {
            // Out of memory suggests current-visual mode, since that bitmap is sized to the window
            // instead of the full source resolution.
            return "Кадр слишком большой для копирования в память. Выбери режим «Текущий вид» или уменьши окно.";
        }

        return BuildFriendlyFfmpegError(error, "exact", "png");
    }

    /// <summary>
    /// Menu or command entry point for quick A–B export. It gates on Pro access and then saves with
    /// the stored clip settings and no dialog.
    /// </summary>
    private async void SaveABClip()
    {
        if (!EnsureProAccess())
        {
            return;
        }

        await SaveABClipQuickAsync();
    }

    /// <summary>
    /// Quick export: saves the A–B range with the saved container, mode, folder and size limit,
    /// into a unique file name so nothing is replaced. It checks Pro access again, so it also works
    /// when called directly.
    /// </summary>
    private async Task SaveABClipQuickAsync()
    {
        if (!EnsureProAccess())
        {
            return;
        }

        if (!CanExportABRange())
        {
            return;
        }

        var container = GetSavedClipContainer();
        var mode = GetSavedClipMode();
        var outputFolder = GetSavedClipFolder();
        // Builds the size plan from the saved limit setting. A null plan means no size limit, and
        // a false return means the saved target cannot be met for this range length.
        if (!ClipExportPresentation.TryCreateSizePlan(
                _settings.ClipExport.LimitSize,
                _settings.ClipExport.TargetSizeMiB,
                _bMs - _aMs,
                out var quickSizePlan,
                out var quickSizeError))
        {
            ShowClipError("Размер недоступен", quickSizeError);
            return;
        }
        // Any size plan forces exact mode, because a stream copy cannot aim for a byte size.
        if (quickSizePlan is not null)
        {
            mode = "exact";
        }
        // The folder is created or validated, and the normalized path replaces the saved one.
        if (!FileOperationSafety.TryPrepareOutputDirectory(outputFolder, out outputFolder, out var folderError))
        {
            ShowClipError("Не удалось создать папку для фрагментов", folderError);
            return;
        }

        // A unique path keeps an existing clip with the same name intact, which is why
        // overwriteExisting is false.
        var output = GetUniqueOutputPath(outputFolder, BuildClipFileName(container));
        await ExportABClipAsync(
            output,
            container,
            mode,
            overwriteExisting: false,
            _settings.ClipExport.OpenFolderAfterExport,
            quickSizePlan);
    }

    /// <summary>
    /// Shared precondition for any A–B export. It requires no export or other cancellable operation
    /// running, an accessible current file, both points set (negative means unset), and a range
    /// HasABRange accepts. Each failure shows its own notice.
    /// </summary>
    private bool CanExportABRange()
    {
        if (_clipExportInProgress || _activeOperationCancellation is not null)
        {
            ShowIndicator("Уже выполняется: " + (_activeOperationTitle ?? "сохранение"), 2400);
            return false;
        }

        if (!TryGetAccessibleCurrentFile("Обрезка", out _))
        {
            return false;
        }

        if (_aMs < 0 || _bMs < 0)
        {
            ShowIndicator("Для обрезки нужны точки A и B", 1350);
            return false;
        }

        if (!HasABRange)
        {
            ShowIndicator("Фрагмент должен быть длиннее 0,1 секунды", 2200);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shows the clip export dialog, filled from the saved settings. It then closes every other
    /// overlay and any pending key-binding capture, so only this dialog takes input.
    /// </summary>
    private void OpenClipExportOverlay()
    {
        if (!EnsureProAccess())
        {
            return;
        }

        if (!CanExportABRange() || _currentFile is null)
        {
            return;
        }

        // The suggested name is built for mp4 and its extension is dropped. The container radio
        // buttons decide the real extension.
        ClipNameTextBox.Text = Path.GetFileNameWithoutExtension(BuildClipFileName("mp4"));
        ClipFolderTextBox.Text = GetSavedClipFolder();
        ClipMp4Radio.IsChecked = GetSavedClipContainer() == "mp4";
        ClipMkvRadio.IsChecked = GetSavedClipContainer() == "mkv";
        ClipTargetSizeCheckBox.IsChecked = _settings.ClipExport.LimitSize;
        // Exact mode is preselected when a size limit is on, even if copy was the saved mode,
        // because size targeting always re-encodes.
        var hasExactSave = _settings.ClipExport.LimitSize || GetSavedClipMode() == "exact";
        ClipCopyRadio.IsChecked = !hasExactSave;
        ClipExactRadio.IsChecked = hasExactSave;
        // The target size is shown in the UI language's culture with at most two decimals, so 25.5
        // appears as "25,5" under a Russian culture.
        ClipTargetSizeTextBox.Text = _settings.ClipExport.TargetSizeMiB.ToString("0.##", CultureInfo.GetCultureInfo(UiLocalization.Normalize(_settings.Language)));
        ClipOpenFolderAfterExportCheckBox.IsChecked = _settings.ClipExport.OpenFolderAfterExport;
        ClipExportRangeText.Text = GetABSummary();
        UpdateClipExportSizeUi();
        ClipExportOverlay.Visibility = Visibility.Visible;
        _hardInterfaceHidden = false;
        HideCommandPalette();
        HideMarkerOverlay();
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        CancelMediaInfoLoad();
        HelpOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        AudioTrackOverlay.Visibility = Visibility.Collapsed;
        FrameExportOverlay.Visibility = Visibility.Collapsed;
        KeyBindingsOverlay.Visibility = Visibility.Collapsed;
        CancelBindingCapture();
        CancelPendingBindingConflict();
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
        // Focus moves to the name box with its text selected, so typing replaces the suggested
        // name.
        ClipNameTextBox.Focus();
        ClipNameTextBox.SelectAll();
    }

    /// <summary>
    /// Hides the dialog. This is ignored while an export runs, so the progress context stays
    /// visible.
    /// </summary>
    private void CloseClipExportOverlay()
    {
        if (_clipExportInProgress)
        {
            return;
        }

        ClipExportOverlay.Visibility = Visibility.Collapsed;
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Refreshes the size section of the dialog: it enables or disables the controls for the limit
    /// checkbox and rewrites the estimate text from the current range.
    /// </summary>
    private void UpdateClipExportSizeUi()
    {
        // Returns early while these controls are not yet created.
        if (ClipTargetSizePanel is null || ClipEstimatedSizeText is null)
        {
            return;
        }

        var limitSize = ClipTargetSizeCheckBox.IsChecked == true;
        ClipTargetSizePanel.IsEnabled = limitSize;
        // With a size limit on, copy mode is disabled and exact is forced, matching the rule the
        // export itself applies.
        ClipCopyRadio.IsEnabled = !limitSize;
        if (limitSize)
        {
            ClipExactRadio.IsChecked = true;
        }

        long originalBytes = 0;
        if (_currentFile is not null)
        {
            try
            {
                // Estimates the default output size from the source file's size, the range length
                // and the total duration.
                originalBytes = ClipSizeTargeting.EstimateDefaultOutputBytes(
                    new FileInfo(_currentFile).Length,
                    Math.Max(0, _bMs - _aMs),
                    _durationMs);
            }
            catch
            {
                // Any failure reading the source size leaves the estimate at 0 instead of breaking
                // the dialog.
                originalBytes = 0;
            }
        }

        // An unparsable target box passes null, so the summary shows no target rather than a stale
        // number.
        ClipEstimatedSizeText.Text = ClipExportPresentation.BuildSizeSummary(
            _settings.Language,
            originalBytes,
            ClipExactRadio.IsChecked == true,
            limitSize,
            TryParseClipTargetSize(out var targetMiB) ? targetMiB : null,
            Math.Max(0, _bMs - _aMs));
    }

    private bool TryParseClipTargetSize(out double targetMiB)
    {
        return ClipExportPresentation.TryParseTargetSize(ClipTargetSizeTextBox.Text, out targetMiB);
    }

    /// <summary>
    /// Validates the dialog, saves its choices to settings and runs the export. The dialog closes
    /// only when the export succeeds, so after a failure the user can adjust and retry.
    /// </summary>
    private async Task ExportClipFromOverlayAsync()
    {
        if (!CanExportABRange() || _currentFile is null)
        {
            return;
        }

        var folder = ClipFolderTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            ShowClipError("Не выбрана папка", "Укажи папку, куда сохранить новый фрагмент.");
            return;
        }
        if (!FileOperationSafety.TryPrepareOutputDirectory(folder, out folder, out var folderError))
        {
            ShowClipError("Папка недоступна", folderError);
            return;
        }

        var container = ClipMkvRadio.IsChecked == true ? "mkv" : "mp4";
        var mode = ClipExactRadio.IsChecked == true ? "exact" : "copy";
        var limitSize = ClipTargetSizeCheckBox.IsChecked == true;
        // A checked limit with an unparsable size passes null, and TryCreateSizePlan decides
        // whether that is an error.
        if (!ClipExportPresentation.TryCreateSizePlan(
                limitSize,
                TryParseClipTargetSize(out var parsedTargetMiB) ? parsedTargetMiB : null,
                _bMs - _aMs,
                out var targetSizePlan,
                out var targetSizeError))
        {
            ShowClipError("Размер недоступен", targetSizeError);
            return;
        }
        // Do not quietly re-encode a normal export in a selected size preset.
        // The plan is used only when accurate size targeting was explicitly enabled.
        if (targetSizePlan is not null)
        {
            mode = "exact";
        }
        // GetFileName drops any folder part typed into the name box. A typed .mp4 or .mkv is
        // removed so "clip.mkv" with mp4 selected becomes "clip.mp4", not "clip.mkv.mp4".
        var fileName = Path.GetFileName(ClipNameTextBox.Text.Trim());
        if (fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
        }

        // After sanitizing, trailing dots are removed because Windows does not keep them in file
        // names. A name that ends up empty is rejected.
        fileName = SanitizeFileName(fileName).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(fileName))
        {
            ShowClipError("Не задано имя", "Введи имя нового видеофайла.");
            return;
        }

        var output = Path.Combine(folder, fileName + "." + container);
        // The open source file can never be the output, even when the user types its exact name
        // and folder.
        if (PathsEqual(output, _currentFile))
        {
            ShowClipError(
                "Исходное видео защищено",
                "Obdebex никогда не перезаписывает открытый исходник. Выбери другое имя или папку.");
            return;
        }

        var overwriteExisting = false;
        if (File.Exists(output))
        {
            // Replacing an existing file needs an explicit Yes, and No is the default button.
            // Anything else cancels without changes.
            if (MessageBox.Show(
                    UiLocalization.Format(_settings.Language, "The file \"{0}\" already exists. Replace it with the new clip?\n\nThe source video will not be changed.", Path.GetFileName(output)),
                    AppName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // The existing file must be replaceable, for example not locked, before the long
            // encode starts.
            if (!FileOperationSafety.TryValidateReplaceableFile(output, out var replaceError))
            {
                ShowClipError("Файл занят", replaceError);
                return;
            }
            overwriteExisting = true;
        }

        // The choices are saved before the export runs, so they persist even if encoding fails.
        // LimitSize is stored from whether a plan exists, not from the raw checkbox.
        _settings.ClipExport.Folder = folder;
        _settings.ClipExport.Container = container;
        _settings.ClipExport.Mode = mode;
        _settings.ClipExport.LimitSize = targetSizePlan is not null;
        // The target size is saved only when it parses and a plan was made, so an invalid entry
        // never overwrites the stored value.
        if (targetSizePlan is not null && TryParseClipTargetSize(out var savedMiB))
        {
            _settings.ClipExport.TargetSizeMiB = savedMiB;
        }
        _settings.ClipExport.OpenFolderAfterExport = ClipOpenFolderAfterExportCheckBox.IsChecked == true;
        SavePlayerSettings();

        if (await ExportABClipAsync(
                output,
                container,
                mode,
                overwriteExisting,
                _settings.ClipExport.OpenFolderAfterExport,
                targetSizePlan))
        {
            ClipExportOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Runs FFmpeg for the A–B range into a temporary file beside the output, checks it, and
    /// commits it to the final name. It returns true only after a successful commit. Every failure
    /// path tries to delete the temporary file and tells the user if it is left behind.
    /// </summary>
    private async Task<bool> ExportABClipAsync(
        string output,
        string container,
        string mode,
        bool overwriteExisting,
        bool openFolderAfterExport,
        ClipSizePlan? targetSizePlan = null)
    {
        // A and B are checked again here because this is reached from both the dialog and quick
        // export.
        if (!HasABRange || !TryGetAccessibleCurrentFile("Обрезка", out var input))
        {
            return false;
        }

        var ffmpeg = ResolveFfmpegPath();
        if (ffmpeg is null)
        {
            ShowUserError(
                "FFmpeg не найден",
                "Для сохранения фрагментов нужен FFmpeg.",
                null,
                "Добавь ffmpeg.exe в PATH, положи рядом с ObdeBex.exe или в подпапку ffmpeg.",
                showDiagnostics: true);
            return false;
        }

        try
        {
            // The path is made absolute so the source comparison and directory checks work on the
            // real location.
            output = Path.GetFullPath(output);
        }
        catch (Exception ex)
        {
            ShowUserError("Некорректный путь", "Не удалось подготовить имя выходного файла.", ex);
            return false;
        }

        if (PathsEqual(input, output))
        {
            ShowClipError("Исходное видео защищено", "Сохранение поверх открытого видео запрещено. Выбери новое имя.");
            return false;
        }

        var outputDirectory = Path.GetDirectoryName(output);
        if (!FileOperationSafety.TryPrepareOutputDirectory(outputDirectory, out outputDirectory, out var folderError))
        {
            ShowClipError("Папка недоступна", folderError);
            return false;
        }
        if (overwriteExisting && !FileOperationSafety.TryValidateReplaceableFile(output, out var replaceError))
        {
            ShowClipError("Файл занят", replaceError);
            return false;
        }

        var startMs = _aMs;
        var durationMs = _bMs - _aMs;
        // The free-space check uses the size plan's estimate when there is one. Otherwise it uses
        // a rough estimate from the source size and range share, which takes into account whether
        // the export re-encodes.
        var estimatedOutputBytes = targetSizePlan?.EstimatedOutputBytes
            ?? FileOperationSafety.EstimateClipBytes(input, durationMs, _durationMs, string.Equals(mode, "exact", StringComparison.OrdinalIgnoreCase));
        if (!FileOperationSafety.HasEnoughSpace(
                output,
                estimatedOutputBytes,
                additionalBytes: 0,
                out var spaceError))
        {
            ShowClipError("Недостаточно места", spaceError);
            return false;
        }
        var operationTitle = targetSizePlan is not null
            ? "Export to target size"
            : mode == "exact" ? "Precise clipping" : "Fast clipping";
        // Also computed here, outside any try: the default-size estimate that the progress summary
        // shows next to the range length.
        var originalBytes = ClipSizeTargeting.EstimateDefaultOutputBytes(
            new FileInfo(input).Length,
            durationMs,
            _durationMs);
        if (!TryBeginFileOperation(
                operationTitle,
                ClipExportPresentation.BuildOperationSummary(
                    _settings.Language,
                    FormatPreciseTime(durationMs),
                    originalBytes,
                    mode == "exact",
                    targetSizePlan),
                out var operationId,
                out var cancellationToken))
        {
            return false;
        }

        var outputExtension = Path.GetExtension(output);
        // The temporary name keeps the output's name and extension and inserts a marker and a GUID
        // without hyphens. For example "clip.mp4" becomes "clip.<marker>-<32 hex>.mp4" in the same
        // folder, so parallel or earlier leftovers never collide.
        var tempOutput = Path.Combine(
            Path.GetDirectoryName(output)!,
            $"{Path.GetFileNameWithoutExtension(output)}.obdebex-{Guid.NewGuid():N}{outputExtension}");

        // The in-progress flag blocks a second export and closing the dialog until the finally
        // block clears it.
        _clipExportInProgress = true;
        UpdateABUi();
        ClipExportStartButton.IsEnabled = false;
        ShowIndicator(operationTitle + "…", 2200);
        try
        {
            var start = TimeSpan.FromMilliseconds(startMs);
            var duration = TimeSpan.FromMilliseconds(durationMs);
            // Size-targeted export uses a technically different FFmpeg graph.
            // It remains atomic and verified exactly like ordinary A–B export.
            ProcessRunResult result;
            // A size plan selects a separate FFmpeg argument builder for the target size. Both
            // branches then share the same checks and commit below.
            if (targetSizePlan is { } definitiveSizePlan)
            {
                // Encoding fills 0 to 92% of the bar, so halfway through FFmpeg shows as 46%. The
                // rest is reserved for verification (94%), commit (98%) and done (100%).
                var encodingProgress = new Progress<double>(value =>
                    UpdateFileOperationProgress(
                        operationId,
                        value * 0.92,
                        UiLocalization.Format(_settings.Language, "Fitting to target size… {0}%", (Math.Clamp(value, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture))));
                // The clip length is passed so the runner can turn FFmpeg's reported time into a
                // 0–1 fraction.
                result = await ExternalProcessRunner.RunAsync(
                    ffmpeg,
                    BuildTargetSizeClipArguments(input, tempOutput, start, duration, container, definitiveSizePlan),
                    cancellationToken,
                    encodingProgress,
                    durationMs);
            }
            else
            {
                var arguments = BuildClipArguments(input, tempOutput, start, duration, container, mode);
                var encodingProgress = new Progress<double>(value =>
                    UpdateFileOperationProgress(
                        operationId,
                        value * 0.92,
                        UiLocalization.Format(_settings.Language, "Processing video… {0}%", (Math.Clamp(value, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture))));
                result = await ExternalProcessRunner.RunAsync(
                    ffmpeg,
                    arguments,
                    cancellationToken,
                    encodingProgress,
                    durationMs);
            }
            // A cancelled run deletes the partial temporary file. A plain notice is shown only if
            // the delete worked, and a visible error otherwise.
            if (result.Cancelled)
            {
                var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
                if (temporaryDeleted)
                {
                    ShowIndicator("Сохранение фрагмента отменено", 2400);
                }
                else
                {
                    ShowUserError(
                        "Операция отменена",
                        "Обработка остановлена, но временный файл не удалось удалить. Он оставлен рядом с результатом с меткой .obdebex-.",
                        showDiagnostics: true);
                }

                return false;
            }

            if (!result.Success)
            {
                var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
                // The stderr text is mapped with the mode and container so the advice fits the job
                // that failed.
                var details = BuildFriendlyFfmpegError(result.StandardError, mode, container);
                if (!temporaryDeleted)
                {
                    details += "\n\nВременный файл не удалось удалить; он оставлен рядом с результатом с меткой .obdebex-.";
                }

                ShowClipError("Фрагмент не сохранился", details);
                return false;
            }

            UpdateFileOperationProgress(operationId, 0.94, "Проверяю, что результат открывается…");
            // The temporary file is checked against the expected length and mode before it gets a
            // real name. A file that fails the check is deleted and never committed.
            var verification = await VerifyClipAsync(ffmpeg, tempOutput, durationMs, mode, cancellationToken);
            if (!verification.Success)
            {
                var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
                var details = verification.Error ?? "Новый файл оказался повреждён.";
                if (!temporaryDeleted)
                {
                    details += "\n\nВременный файл не удалось удалить; он оставлен рядом с результатом с меткой .obdebex-.";
                }

                ShowClipError("Проверка результата не пройдена", details);
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var actualBytes = new FileInfo(tempOutput).Length;
            // With a size plan, an encoded file that does not meet the target is discarded instead
            // of saved, and the message reports both sizes.
            if (targetSizePlan is { } exportedPlan
                && !ClipSizeTargeting.IsOutputWithinTarget(actualBytes, exportedPlan))
            {
                var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
                var details = UiLocalization.Format(
                    _settings.Language,
                    "The encoded clip is {0}, exceeding the {1} limit. Increase the target size and try again.",
                    UiLocalization.FormatBytes(actualBytes, _settings.Language),
                    UiLocalization.FormatBytes(exportedPlan.TargetBytes, _settings.Language));
                if (!temporaryDeleted)
                {
                    details += "\n\n" + UiLocalization.Get(_settings.Language, "The temporary file could not be deleted; it remains beside the output with the .obdebex- marker.");
                }

                ShowClipError("Size limit exceeded", details);
                return false;
            }
            // If another file took the chosen name during the encode and replacing was not
            // approved, a new unique name is picked so that file is not overwritten.
            if (File.Exists(output) && !overwriteExisting)
            {
                // Re-check after the potentially long FFmpeg run.
                output = GetUniqueOutputPath(
                    Path.GetDirectoryName(output)!,
                    Path.GetFileName(output));
            }

            UpdateFileOperationProgress(operationId, 0.98, "Безопасно завершаю новый файл…");
            // Cancel is disabled before the commit so the button cannot be pressed while the
            // verified file is moved into place.
            CancelOperationButton.IsEnabled = false;
            // The commit moves the checked temporary file to the final path, replacing an existing
            // file only when overwriteExisting is set.
            await FileOperationSafety.CommitVerifiedOutputAsync(tempOutput, output, overwriteExisting);
            UpdateFileOperationProgress(operationId, 1d, "Готово");
            ShowIndicator(
                ClipExportPresentation.BuildCompletionSummary(
                    _settings.Language,
                    FormatPreciseTime(durationMs),
                    actualBytes),
                3200);
            // The folder opened is the one of the final path, which may differ from the one
            // requested after the unique-name check.
            if (openFolderAfterExport)
            {
                TryOpenExportFolder(Path.GetDirectoryName(output)!);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
            if (temporaryDeleted)
            {
                ShowIndicator("Сохранение фрагмента отменено", 2400);
            }
            else
            {
                ShowUserError(
                    "Операция отменена",
                    "Временный файл не удалось удалить; он оставлен рядом с результатом с меткой .obdebex-.",
                    showDiagnostics: true);
            }
            return false;
        }
        catch (Exception ex)
        {
            var temporaryDeleted = await FileOperationSafety.TryDeleteTemporaryFileAsync(tempOutput);
            var errorText = temporaryDeleted
                ? "Не удалось безопасно завершить сохранение фрагмента."
                : "Не удалось завершить сохранение, а временный файл остался рядом с результатом с меткой .obdebex-.";
            ShowUserError(
                "Не удалось сохранить фрагмент",
                errorText,
                ex,
                "Проверь доступ к папке, блокировку существующего файла и свободное место.");
            return false;
        }
        finally
        {
            // Runs on every exit from the try: the flag is cleared, the start button re-enabled,
            // the A–B controls refreshed and the operation released.
            _clipExportInProgress = false;
            ClipExportStartButton.IsEnabled = true;
            UpdateABUi();
            FinishFileOperation(operationId);
        }
    }
}
