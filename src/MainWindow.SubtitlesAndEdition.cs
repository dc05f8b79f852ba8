/*
 * Drives subtitle commands and edition gating for the main window. Toggling, cycling, delay
 * changes, opening an SRT and the sidecar search all change subtitle state, save it through
 * _settings and SavePlayerSettings, then refresh with UpdateSubtitleUi and UpdateSubtitleDisplay.
 * Track loads go through LoadSubtitleTrackAsync. UpdateSubtitleDisplay chooses a playback position
 * and shifts it by the delay before it looks up cue text. The media-end handler either restarts
 * playback (during warm-up or when looping) or records the end. The edition code hides pro-only UI
 * and gates actions behind EnsureProAccess, which can offer a purchase page.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MF = System.Windows.Forms.Integration;
using Microsoft.Win32.SafeHandles;
using LibVLCSharp.Shared;
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer
{
	public partial class MainWindow : Window
    {
        private void ToggleSubtitles()
        {
            // Without a loaded document there is nothing to toggle. The overlay is opened instead,
            // and only when it is hidden, because ToggleSubtitleOverlay flips its state.
            if (_subtitleDocument is null)
            {
                if (SubtitleOverlay.Visibility != Visibility.Visible) ToggleSubtitleOverlay();
                ShowIndicator(Localized("Choose an SRT or embedded track", "Выбери SRT или встроенную дорожку"), 2200);
                return;
            }
            // The new state is saved at once, so it persists across restarts.
            _subtitlesEnabled = !_subtitlesEnabled;
            _settings.Subtitles.Enabled = _subtitlesEnabled;
            SavePlayerSettings();
            UpdateSubtitleUi(); UpdateSubtitleDisplay();
            ShowIndicator(_subtitlesEnabled ? Localized("Subtitles enabled", "Субтитры включены") : Localized("Subtitles disabled", "Субтитры выключены"), 1350);
        }

        private void CycleSubtitleTrack(int direction)
        {
            // Only supported tracks take part in cycling. Unsupported entries stay listed but are
            // skipped.
            var supported = _subtitleTracks.Where(track => track.IsSupported).ToList();
            if (supported.Count == 0)
            {
                if (SubtitleOverlay.Visibility != Visibility.Visible) ToggleSubtitleOverlay();
                ShowIndicator(Localized("Tracks have not been found yet · an SRT can be opened", "Дорожки ещё не найдены · можно открыть SRT"), 2200);
                return;
            }
            if (!_subtitlesEnabled || _activeSubtitleTrackId is null)
            {
                // Entering from the off state starts at the first track going forward or at the
                // last going back. The load runs in the background and is not awaited.
                _ = LoadSubtitleTrackAsync(direction < 0 ? supported[^1] : supported[0], switchTrack: true, enableAfterLoad: true);
                return;
            }
            int index = supported.FindIndex(track => string.Equals(track.Id, _activeSubtitleTrackId, StringComparison.OrdinalIgnoreCase));
            // The active id is not among the supported tracks, so cycling restarts at the first
            // one.
            if (index < 0) { _ = LoadSubtitleTrackAsync(supported[0], switchTrack: true, enableAfterLoad: true); return; }
            // Math.Sign turns any magnitude into one step. A direction of 0 gives next == index
            // and reloads the current track.
            int next = index + Math.Sign(direction);
            // Stepping past either end turns subtitles off instead of wrapping. For example, with
            // 3 tracks and index 2 active, +1 gives next = 3, which disables them. The next +1
            // then takes the off branch above and loads index 0.
            if (next < 0 || next >= supported.Count)
            {
                _subtitlesEnabled = false; _settings.Subtitles.Enabled = false; SavePlayerSettings();
                UpdateSubtitleUi(); UpdateSubtitleDisplay(); ShowIndicator(Localized("Subtitles disabled", "Субтитры выключены"), 1350);
            }
            else _ = LoadSubtitleTrackAsync(supported[next], switchTrack: true, enableAfterLoad: true);
        }

        private void AdjustSubtitleDelay(double deltaMs)
        {
            // The delay is clamped to ±60 s. For example, 59 900 + 500 gives 60 000.
            _subtitleDelayMs = Math.Clamp(_subtitleDelayMs + deltaMs, -60_000, 60_000);
            _settings.Subtitles.DelayMs = _subtitleDelayMs; SavePlayerSettings();
            UpdateSubtitleUi(); UpdateSubtitleDisplay();
            ShowIndicator(_subtitleDelayMs > 0 ? Localized($"Subtitles later by {_subtitleDelayMs:0} ms", $"Субтитры позже на {_subtitleDelayMs:0} мс") : _subtitleDelayMs < 0 ? Localized($"Subtitles earlier by {Math.Abs(_subtitleDelayMs):0} ms", $"Субтитры раньше на {Math.Abs(_subtitleDelayMs):0} мс") : Localized("Subtitle delay reset", "Задержка субтитров сброшена"), 1350);
        }

        private void UpdateSubtitleDisplay()
        {
            // Subtitles are hidden while disabled, with no document or video, or while startup
            // presentation is pending. _lastSubtitleText is reset only when set, which avoids
            // needless Text writes.
            if (!_subtitlesEnabled || _subtitleDocument is null || _currentFile is null || _startupPresentationPending)
            {
                if (_lastSubtitleText is not null) { _lastSubtitleText = null; SubtitleDisplayText.Text = string.Empty; }
                SubtitleDisplayBorder.Visibility = Visibility.Collapsed;
                return;
            }
            // The position comes from the scrub target during a timeline drag. Failing that, it is
            // a pending positive resume target. Otherwise it is the player clock, floored at 0.
            double positionMs = _timelineScrubActive ? _pendingTimelineScrubMs
                : _resumeSeekPending && _resumeTargetMs > 0 ? _resumeTargetMs
                : Math.Max(0, CurrentMs);
            // The delay is subtracted, so a positive delay shows cues later. At position 10 000
            // with a delay of 500, the cue at 9 500 is shown.
            string text = _subtitleDocument.GetTextAt(positionMs - _subtitleDelayMs);
            // Empty or whitespace text hides the border and clears the cache, so the next
            // non-empty cue is always written.
            if (string.IsNullOrWhiteSpace(text)) { _lastSubtitleText = null; SubtitleDisplayText.Text = string.Empty; SubtitleDisplayBorder.Visibility = Visibility.Collapsed; return; }
            // Text is assigned only when it changes by ordinal comparison, which spares redundant
            // layout updates on each tick.
            if (!string.Equals(_lastSubtitleText, text, StringComparison.Ordinal)) { _lastSubtitleText = text; SubtitleDisplayText.Text = text; }
            SubtitleDisplayBorder.Visibility = Visibility.Visible;
        }

        private async void OpenSubtitleFile()
        {
            // A subtitle needs an open video. The dialog below starts in that video's folder.
            if (_currentFile is null) { ShowIndicator("Сначала открой видео", 1350); return; }
            var dialog = new OpenFileDialog
            {
                Title = UiLocalization.Translate("Open subtitles", _settings.Language),
                Filter = Localized("SubRip subtitles|*.srt|All files|*.*", "Субтитры SubRip|*.srt|Все файлы|*.*"),
                Multiselect = false,
                InitialDirectory = Path.GetDirectoryName(_currentFile)
            };
            if (dialog.ShowDialog(this) != true) return;
            await AddAndLoadExternalSubtitleAsync(dialog.FileName);
        }

        private async Task AddAndLoadExternalSubtitleAsync(string file)
        {
            string fullPath;
            // GetFullPath throws on malformed paths. Any such exception ends the call with a
            // message.
            try { fullPath = Path.GetFullPath(file); }
            catch { ShowIndicator("Некорректный путь к SRT", 2200); return; }
            // The id is "external:" plus the full path. Matching is case-insensitive, so reopening
            // the same file reuses the listed entry rather than adding a duplicate. New entries go
            // to the front of the list.
            SubtitleTrackOption track = new("external:" + fullPath, "SRT · " + Path.GetFileName(fullPath), SubtitleSourceKind.Manual, fullPath);
            int existingIndex = _subtitleTracks.FindIndex(existing => string.Equals(existing.Id, track.Id, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0) track = _subtitleTracks[existingIndex];
            else _subtitleTracks.Insert(0, track);
            await LoadSubtitleTrackAsync(track, switchTrack: true, enableAfterLoad: true);
        }

        private async void FindAndSelectSidecarSubtitle()
        {
            // The file is captured before the await. If another video is opened during the
            // background search, the stale result is dropped.
            string? file = _currentFile;
            if (file is null) return;
            var sidecars = await Task.Run(() => SubtitleService.FindSidecarFiles(file));
            if (!string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase)) return;
            MergeSidecarSubtitleTracks(sidecars); UpdateSubtitleUi();
            // After merging, the first supported sidecar in list order is loaded.
            var firstSidecar = _subtitleTracks.FirstOrDefault(track => track.SourceKind == SubtitleSourceKind.Sidecar && track.IsSupported);
            if (firstSidecar is null) { ShowIndicator("SRT с таким же именем рядом не найден", 2600); return; }
            await LoadSubtitleTrackAsync(firstSidecar, switchTrack: true, enableAfterLoad: true);
        }

        private Button CreateSubtitleTrackButton(string content, string id, bool selected, bool enabled, double topMargin)
        {
            // Opacity has three tiers: 1 when selected, .76 when enabled, .42 when disabled. A
            // selected button also gets a tinted background. Tag carries the track id for the
            // click handler.
            var button = new Button { Content = content, Tag = id, Style = (Style)FindResource("GlassButton"), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, topMargin, 0, 0), Padding = new Thickness(12, 9, 12, 9), Opacity = selected ? 1 : enabled ? .76 : .42, Background = selected ? new SolidColorBrush(Color.FromArgb(60, 255, 117, 205)) : Brushes.Transparent, IsEnabled = enabled };
            button.Click += SubtitleTrackOption_Click;
            ApplyDynamicInterfaceScale(button);
            return button;
        }

        private void PrimaryPlayer_MediaEnded(object? sender, EventArgs e)
        {
            // Events from any player other than _player are ignored, as are events with no file
            // open.
            if (sender != _player || _currentFile is null) return;
            // An end reached during startup warm-up is not a real end. Playback restarts at the
            // anchor, clamped to at least 0.
            if (_startupPresentationPending)
            {
                PlaybackDiagnostics.Info("video", "ended.during-warmup", ("serial", _openSerial), ("anchorMs", _startupPlaybackAnchorMs));
                _ = RestartPrimaryPlaybackAsync(Math.Max(0, _startupPlaybackAnchorMs), true, "Повтор во время прогрева", null, true);
                return;
            }
            // Looping restarts from 0 and keeps playing rather than marking the end.
            if (_loop)
            {
                PlaybackDiagnostics.Info("video", "loop.restarting", ("serial", _openSerial), ("externalAudio", _externalAudioActive));
                _ = RestartPrimaryPlaybackAsync(0, true, "Повтор видео", "LOOP", true);
                return;
            }
            // A true end sets both end flags and clears _isPlaying. The saved position is removed,
            // so reopening the file starts at the beginning.
            _ended = true; _primaryGraphEnded = true; _isPlaying = false;
            PlaybackDiagnostics.Info("video", "playback.ended", ("serial", _openSerial), ("durationMs", _durationMs));
            PauseComparisonSurface(false);
            // External audio plays separately and has to be stopped explicitly.
            if (_externalAudioActive) _audioTracks.Stop();
            RemoveSavedPosition(_currentFile);
            SavePlayerSettings();
            UpdatePlayIcon();
            UpdateControlVisibilityByMode(true);
        }

        private void ApplyAppTitle() { Title = AppName; }

        /// <summary>
        /// This does nothing when the edition has pro features. Otherwise it hides comparison, A/B,
        /// clip and frame export, performance, diagnostics and account UI. It also sets both A/B
        /// markers to -1 along with hiding their thumbs and range.
        /// </summary>
        private void ApplyEditionRestrictions()
        {
            if (AldavelEdition.HasProFeatures) return;
            ComparisonButton.Visibility = Visibility.Collapsed;
            ComparisonVideoHost.Visibility = Visibility.Collapsed;
            ComparisonControlPanel.Visibility = Visibility.Collapsed;
            ComparisonWipeLayer.Visibility = Visibility.Collapsed;
            _aMs = _bMs = -1;
            ABStatusPanel.Visibility = Visibility.Collapsed;
            AThumb.Visibility = Visibility.Collapsed;
            BThumb.Visibility = Visibility.Collapsed;
            ABSelectionRange.Visibility = Visibility.Collapsed;
            ClipQuickSaveButton.Visibility = Visibility.Collapsed;
            ClipAdvancedSaveButton.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            PerformanceOverlay.Visibility = Visibility.Collapsed;
            PerformanceCard.Visibility = Visibility.Collapsed;
            DiagnosticsHeading.Visibility = Visibility.Collapsed;
            DiagnosticsCard.Visibility = Visibility.Collapsed;
            AccountHeading.Visibility = Visibility.Collapsed;
            AccountCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true only when access exists. Otherwise it asks, with No as the default. On Yes
        /// it opens the purchase page if a URI can be built. Either way the denied path returns
        /// false.
        /// </summary>
        private bool EnsureProAccess()
        {
            if (HasProAccess) return true;
            if (System.Windows.MessageBox.Show(
                    Localized(
                        "An active ObdeBex Pro license is required. If you already own one, sign in under Settings → Account to activate this computer. Open the purchase page now?",
                        "Нужна активная лицензия ObdeBex Pro. Если она уже куплена, войдите в Настройки → Аккаунт и активируйте компьютер. Открыть страницу покупки?"),
                    AppName, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                if (TryGetPurchaseUri(out var purchaseUri)) TryOpenAldavelUri(purchaseUri);
            }
            return false;
        }

        /// <summary>
        /// The base URI comes from the account snapshot, falling back to platform options. The
        /// method returns false when neither yields one.
        /// </summary>
        private bool TryGetPurchaseUri(out Uri uri)
        {
            uri = null!;
            Uri? baseUri = _accountSnapshot?.ApiBaseUri;
            if (baseUri is null)
            {
                if (!AldavelPlatformOptions.TryCreate(out var options) || options is null) return false;
                baseUri = options.ApiBaseUri;
            }
            string path = UiLocalization.IsRussian(_settings.Language) ? "buy/obdebex" : "en/buy/obdebex";
            // new Uri(base, relative) resolves like a link, so a base without a trailing slash has
            // its last segment replaced by the path.
            uri = new Uri(baseUri, path);
            return true;
        }

        /// <summary>
        /// When access is missing, this leaves comparison mode if active and closes the performance
        /// and export overlays. It does nothing when access exists.
        /// </summary>
        private void EnforceProAccessState()
        {
            if (HasProAccess) return;
            if (_comparisonActive) ExitComparisonMode(false);
            PerformanceOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
