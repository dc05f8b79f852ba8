/*
 * Manages the markers of the current video and exports still frames from it. Marker actions
 * (drawing timeline ticks, jumping, copying, deleting, assigning A/B points, exporting a TXT or
 * CSV list) read the current list through GetCurrentMarkers and write changes back with
 * SaveCurrentMarkers. Frame export has a quick one-frame path and an overlay path. In the overlay
 * path, stored settings fill the controls, UpdateFrameExportUi revalidates them into a plan, and
 * StartFrameExportFromOverlayAsync passes the resulting request to ExportFramesAsync. That method
 * runs FFmpeg into a temporary folder and moves files to their final names only after every frame
 * has succeeded. The paths share _durationMs, _aMs/_bMs, _frameExportInProgress and the
 * active-operation cancellation state.
 */
using Microsoft.Win32;
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GlassVideoPlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every tick from scratch on each call and places each one in proportion to the
        /// video length. For example, with a width of 800 and a duration of 100000 ms, a marker at
        /// 25000 ms lands at 0.25 × 800 = 200, minus half the tick width. Markers without text get
        /// a slim pink tick, and markers with text get a wider, taller blue one.
        /// </summary>
        private void RefreshMarkerTicks()
        {
            // The tick layer may not exist yet, and the method simply does nothing until it does.
            if (MarkerTickLayer == null)
            {
                return;
            }

            // Clearing comes before the duration and width checks, so an unloaded video or a
            // collapsed canvas leaves no stale ticks behind.
            MarkerTickLayer.Children.Clear();
            double width = TimelineCanvas.ActualWidth;
            if (_durationMs <= 0 || width <= 0)
            {
                return;
            }

            // Keeps the layer the same width as the timeline canvas, so left offsets computed from
            // that width line up with it.
            MarkerTickLayer.Width = width;
            foreach (VideoMarker marker in GetCurrentMarkers(false))
            {
                var tick = new Border
                {
                    Width = marker.Text.Length == 0 ? 2 : 3,
                    Height = marker.Text.Length == 0 ? 8 : 11,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(marker.Text.Length == 0
                        ? Color.FromArgb(175, 255, 142, 214)
                        : Color.FromArgb(220, 98, 201, 255))
                };
                // The clamp pins markers beyond the duration to the right edge. Subtracting half
                // the tick width centres the tick on its time, so a 3-wide tick at 200 starts at
                // 198.5.
                Canvas.SetLeft(tick, width * Math.Clamp(marker.TimeMs / _durationMs, 0.0, 1.0) - tick.Width / 2.0);
                Canvas.SetTop(tick, 5);
                MarkerTickLayer.Children.Add(tick);
            }
        }

        /// <summary>
        /// Looks up the marker by id in the current list and seeks to it. Unknown ids and a video
        /// without a known duration are ignored.
        /// </summary>
        private void JumpToMarker(string markerId)
        {
            VideoMarker marker = FindCurrentMarker(markerId);
            if (marker == null || _durationMs <= 0)
            {
                return;
            }

            // Clears the ended flag before the seek, so a jump made after playback finished is not
            // treated as still at the end.
            _ended = false;
            SetPositionMs(marker.TimeMs, true, "Переход к маркеру", false);
            ShowIndicator("Маркер · " + VideoMarkerService.FormatTimestamp(marker.TimeMs), 1350);
        }

        /// <summary>
        /// Copies only the formatted timestamp of one marker, and does nothing when the id is not
        /// found.
        /// </summary>
        private void CopyMarkerTime(string markerId)
        {
            VideoMarker marker = FindCurrentMarker(markerId);
            if (marker != null)
            {
                TryCopyMarkerText(VideoMarkerService.FormatTimestamp(marker.TimeMs), "Таймкод скопирован");
            }
        }

        /// <summary>
        /// Removes every marker whose id matches without regard to case, so duplicate ids all go at
        /// once. Nothing is saved or announced when no marker matched.
        /// </summary>
        private void DeleteMarker(string markerId)
        {
            List<VideoMarker> markers = GetCurrentMarkers(false);
            int removed = markers.RemoveAll(marker => string.Equals(
                marker.Id,
                markerId,
                StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
            {
                return;
            }

            SaveCurrentMarkers(markers);
            ShowIndicator("Маркер удалён", 1350);
        }

        /// <summary>
        /// Available only with pro features. Copies the marker's time into A or B and lets
        /// NormalizeABPoints reconcile the pair. Its return value is not checked here, so the
        /// confirmation below is always shown.
        /// </summary>
        private void SetMarkerAsAB(string markerId, bool pointA)
        {
            if (!AldavelEdition.HasProFeatures)
            {
                return; // FREE: no A-B / loop controls
            }

            VideoMarker marker = FindCurrentMarker(markerId);
            if (marker == null)
            {
                return;
            }

            if (pointA)
            {
                _aMs = marker.TimeMs;
            }
            else
            {
                _bMs = marker.TimeMs;
            }

            NormalizeABPoints(true);
            UpdateMarkerVisibility();
            ShowIndicator("Маркер установлен как " + (pointA ? "A" : "B")
                + " · " + VideoMarkerService.FormatTimestamp(marker.TimeMs), 1350);
        }

        /// <summary>
        /// Copies the whole list as text headed by the video's file name, or by a generic title
        /// when no file is open. An empty list only produces a notice.
        /// </summary>
        private void CopyAllMarkers()
        {
            List<VideoMarker> markers = GetCurrentMarkers(false);
            if (markers.Count == 0)
            {
                ShowIndicator("Список маркеров пуст", 1350);
                return;
            }

            string fileName = _currentFile == null ? "Видео" : Path.GetFileName(_currentFile);
            TryCopyMarkerText(
                VideoMarkerService.ToText(fileName, markers),
                "Список маркеров скопирован");
        }

        /// <summary>
        /// Shared clipboard helper. Clipboard.SetText can throw while another process holds the
        /// clipboard, so failures become a user-facing error instead of an exception.
        /// </summary>
        private void TryCopyMarkerText(string text, string confirmation)
        {
            try
            {
                Clipboard.SetText(text);
                ShowIndicator(confirmation, 1350);
            }
            catch (Exception error)
            {
                ShowUserError(
                    "Не удалось скопировать",
                    "Буфер обмена сейчас недоступен.",
                    error,
                    "Подожди несколько секунд и повтори действие.",
                    false);
            }
        }

        /// <summary>
        /// Only "csv", in any case, selects CSV output. Any other extension string produces the
        /// plain-text format, while the string itself still goes into the suggested file name.
        /// </summary>
        private void ExportMarkers(string extension)
        {
            if (_currentFile == null)
            {
                ShowIndicator("Сначала открой видео", 1350);
                return;
            }

            List<VideoMarker> markers = GetCurrentMarkers(false);
            if (markers.Count == 0)
            {
                ShowIndicator("Список маркеров пуст", 1350);
                return;
            }

            bool csv = string.Equals(extension, "csv", StringComparison.OrdinalIgnoreCase);
            // The dialog opens in the video's folder when it exists and in Documents otherwise.
            // The default name is the video name plus "_markers.", so "clip.mp4" becomes
            // "clip_markers.csv" after SanitizeFileName.
            var dialog = new SaveFileDialog
            {
                Title = UiLocalization.Translate(csv ? "Экспорт маркеров CSV" : "Экспорт маркеров TXT", _settings.Language),
                Filter = csv ? "CSV|*.csv" : Localized("Text file|*.txt", "Текстовый файл|*.txt"),
                DefaultExt = csv ? ".csv" : ".txt",
                AddExtension = true,
                InitialDirectory = Directory.Exists(Path.GetDirectoryName(_currentFile))
                    ? Path.GetDirectoryName(_currentFile)
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FileName = SanitizeFileName(Path.GetFileNameWithoutExtension(_currentFile) + "_markers." + extension)
            };
            // A cancelled or closed dialog returns silently without writing anything.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                string content = csv
                    ? VideoMarkerService.ToCsv(markers)
                    : VideoMarkerService.ToText(Path.GetFileName(_currentFile), markers);
                // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet programs
                // read the Cyrillic text of the export as UTF-8.
                File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
                ShowIndicator("Маркеры экспортированы · " + Path.GetFileName(dialog.FileName), 2600);
            }
            catch (Exception error)
            {
                ShowUserError(
                    "Маркеры не экспортированы",
                    "Не удалось записать список маркеров.",
                    error,
                    "Выбери другую папку или проверь права доступа.",
                    false);
            }
        }

        /// <summary>
        /// Takes A from the current playback position; it needs pro features and a known duration.
        /// NormalizeABPoints returns true when it has already shown its own notice about an
        /// adjustment, and in that case the plain "A =" indicator is skipped to avoid a second
        /// message.
        /// </summary>
        private void SetAPoint()
        {
            if (!AldavelEdition.HasProFeatures || _durationMs <= 0) return; // FREE
            _aMs = CurrentMs;
            bool adjustmentAnnounced = NormalizeABPoints(true);
            UpdateMarkerVisibility();
            if (!adjustmentAnnounced)
            {
                ShowIndicator("A = " + FormatPreciseTime(_aMs), 1350);
            }
        }

        /// <summary>
        /// Mirror of SetAPoint for B, with the same rule for suppressing the duplicate indicator.
        /// </summary>
        private void SetBPoint()
        {
            if (!AldavelEdition.HasProFeatures || _durationMs <= 0) return; // FREE
            _bMs = CurrentMs;
            bool adjustmentAnnounced = NormalizeABPoints(true);
            UpdateMarkerVisibility();
            if (!adjustmentAnnounced)
            {
                ShowIndicator("B = " + FormatPreciseTime(_bMs), 1350);
            }
        }

        /// <summary>
        /// One-click screenshot that bypasses the overlay. The frame at the current position is
        /// saved with the quick-screenshot format and flags, plus the naming template and folder
        /// from the frame export settings. An unrecognised stored format name, matched without
        /// regard to case, falls back to JPEG.
        /// </summary>
        private async void SaveScreenshot()
        {
            if (!TryGetAccessibleCurrentFile("Сохранение кадра", out string input)
                || _durationMs <= 0)
            {
                return;
            }

            FrameExportSettings exportSettings = _settings.FrameExport;
            QuickScreenshotSettings quickSettings = _settings.QuickScreenshot;
            FrameImageFormat format = Enum.TryParse(quickSettings.Format, true, out FrameImageFormat parsedFormat)
                ? parsedFormat
                : FrameImageFormat.Jpeg;
            // Current mode with useAB false yields a single timestamp at CurrentMs. The interval
            // and count values are passed only because the planner's signature requires them.
            if (!FrameExportService.TryCreatePlan(
                FrameExportMode.Current,
                CurrentMs,
                _durationMs,
                false,
                _aMs,
                _bMs,
                exportSettings.IntervalSeconds,
                exportSettings.Count,
                out FrameExportPlan plan,
                out string error)
                || plan == null)
            {
                // When planning fails, the planner's own error text is shown to the user.
                ShowUserError("Кадр не сохранился", error, null, null, true);
                return;
            }

            // Mixes two settings groups: the template and column count come from FrameExport,
            // while the timecode, frame-number and open-folder flags come from QuickScreenshot.
            var request = new FrameExportRequest(
                plan,
                format,
                GetSavedFrameExportFolder(input),
                exportSettings.NameTemplate,
                quickSettings.AddTimecode,
                quickSettings.AddFrameNumber,
                exportSettings.ContactColumns,
                quickSettings.OpenFolderAfterExport);
            // The success flag is not needed here, because ExportFramesAsync reports both success
            // and failure itself.
            await ExportFramesAsync(request);
        }

        /// <summary>
        /// Acts as a toggle: a second call closes the overlay. Opening needs pro access, an
        /// accessible file, a known duration and no other running file operation, checked in that
        /// order.
        /// </summary>
        private void OpenFrameExportOverlay()
        {
            if (!EnsureProAccess())
            {
                return;
            }

            if (FrameExportOverlay.Visibility == Visibility.Visible)
            {
                CloseFrameExportOverlay();
                return;
            }

            if (!TryGetAccessibleCurrentFile("Экспорт кадров", out string input))
            {
                return;
            }
            if (_durationMs <= 0)
            {
                return;
            }
            // Only one file operation may run at a time, so the title of the running one is shown
            // instead.
            if (_activeOperationCancellation != null)
            {
                ShowIndicator("Сначала заверши: " + _activeOperationTitle, 2400);
                return;
            }

            FrameExportSettings settings = _settings.FrameExport;
            // While this flag is set, UpdateFrameExportUi returns at once. This prevents any
            // validation against a half-populated form while the stored settings are written into
            // the controls.
            _applyingFrameExportUi = true;
            FrameExportFolderTextBox.Text = GetSavedFrameExportFolder(input);
            FrameExportTemplateTextBox.Text = settings.NameTemplate;
            // Stored names are matched without regard to case. If a name matches no option, no
            // radio button is checked, and the selection readers fall back to PNG and Current.
            FrameExportPngRadio.IsChecked = string.Equals(settings.Format, "Png", StringComparison.OrdinalIgnoreCase);
            FrameExportJpegRadio.IsChecked = string.Equals(settings.Format, "Jpeg", StringComparison.OrdinalIgnoreCase);
            FrameExportWebPRadio.IsChecked = string.Equals(settings.Format, "WebP", StringComparison.OrdinalIgnoreCase);
            FrameExportCurrentRadio.IsChecked = string.Equals(settings.Mode, "Current", StringComparison.OrdinalIgnoreCase);
            FrameExportIntervalRadio.IsChecked = string.Equals(settings.Mode, "Interval", StringComparison.OrdinalIgnoreCase);
            FrameExportCountRadio.IsChecked = string.Equals(settings.Mode, "EvenlyDistributed", StringComparison.OrdinalIgnoreCase);
            FrameExportContactRadio.IsChecked = string.Equals(settings.Mode, "ContactSheet", StringComparison.OrdinalIgnoreCase);
            // Invariant culture with "0.###" keeps up to three decimals, so 2.5 shows as "2.5" and
            // 10 as "10", and the box parses back reliably.
            FrameExportIntervalTextBox.Text = settings.IntervalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            FrameExportCountTextBox.Text = settings.Count.ToString(CultureInfo.InvariantCulture);
            FrameExportColumnsTextBox.Text = settings.ContactColumns.ToString(CultureInfo.InvariantCulture);
            // The A-B option is restored only when it was saved and an A-B range currently exists.
            FrameExportUseABCheckBox.IsChecked = settings.UseAbRange && HasABRange;
            FrameExportTimecodeCheckBox.IsChecked = settings.AddTimecode;
            FrameExportFrameNumberCheckBox.IsChecked = settings.AddFrameNumber;
            FrameExportOpenFolderCheckBox.IsChecked = settings.OpenFolderAfterExport;
            _applyingFrameExportUi = false;

            // Closes every other overlay and pending key-binding capture, so the frame export
            // panel is the only dialog open.
            _hardInterfaceHidden = false;
            HideCommandPalette();
            HideMarkerOverlay();
            FileInfoOverlay.Visibility = Visibility.Collapsed;
            CancelMediaInfoLoad();
            HelpOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.Visibility = Visibility.Collapsed;
            SubtitleOverlay.Visibility = Visibility.Collapsed;
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            CancelBindingCapture();
            CancelPendingBindingConflict();
            FrameExportOverlay.Visibility = Visibility.Visible;
            // Validates once after the flag is cleared, so the estimate and start button reflect
            // the restored settings.
            UpdateFrameExportUi();
            ShowControls(true, true);
            UpdateControlVisibilityByMode(true);
        }

        /// <summary>
        /// Refuses to close while an export runs, keeping the progress context visible. Otherwise
        /// it returns focus to the window.
        /// </summary>
        private void CloseFrameExportOverlay()
        {
            if (_frameExportInProgress)
            {
                return;
            }

            FrameExportOverlay.Visibility = Visibility.Collapsed;
            Focus();
            UpdateControlVisibilityByMode(true);
        }

        /// <summary>
        /// Shows only the inputs the chosen mode uses, then rebuilds the request to show either a
        /// size estimate or the first validation error. It also enables the start button only when
        /// the request is valid and nothing else is running.
        /// </summary>
        private void UpdateFrameExportUi()
        {
            if (_applyingFrameExportUi || FrameExportEstimateText == null)
            {
                return;
            }

            FrameExportMode mode = GetSelectedFrameExportMode();
            FrameExportIntervalPanel.Visibility = mode == FrameExportMode.Interval
                ? Visibility.Visible
                : Visibility.Collapsed;
            FrameExportCountPanel.Visibility = mode is FrameExportMode.EvenlyDistributed or FrameExportMode.ContactSheet
                ? Visibility.Visible
                : Visibility.Collapsed;
            FrameExportColumnsPanel.Visibility = mode == FrameExportMode.ContactSheet
                ? Visibility.Visible
                : Visibility.Collapsed;
            // A-B range only applies to multi-frame modes when a range exists. A disabled box is
            // also unchecked, so a hidden stale tick cannot change the plan.
            FrameExportUseABCheckBox.IsEnabled = mode != FrameExportMode.Current && HasABRange;
            if (!FrameExportUseABCheckBox.IsEnabled)
            {
                FrameExportUseABCheckBox.IsChecked = false;
            }

            if (TryReadFrameExportRequestFromUi(out FrameExportRequest request, out string error)
                && request != null)
            {
                FrameExportPlan plan = request.Plan;
                // A single frame shows one timecode, and every other mode shows a start–end span.
                string range = plan.Mode == FrameExportMode.Current
                    ? FrameExportService.FormatDisplayTimecode(plan.StartMs)
                    : FrameExportService.FormatDisplayTimecode(plan.StartMs)
                      + " — "
                      + FrameExportService.FormatDisplayTimecode(plan.EndMs);
                // Contact sheets report the number of decoded frames and one output image. Other
                // modes report the plan's output file count.
                FrameExportEstimateText.Text = plan.IsContactSheet
                    ? UiLocalization.Format(_settings.Language, "{0} frames will be decoded · 1 contact sheet will be created · {1}",
                        plan.TimestampsMs.Count,
                        range)
                    : UiLocalization.Format(_settings.Language, "Files to create: {0} · {1}",
                        plan.OutputFileCount,
                        range);
                FrameExportValidationText.Visibility = Visibility.Collapsed;
                FrameExportValidationText.Text = string.Empty;
                // Even a valid request cannot start while an export or another file operation is
                // active.
                FrameExportStartButton.IsEnabled = !_frameExportInProgress
                    && _activeOperationCancellation == null;
            }
            else
            {
                FrameExportEstimateText.Text = UiLocalization.Translate("Check the export settings", _settings.Language);
                FrameExportValidationText.Text = UiLocalization.Translate(error, _settings.Language);
                FrameExportValidationText.Visibility = Visibility.Visible;
                FrameExportStartButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads and validates the overlay controls in a fixed order and returns at the first
        /// failure with a Russian message, which callers translate or show. Fields the selected
        /// mode does not use are not parsed; stored defaults are used instead.
        /// </summary>
        private bool TryReadFrameExportRequestFromUi(
            out FrameExportRequest request,
            out string error)
        {
            request = null;
            error = string.Empty;
            if (_currentFile == null || _durationMs <= 0)
            {
                error = "Сначала дождись открытия видео.";
                return false;
            }

            FrameExportMode mode = GetSelectedFrameExportMode();
            FrameImageFormat format = GetSelectedFrameImageFormat();
            // The stored interval is kept unless Interval mode is selected, so bad text in the
            // hidden interval box cannot block other modes.
            double intervalSeconds = _settings.FrameExport.IntervalSeconds;
            if (mode == FrameExportMode.Interval
                && !TryParseFlexibleDouble(FrameExportIntervalTextBox.Text, out intervalSeconds))
            {
                error = "Интервал должен быть числом в секундах.";
                return false;
            }

            // Modes without a count use 1. The count field is parsed with invariant culture after
            // trimming.
            int count = 1;
            if ((mode == FrameExportMode.EvenlyDistributed || mode == FrameExportMode.ContactSheet)
                && !int.TryParse(FrameExportCountTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                error = "Количество кадров должно быть целым числом.";
                return false;
            }

            // Columns must lie in 1–10, but only contact sheets check them. Other modes pass the
            // stored value through unchanged.
            int columns = _settings.FrameExport.ContactColumns;
            if (mode == FrameExportMode.ContactSheet
                && (!int.TryParse(FrameExportColumnsTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out columns)
                || columns < 1
                || columns > 10))
            {
                error = "Количество столбцов должно быть от 1 до 10.";
                return false;
            }

            // Range, interval and count limits are left to the planner, whose error text passes
            // straight out through error.
            if (!FrameExportService.TryCreatePlan(
                mode,
                CurrentMs,
                _durationMs,
                FrameExportUseABCheckBox.IsChecked == true,
                _aMs,
                _bMs,
                intervalSeconds,
                count,
                out FrameExportPlan plan,
                out error)
                || plan == null)
            {
                return false;
            }

            // Only emptiness is checked here. Whether the folder can actually be created or
            // written is checked by ExportFramesAsync.
            string directory = FrameExportFolderTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(directory))
            {
                error = "Выбери папку для кадров.";
                return false;
            }
            string template = FrameExportTemplateTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(template))
            {
                error = "Укажи шаблон имени файла.";
                return false;
            }

            request = new FrameExportRequest(
                plan,
                format,
                directory,
                template,
                FrameExportTimecodeCheckBox.IsChecked == true,
                FrameExportFrameNumberCheckBox.IsChecked == true,
                columns,
                FrameExportOpenFolderCheckBox.IsChecked == true);
            return true;
        }

        /// <summary>
        /// Checks the radio buttons in a fixed order and treats "none checked" as Current.
        /// </summary>
        private FrameExportMode GetSelectedFrameExportMode()
        {
            if (FrameExportIntervalRadio.IsChecked == true)
            {
                return FrameExportMode.Interval;
            }
            if (FrameExportCountRadio.IsChecked == true)
            {
                return FrameExportMode.EvenlyDistributed;
            }
            if (FrameExportContactRadio.IsChecked == true)
            {
                return FrameExportMode.ContactSheet;
            }
            return FrameExportMode.Current;
        }

        /// <summary>
        /// PNG is the default when neither JPEG nor WebP is checked.
        /// </summary>
        private FrameImageFormat GetSelectedFrameImageFormat()
        {
            if (FrameExportJpegRadio.IsChecked == true)
            {
                return FrameImageFormat.Jpeg;
            }
            if (FrameExportWebPRadio.IsChecked == true)
            {
                return FrameImageFormat.WebP;
            }
            return FrameImageFormat.Png;
        }

        /// <summary>
        /// Accepts a comma as the decimal separator, so "2,5" parses as 2.5. Text with both
        /// separators, such as "1,000.5", becomes "1.000.5" and fails. IsFinite rejects "NaN" and
        /// "Infinity", which NumberStyles.Float would otherwise accept.
        /// </summary>
        private static bool TryParseFlexibleDouble(string text, out double value)
        {
            return double.TryParse(
                       text.Trim().Replace(',', '.'),
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                   && double.IsFinite(value);
        }

        /// <summary>
        /// Copies the request back into persisted settings. Interval and count are re-read from
        /// their text boxes, so values typed in panels hidden for the current mode are kept too.
        /// Unparseable text leaves the previously stored value in place.
        /// </summary>
        private void SaveFrameExportSettings(FrameExportRequest request)
        {
            _settings.FrameExport.Folder = request.Folder;
            _settings.FrameExport.Format = request.Format.ToString();
            _settings.FrameExport.Mode = request.Plan.Mode.ToString();
            _settings.FrameExport.NameTemplate = request.NameTemplate;
            if (TryParseFlexibleDouble(FrameExportIntervalTextBox.Text, out double interval))
            {
                _settings.FrameExport.IntervalSeconds = interval;
            }
            if (int.TryParse(FrameExportCountTextBox.Text, out int count))
            {
                _settings.FrameExport.Count = count;
            }
            _settings.FrameExport.ContactColumns = request.ContactColumns;
            _settings.FrameExport.UseAbRange = FrameExportUseABCheckBox.IsChecked == true;
            _settings.FrameExport.AddTimecode = request.AddTimecode;
            _settings.FrameExport.AddFrameNumber = request.AddFrameNumber;
            _settings.FrameExport.OpenFolderAfterExport = request.OpenFolderAfterExport;
            SavePlayerSettings();
        }

        /// <summary>
        /// Settings are saved before the export starts, so they persist even when the export fails
        /// or is cancelled. The overlay closes only on success, keeping the form open for another
        /// try.
        /// </summary>
        private async Task StartFrameExportFromOverlayAsync()
        {
            if (!TryReadFrameExportRequestFromUi(out FrameExportRequest request, out string error)
                || request == null)
            {
                ShowUserError("Экспорт не начат", error, null, null, true);
                // Refreshes the overlay so the same error also appears inline and the start button
                // reflects it.
                UpdateFrameExportUi();
                return;
            }

            SaveFrameExportSettings(request);
            if (await ExportFramesAsync(request))
            {
                FrameExportOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns true only when every planned file reached the output folder. Frames are first
        /// extracted into a temporary subfolder and renamed into place at the end. A failure during
        /// extraction therefore leaves the output folder as it was; files already moved are
        /// reported by count.
        /// </summary>
        private async Task<bool> ExportFramesAsync(FrameExportRequest request)
        {
            if (!TryGetAccessibleCurrentFile("Экспорт кадров", out string input))
            {
                return false;
            }
            string ffmpeg = ResolveFfmpegPath();
            if (ffmpeg == null)
            {
                ShowUserError(
                    "FFmpeg не найден",
                    "Для экспорта кадров нужен FFmpeg.",
                    null,
                    "Добавь ffmpeg.exe в PATH, положи рядом с ObdeBex.exe или в подпапку ffmpeg.",
                    false);
                return false;
            }

            // Prepares the output directory and returns its resolved path, which is used from here
            // on instead of the raw text from the request.
            if (!FileOperationSafety.TryPrepareOutputDirectory(request.Folder, out string folder, out string folderError))
            {
                ShowUserError("Папка кадров недоступна", folderError, null, null, true);
                return false;
            }
            // The video size is used only for the disk-space estimate. If the player throws,
            // 1920×1080 is assumed.
            int width;
            int height;
            try
            {
                width = Math.Max(1, _player.VideoWidth);
                height = Math.Max(1, _player.VideoHeight);
            }
            catch
            {
                width = 1920;
                height = 1080;
            }
            long requiredBytes = FrameExportService.EstimateRequiredBytes(request.Plan, width, height, request.Format);
            // The free-space check goes through a probe file path inside the target folder, so it
            // measures the volume the files will be written to.
            if (!FileOperationSafety.HasEnoughSpace(Path.Combine(folder, "obdebex-frame-export.tmp"), requiredBytes, 0, out string spaceError))
            {
                ShowUserError("Недостаточно места", spaceError, null, null, true);
                return false;
            }

            string title = request.Plan.IsContactSheet ? "Контактный лист" : "Экспорт кадров";
            // Registers a cancellable file operation with the frame count and estimated size as
            // its description. If registration is refused, nothing has been written yet, so the
            // method simply returns false.
            if (!TryBeginFileOperation(
                    title,
                    UiLocalization.Format(_settings.Language, "Frames: {0} · estimated space up to {1}",
                        request.Plan.TimestampsMs.Count.ToString("N0", CultureInfo.GetCultureInfo(UiLocalization.Normalize(_settings.Language))),
                        UiLocalization.FormatBytes(requiredBytes, _settings.Language)),
                    out int operationId,
                    out CancellationToken cancellationToken))
            {
                return false;
            }

            _frameExportInProgress = true;
            FrameExportStartButton.IsEnabled = false;
            // The temporary folder sits inside the output folder with a GUID-based name. This
            // keeps the final File.Move on the same volume and cannot clash with the user's files.
            string tempDirectory = Path.Combine(folder, $".obdebex-frames-{Guid.NewGuid():N}");
            var finalized = new List<string>();
            try
            {
                Directory.CreateDirectory(tempDirectory);
                UpdateFileOperationStage(operationId, "Проверяю цветовое пространство…", true);
                string ffprobe = ResolveFfprobePath(ffmpeg);
                // A known frame rate is preferred. Otherwise it is probed with ffprobe when
                // available, and it may stay null; it is used only for file naming.
                double? fps = GetKnownFrameRate(input);
                if (!fps.HasValue && ffprobe != null)
                {
                    fps = (await MediaInfoService.LoadAsync(input, ffprobe, _durationMs, width, height, cancellationToken)).Fps;
                }
                // HDR sources are tone-mapped during extraction; the success message then mentions
                // HDR → SDR.
                bool toneMapHdr = await DetectHdrCachedAsync(ffmpeg, ffprobe, input, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Contact sheets always extract PNG frames, because they are loaded as thumbnails
                // and composited. The requested format is applied only to the finished sheet.
                FrameImageFormat extractionFormat = request.Plan.IsContactSheet
                    ? FrameImageFormat.Png
                    : request.Format;
                var contactFrames = request.Plan.IsContactSheet
                    ? new List<ContactSheetFrame>(request.Plan.TimestampsMs.Count)
                    : null;
                var pendingFiles = new List<(string Path, string FileName)>();

                for (int index = 0; index < request.Plan.TimestampsMs.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    double timeMs = request.Plan.TimestampsMs[index];
                    // Extraction fills progress from 0 to 0.84, leaving the rest for assembly and
                    // finishing. With 10 frames, the sixth frame (index 5) reports 5 / 10 × 0.84 =
                    // 0.42.
                    UpdateFileOperationProgress(
                        operationId,
                        index / (double)Math.Max(1, request.Plan.TimestampsMs.Count) * 0.84,
                        $"Кадр {index + 1:N0} из {request.Plan.TimestampsMs.Count:N0} · {FrameExportService.FormatDisplayTimecode(timeMs)}");
                    // Temporary names are numbered from 1 with six digits, for example
                    // frame-000001.png, so they never collide inside the folder.
                    string tempPath = Path.Combine(
                        tempDirectory,
                        $"frame-{(index + 1):D6}{FrameExportService.GetExtension(extractionFormat)}");
                    FrameFileExportResult result = await FrameCaptureService.ExportFrameToFileAsync(
                        ffmpeg,
                        input,
                        TimeSpan.FromMilliseconds(timeMs),
                        tempPath,
                        extractionFormat,
                        toneMapHdr,
                        cancellationToken);
                    // An FFmpeg run that stopped because of cancellation is turned into the same
                    // exception as a token cancellation, so both end in the cancel handler.
                    if (result.Cancelled)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                    if (!result.Success)
                    {
                        throw new InvalidOperationException(BuildFriendlyFrameExportError(result.Error, extractionFormat));
                    }

                    // For a contact sheet, only a 360-pixel thumbnail is kept in memory, and the
                    // full-size temporary frame is deleted at once.
                    if (contactFrames != null)
                    {
                        contactFrames.Add(new ContactSheetFrame(
                            FrameExportService.LoadThumbnail(tempPath, 360),
                            timeMs));
                        File.Delete(tempPath);
                        continue;
                    }

                    // The final name is computed now, but the file stays in the temporary folder
                    // until every frame has succeeded.
                    string fileName = FrameExportService.BuildOutputFileName(
                        request.NameTemplate,
                        Path.GetFileNameWithoutExtension(input),
                        index,
                        request.Plan.TimestampsMs.Count,
                        timeMs,
                        fps,
                        request.Format,
                        request.AddTimecode,
                        request.AddFrameNumber,
                        false);
                    pendingFiles.Add((tempPath, fileName));
                }

                // Builds one grid image captioned with the source name and frame count, saves it
                // as PNG, and converts it with FFmpeg when another format was requested.
                if (contactFrames != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    UpdateFileOperationProgress(operationId, 0.86, "Собираю сетку и подписи таймкодов…");
                    BitmapSource sheet = FrameExportService.CreateContactSheet(
                        contactFrames,
                        request.ContactColumns,
                        $"{Path.GetFileName(input)} · {contactFrames.Count:N0} кадров");
                    string pngPath = Path.Combine(tempDirectory, "contact-sheet.png");
                    FrameExportService.SaveBitmapAsPng(sheet, pngPath);
                    string tempPath = pngPath;
                    if (request.Format != FrameImageFormat.Png)
                    {
                        tempPath = Path.Combine(
                            tempDirectory,
                            "contact-sheet" + FrameExportService.GetExtension(request.Format));
                        FrameFileExportResult result = await FrameCaptureService.ConvertPngAsync(
                            ffmpeg,
                            pngPath,
                            tempPath,
                            request.Format,
                            cancellationToken);
                        if (result.Cancelled)
                        {
                            throw new OperationCanceledException(cancellationToken);
                        }
                        if (!result.Success)
                        {
                            throw new InvalidOperationException(BuildFriendlyFrameExportError(result.Error, request.Format));
                        }
                    }
                    // The sheet counts as a single output: index 0 of 1, named after the plan's
                    // start time, with the last argument set to true.
                    string fileName = FrameExportService.BuildOutputFileName(
                        request.NameTemplate,
                        Path.GetFileNameWithoutExtension(input),
                        0,
                        1,
                        request.Plan.StartMs,
                        fps,
                        request.Format,
                        request.AddTimecode,
                        request.AddFrameNumber,
                        true);
                    pendingFiles.Add((tempPath, fileName));
                }

                // This is the last cancellation point. The cancel button is then disabled, so the
                // renames run to the end once they start.
                cancellationToken.ThrowIfCancellationRequested();
                CancelOperationButton.IsEnabled = false;
                UpdateFileOperationProgress(operationId, 0.94, "Безопасно завершаю файлы…");
                int renamed = 0;
                foreach (var pending in pendingFiles)
                {
                    string preferredPath = Path.Combine(folder, pending.FileName);
                    // When the preferred name is already taken, a free alternative is used. The
                    // comparison ignores case, as Windows paths do, and each such file is counted
                    // as renamed for the summary.
                    string outputPath = GetUniqueOutputPath(folder, pending.FileName);
                    if (!string.Equals(preferredPath, outputPath, StringComparison.OrdinalIgnoreCase))
                    {
                        renamed++;
                    }
                    File.Move(pending.Path, outputPath);
                    finalized.Add(outputPath);
                }

                // The summary adds an HDR note and a renamed-file count only when they apply.
                UpdateFileOperationProgress(operationId, 1.0, "Готово");
                string hdrText = toneMapHdr ? " · HDR → SDR" : string.Empty;
                string renamedText = renamed > 0
                    ? UiLocalization.Format(_settings.Language, " · new names: {0}", renamed)
                    : string.Empty;
                ShowIndicator(
                    UiLocalization.Format(_settings.Language, "Done · files: {0}", finalized.Count.ToString("N0", CultureInfo.GetCultureInfo(UiLocalization.Normalize(_settings.Language))))
                    + hdrText + renamedText,
                    3200);
                // Opens the output folder only when the request asks for it, and only after a
                // complete export.
                if (request.OpenFolderAfterExport)
                {
                    TryOpenExportFolder(folder);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                ShowIndicator(finalized.Count == 0
                    ? "Экспорт кадров отменён"
                    : $"Экспорт отменён · уже сохранено: {finalized.Count:N0}",
                    2600);
                return false;
            }
            catch (Exception error)
            {
                string message = finalized.Count > 0
                    ? UiLocalization.Format(_settings.Language, "Could not complete the export. Files already saved: {0}.", finalized.Count)
                    : UiLocalization.Get(_settings.Language, "Could not complete the export.");
                ShowUserError(
                    "Кадры не экспортированы полностью",
                    message,
                    error,
                    "Проверь формат, свободное место и доступ к папке. Существующие файлы не изменялись.",
                    true);
                return false;
            }
            finally
            {
                // Always removes the temporary folder, including leftover frames. It then clears
                // the in-progress flag and ends the file operation; UpdateFrameExportUi runs last
                // so the start button is recomputed from the final state.
                await TryDeleteFrameExportTemporaryDirectoryAsync(tempDirectory);
                _frameExportInProgress = false;
                FrameExportStartButton.IsEnabled = true;
                FinishFileOperation(operationId);
                UpdateFrameExportUi();
            }
        }
    }
}
