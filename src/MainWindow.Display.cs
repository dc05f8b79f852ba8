/*
 * Drives the playback window's display side: the brightness overlay, the limited-range levels
 * effect chosen by background colour-range probes, frame stepping, neighbour navigation, the
 * window-size modes, when the controls show, and the status panel for long file operations. Probe
 * results are kept only while they still match the current open, and each probe's
 * CancellationTokenSource field marks which probe is current. Window modes share
 * _restoreWindowBounds and two flags, so enter and exit calls must pair. The file-operation
 * methods share one CancellationTokenSource and a rising id, so late progress or finish calls from
 * an older operation are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flips display correction, saves it to settings, reapplies the overlay and levels effect,
    /// then shows the new state for 1350 ms in the language chosen by Localized.
    /// </summary>
    private void ToggleExposureDim()
    {
        _videoBrightnessEnabled = !_videoBrightnessEnabled;
        _settings.VideoBrightnessEnabled = _videoBrightnessEnabled;
        SavePlayerSettings();
        ApplyVideoBrightness();
        ShowIndicator(_videoBrightnessEnabled
            ? Localized(
                "Display correction enabled · levels auto · brightness " + FormatBrightness(_videoBrightnessPercent),
                "Коррекция изображения включена · уровни авто · яркость " + FormatBrightness(_videoBrightnessPercent))
            : Localized(
                "Display correction disabled",
                "Коррекция изображения выключена"), 1350);
    }

    /// <summary>
    /// Without the overlay element there is nothing to update, so the levels effect and the value
    /// label are also left as they are.
    /// </summary>
    private void ApplyVideoBrightness()
    {
        if (VideoDimOverlay == null) return;
        // The stored percent is limited to −25..+15 before use. For example 20 becomes 15, giving
        // a white fill at opacity 0.15, and −10 gives a black fill at opacity 0.10.
        double clampedPercent = Math.Clamp(_videoBrightnessPercent, -25.0, 15.0);
        // Positive brightness uses a white overlay; negative brightness uses black. Keeping the
        // overlay colour separate from opacity preserves proportionality in both directions.
        VideoDimOverlay.Fill = clampedPercent > 0 ? Brushes.White : Brushes.Black;
        // When correction is off the fill colour is still set but opacity is 0, so turning it back
        // on only needs the opacity restored.
        VideoDimOverlay.Opacity = _videoBrightnessEnabled ? Math.Abs(clampedPercent) / 100.0 : 0;
        ApplyVideoColorRangeEffects();
        if (VideoBrightnessValueText != null)
            VideoBrightnessValueText.Text = _videoBrightnessEnabled ? FormatBrightness(clampedPercent) : Localized("off", "выкл");
    }

    // Foreign or stale color-range metadata must never outlive the open serial that produced it.
    private void ResetPrimaryVideoColorRange()
    {
        // Cancelling first stops an in-flight probe. Its own ownership check would also drop the
        // result, because the field no longer refers to its source.
        _primaryColorRangeCancellation?.Cancel();
        _primaryColorRangeCancellation?.Dispose();
        _primaryColorRangeCancellation = null;
        _primaryDetectedColorRange = DetectedVideoColorRange.Unknown;
        // Reapplying with Unknown removes a levels effect that the previous file's range had
        // installed.
        ApplyVideoColorRangeEffects();
    }

    /// <summary>
    /// Same reset as the primary one, for the comparison surface's probe and range.
    /// </summary>
    private void ResetComparisonVideoColorRange()
    {
        _comparisonColorRangeCancellation?.Cancel();
        _comparisonColorRangeCancellation?.Dispose();
        _comparisonColorRangeCancellation = null;
        _comparisonDetectedColorRange = DetectedVideoColorRange.Unknown;
        ApplyVideoColorRangeEffects();
    }

    /// <summary>
    /// Starts a new probe for a primary open and makes its token source current, so any older probe
    /// loses ownership. Native surfaces skip probing and keep the range Unknown.
    /// </summary>
    private void BeginPrimaryColorRangeProbe(string file, int openSerial)
    {
        _primaryColorRangeCancellation?.Cancel();
        _primaryColorRangeCancellation?.Dispose();

        if (UsesNativeColorConversion(VideoSurface))
        {
            _primaryColorRangeCancellation = null;
            _primaryDetectedColorRange = DetectedVideoColorRange.Unknown;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _primaryColorRangeCancellation = cancellation;
        // Fire-and-forget: the task handles its own errors and cancellation, so nothing awaits it.
        _ = ProbePrimaryColorRangeAsync(file, openSerial, cancellation);
    }

    /// <summary>
    /// Waits 250 ms, asks VideoColorRangeService for the file's range, and stores it only if this
    /// probe still owns the field and the open serial and file are still current.
    /// </summary>
    private async Task ProbePrimaryColorRangeAsync(string file, int openSerial, CancellationTokenSource cancellation)
    {
        try
        {
            // Metadata probing is only a correction aid, not a playback prerequisite. A short delay
            // precedes launching the probe.
            await Task.Delay(250, cancellation.Token);
            // The probe gets the ffprobe path resolved from the ffmpeg path and the same token, so
            // a reset or a new open also cancels the running probe.
            DetectedVideoColorRange detectedRange = await VideoColorRangeService.ProbeAsync(ResolveFfprobePath(ResolveFfmpegPath()), file, cancellation.Token);
            // Both checks are needed: the field test catches a newer probe, and IsCurrentOpen
            // catches a different file opened without a new probe.
            if (!ReferenceEquals(_primaryColorRangeCancellation, cancellation) || !IsCurrentOpen(openSerial, file)) return;
            _primaryDetectedColorRange = detectedRange;
            ApplyVideoColorRangeEffects();
            // The log records whether the current brightness setting together with this range
            // leads to expansion.
            PlaybackDiagnostics.Info("video", "color-range.detected", ("serial", openSerial), ("range", VideoColorRangeService.Describe(detectedRange)), ("expanded", VideoColorRangeService.ShouldExpandToDisplayRange(_videoBrightnessEnabled, detectedRange)));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PlaybackDiagnostics.Error("video", "color-range.probe-failed", ex, ("serial", openSerial)); }
        finally { if (ReferenceEquals(_primaryColorRangeCancellation, cancellation)) _primaryColorRangeCancellation = null; cancellation.Dispose(); }
    }

    /// <summary>
    /// Comparison counterpart of the primary probe start, keyed by the comparison load serial
    /// instead of the open serial.
    /// </summary>
    private void BeginComparisonColorRangeProbe(string file, int loadSerial)
    {
        _comparisonColorRangeCancellation?.Cancel();
        _comparisonColorRangeCancellation?.Dispose();

        if (UsesNativeColorConversion(ComparisonSurface))
        {
            _comparisonColorRangeCancellation = null;
            _comparisonDetectedColorRange = DetectedVideoColorRange.Unknown;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _comparisonColorRangeCancellation = cancellation;
        _ = ProbeComparisonColorRangeAsync(file, loadSerial, cancellation);
    }

    /// <summary>
    /// Same flow as the primary probe. The result is accepted only while comparison is active and
    /// both the load serial and the file (compared case-insensitively) still match the comparison
    /// state.
    /// </summary>
    private async Task ProbeComparisonColorRangeAsync(string file, int loadSerial, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(250, cancellation.Token);
            DetectedVideoColorRange detectedRange = await VideoColorRangeService.ProbeAsync(ResolveFfprobePath(ResolveFfmpegPath()), file, cancellation.Token);
            if (!ReferenceEquals(_comparisonColorRangeCancellation, cancellation) || !_comparisonActive ||
                loadSerial != _comparisonLoadSerial || !string.Equals(file, _comparisonFile, StringComparison.OrdinalIgnoreCase)) return;
            _comparisonDetectedColorRange = detectedRange;
            ApplyVideoColorRangeEffects();
            PlaybackDiagnostics.Info("comparison", "color-range.detected", ("serial", loadSerial), ("range", VideoColorRangeService.Describe(detectedRange)), ("expanded", VideoColorRangeService.ShouldExpandToDisplayRange(_videoBrightnessEnabled, detectedRange)));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PlaybackDiagnostics.Error("comparison", "color-range.probe-failed", ex, ("serial", loadSerial)); }
        finally { if (ReferenceEquals(_comparisonColorRangeCancellation, cancellation)) _comparisonColorRangeCancellation = null; cancellation.Dispose(); }
    }

    // Apply or remove only the explicit limited-range expansion. Effects are never left queued between
    // files, preventing a previous track's range metadata from leaking into the current surface.
    private void ApplyVideoColorRangeEffects()
    {
        // Both surfaces are updated on every call, so a change to the brightness toggle or to
        // either range affects both views together.
        ApplyVideoColorRangeEffect(VideoSurface, _primaryDetectedColorRange);
        ApplyVideoColorRangeEffect(ComparisonSurface, _comparisonDetectedColorRange);
    }

    /// <summary>
    /// Installs a VideoLevelsEffect only when the service says this range should be expanded under
    /// the current toggle. Otherwise it removes a levels effect if one is present.
    /// </summary>
    private void ApplyVideoColorRangeEffect(FrameworkElement surface, DetectedVideoColorRange detectedRange)
    {
        // Native surfaces do their own colour conversion; the levels shader is only used for the others.
        if (UsesNativeColorConversion(surface))
        {
            surface.Effect = null;
            return;
        }

        if (VideoColorRangeService.ShouldExpandToDisplayRange(_videoBrightnessEnabled, detectedRange))
        {
            // An existing levels effect is kept rather than replaced, so repeated calls do not
            // create new effect objects.
            if (surface.Effect is not VideoLevelsEffect) surface.Effect = new VideoLevelsEffect();
        }
        else if (surface.Effect is VideoLevelsEffect)
        {
            // Only a VideoLevelsEffect is removed here; any other effect on the surface is left in
            // place.
            surface.Effect = null;
        }
    }

    /// <summary>
    /// True for VideoFrameSurface and ComparisonVideoSurface instances. Those surfaces get no
    /// levels effect and no range probe.
    /// </summary>
    private static bool UsesNativeColorConversion(FrameworkElement surface) =>
        surface is VideoFrameSurface or ComparisonVideoSurface;

    /// <summary>
    /// Values within ±0.05 get no sign, and negatives use the Unicode minus. For example 12.4 gives
    /// "+12%", −7.6 gives "−8%" and 0.03 gives "0%".
    /// </summary>
    private static string FormatBrightness(double value)
    {
        string sign = value > 0.05 ? "+" : value < -0.05 ? "−" : string.Empty;
        return $"{sign}{Math.Abs(value):0}%";
    }



    /// <summary>
    /// Pauses the player, the comparison surface and external audio if they are playing, so the
    /// step leaves playback stopped on the new position.
    /// </summary>
    private void StepFrameForward()
    {
        if (_currentFile == null) return;
        if (_isPlaying)
        {
            _player.Pause();
            PauseComparisonSurface(true);
            if (_externalAudioActive) _audioTracks.Pause();
            _isPlaying = false;
        }
        // 40 ms is one frame at 25 fps. Other frame rates step by slightly more or less than one
        // frame, hence the approximate label.
        SeekByMilliseconds(40);
        ShowIndicator("Кадр +≈1", 1350);
    }

    /// <summary>
    /// Mirror of the forward step, moving 40 ms back.
    /// </summary>
    private void StepFrameBackward()
    {
        if (_currentFile == null) return;
        if (_isPlaying)
        {
            _player.Pause();
            PauseComparisonSurface(true);
            if (_externalAudioActive) _audioTracks.Pause();
            _isPlaying = false;
        }
        SeekByMilliseconds(-40);
        ShowIndicator("Кадр -≈1", 1350);
    }

    /// <summary>
    /// Does nothing until a positive duration is known. The seek is queued through the shared
    /// relative-seek path without updating its label.
    /// </summary>
    private void SeekByMilliseconds(int ms)
    {
        if (_durationMs <= 0) return;
        QueueRelativeSeek(ms, ms >= 0 ? "Покадровый шаг вперёд" : "Покадровый шаг назад", updateLabel: false);
    }

    // Open the neighbouring playable item without dialogs or countdowns. Files that failed to open
    // stay in the folder order but are skipped as playback targets.
    private async void OpenNextVideo(int direction)
    {
        PlaybackDiagnostics.Info("playlist", "navigation.requested", ("direction", Math.Sign(direction)), ("index", _playlistIndex), ("count", _playlist.Count), ("loading", _playlistIsLoading), ("failedMedia", _failedMediaFiles.Count));
        if (_activeOperationCancellation != null)
        {
            ShowIndicator("Сначала заверши: " + _activeOperationTitle, 2400);
            return;
        }

        // Each request bumps the serial. Earlier requests still waiting on the scan or the
        // selector see the mismatch and stop.
        int navigationSerial = ++_playlistNavigationSerial;
        string? sourceFile = _currentFile;
        // While the folder scan is still loading and at most the current file is known, the scan
        // request is completed to prompt the scan, and the method waits for that scan before
        // choosing.
        if (_playlistIsLoading && _playlist.Count <= 1)
        {
            Task? inFlightScan = _playlistLoadTask;
            _playlistScanRequest?.TrySetResult(true);
            ShowIndicator("Ищу соседнее видео…", 2200);
            if (inFlightScan != null)
            {
                // A cancelled scan ends this navigation silently.
                try { await inFlightScan; }
                catch (OperationCanceledException) { return; }
            }
            if (navigationSerial != _playlistNavigationSerial || !string.Equals(sourceFile, _currentFile, StringComparison.OrdinalIgnoreCase)) return;
        }
        // An empty playlist, a negative index or no current file means there is no position to
        // step from.
        if (_playlist.Count == 0 || _playlistIndex < 0 || sourceFile == null)
        {
            ShowIndicator("В папке нет соседнего видео", 2200);
            return;
        }

        // One directory may contain hundreds of media entries. Snapshot the immutable playlist and
        // failed-name set, then run the existing pure circular/skip selector off the UI thread.
        List<string> playlist = _playlist;
        string[] playlistSnapshot = playlist.ToArray();
        int currentIndex = _playlistIndex;
        var failedFiles = new HashSet<string>(_failedMediaFiles, StringComparer.OrdinalIgnoreCase);
        // FindNextCandidate gets copies: the array and the failed set stay the same even if the
        // fields are replaced while it runs.
        string? candidate = await Task.Run(() => CurrentFileActionService.FindNextCandidate(playlistSnapshot, currentIndex, sourceFile, failedFiles, direction));
        // An asynchronous selection cannot retain authority after another file operation or media
        // open has started in the meantime.
        if (navigationSerial != _playlistNavigationSerial || _activeOperationCancellation != null || !ReferenceEquals(playlist, _playlist) ||
            !string.Equals(sourceFile, _currentFile, StringComparison.OrdinalIgnoreCase)) return;
        if (candidate != null)
        {
            // The index is found in the live list only for the log; FindIndex returns −1 if the
            // candidate is absent.
            int targetIndex = playlist.FindIndex(path => CurrentFileActionService.PathsEqual(path, candidate));
            PlaybackDiagnostics.Info("playlist", "navigation.selected", ("direction", Math.Sign(direction)), ("fromIndex", currentIndex), ("toIndex", targetIndex), ("media", PlaybackDiagnostics.DescribeMedia(candidate)));
            OpenVideo(candidate, 0, true, false);
        }
        else
        {
            PlaybackDiagnostics.Warning("playlist", "navigation.no-candidate", ("direction", Math.Sign(direction)), ("count", _playlist.Count), ("failedMedia", _failedMediaFiles.Count));
            ShowIndicator("Других доступных видео в папке нет", 2600);
        }
    }

    /// <summary>
    /// Switches between true fullscreen and the previous mode.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (_isFullscreen)
        {
            ExitTrueFullscreen();
            return;
        }

        EnterTrueFullscreen();
    }

    /// <summary>
    /// From true fullscreen this only leaves fullscreen; otherwise it switches work-area maximising
    /// with the given indicator texts.
    /// </summary>
    private void ToggleWindowMaximized()
    {
        if (_isFullscreen)
        {
            ExitTrueFullscreen();
            return;
        }

        ToggleWorkAreaMaximized("Полный экран", "Оконный режим");
    }

    /// <summary>
    /// The fullscreen check is repeated here because this method can also be called directly.
    /// </summary>
    private void ToggleWorkAreaMaximized(string enterText, string exitText)
    {
        if (_isFullscreen)
        {
            ExitTrueFullscreen();
            return;
        }

        if (!_workAreaMaximized)
        {
            EnterWorkAreaMaximized();
            ShowIndicator(enterText, 1350);
        }
        else
        {
            ExitWorkAreaMaximized();
            ShowIndicator(exitText, 1350);
        }
    }

    /// <summary>
    /// Maximises by setting the bounds by hand to the current monitor's work area. The window state
    /// stays Normal so that Left/Top/Width/Height take effect, and resizing is turned off.
    /// </summary>
    private void EnterWorkAreaMaximized()
    {
        if (_workAreaMaximized || _isFullscreen) return;

        // Actual sizes are preferred; before the first layout they are 0, so the requested
        // Width/Height are used instead.
        _restoreWindowBounds = new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);
        _stateBeforeFullscreen = WindowState;

        WindowState = WindowState.Normal;
        Topmost = false;
        ResizeMode = ResizeMode.NoResize;

        Rect workArea = GetCurrentWorkArea();
        Left = workArea.Left;
        Top = workArea.Top;
        Width = workArea.Width;
        Height = workArea.Height;

        _workAreaMaximized = true;
    }

    /// <summary>
    /// Restores the saved bounds, but never smaller than MinWidth/MinHeight, and turns resizing
    /// with the grip back on.
    /// </summary>
    private void ExitWorkAreaMaximized()
    {
        if (!_workAreaMaximized) return;

        WindowState = WindowState.Normal;
        Topmost = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Left = _restoreWindowBounds.Left;
        Top = _restoreWindowBounds.Top;
        Width = Math.Max(MinWidth, _restoreWindowBounds.Width);
        Height = Math.Max(MinHeight, _restoreWindowBounds.Height);
        _workAreaMaximized = false;
    }

    /// <summary>
    /// Covers the whole monitor, taskbar included, and keeps the window on top.
    /// </summary>
    private void EnterTrueFullscreen()
    {
        if (_isFullscreen) return;

        // If the window was already work-area maximised, the bounds saved at that time are kept,
        // so leaving both modes returns to the original window size.
        _wasWorkAreaMaximizedBeforeFullscreen = _workAreaMaximized;
        if (!_workAreaMaximized)
        {
            _restoreWindowBounds = new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);
        }

        WindowState = WindowState.Normal;

        Rect monitorArea = GetCurrentMonitorArea();
        Left = monitorArea.Left;
        Top = monitorArea.Top;
        Width = monitorArea.Width;
        Height = monitorArea.Height;

        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        _isFullscreen = true;
        ShowIndicator(GetBindingDisplay("window.fullscreen", "—") + ": настоящий fullscreen", 1350);
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Returns to the mode recorded on entry: either the work area again, with resizing still off,
    /// or the saved windowed bounds.
    /// </summary>
    private void ExitTrueFullscreen()
    {
        if (!_isFullscreen) return;

        WindowState = WindowState.Normal;
        Topmost = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        _isFullscreen = false;

        if (_wasWorkAreaMaximizedBeforeFullscreen)
        {
            Rect workArea = GetCurrentWorkArea();
            Left = workArea.Left;
            Top = workArea.Top;
            Width = workArea.Width;
            Height = workArea.Height;
            ResizeMode = ResizeMode.NoResize;
            _workAreaMaximized = true;
            ShowIndicator("Полный экран", 1350);
        }
        else
        {
            Left = _restoreWindowBounds.Left;
            Top = _restoreWindowBounds.Top;
            Width = Math.Max(MinWidth, _restoreWindowBounds.Width);
            Height = Math.Max(MinHeight, _restoreWindowBounds.Height);
            _workAreaMaximized = false;
            ShowIndicator("Оконный режим", 1350);
        }

        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Finds the monitor nearest the window through Win32 and converts its work rectangle from
    /// device pixels to WPF units. For example, at 150% scaling a 1920-pixel-wide area becomes 1280
    /// units.
    /// </summary>
    private Rect GetCurrentWorkArea()
    {
        try
        {
            // Before the window has a handle there is no HwndSource, and the code falls through to
            // the primary screen's work area.
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                IntPtr monitor = MonitorFromWindow(source.Handle, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero)
                {
                    MonitorInfo info = new();
                    if (GetMonitorInfo(monitor, ref info))
                    {
                        RectStruct rect = info.RcWork;
                        Matrix transform = source.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                        Point topLeft = transform.Transform(new Point(rect.Left, rect.Top));
                        Point bottomRight = transform.Transform(new Point(rect.Right, rect.Bottom));
                        return new Rect(topLeft, bottomRight);
                    }
                }
            }
        }
        catch { }

        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Same lookup as the work area, but using the full monitor rectangle. The fallback is the
    /// primary screen's size placed at the origin.
    /// </summary>
    private Rect GetCurrentMonitorArea()
    {
        try
        {
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                IntPtr monitor = MonitorFromWindow(source.Handle, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero)
                {
                    MonitorInfo info = new();
                    if (GetMonitorInfo(monitor, ref info))
                    {
                        RectStruct rect = info.RcMonitor;
                        Matrix transform = source.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                        Point topLeft = transform.Transform(new Point(rect.Left, rect.Top));
                        Point bottomRight = transform.Transform(new Point(rect.Right, rect.Bottom));
                        return new Rect(topLeft, bottomRight);
                    }
                }
            }
        }
        catch { }

        return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }

    /// <summary>
    /// Switches between AutoByMouse and PauseOnly and applies the change at once.
    /// </summary>
    private void ToggleUiMode()
    {
        _uiMode = _uiMode == UiMode.AutoByMouse ? UiMode.PauseOnly : UiMode.AutoByMouse;
        string toggleText = GetBindingDisplay("interface.mode", "—");
        ShowIndicator(_uiMode == UiMode.AutoByMouse
            ? toggleText + ": интерфейс по мышке"
            : toggleText + ": интерфейс только на паузе", 1350);
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// A hard hide closes every overlay and popover and stops pending metadata loads and
    /// key-binding capture, so nothing is left open behind the hidden interface.
    /// </summary>
    private void ToggleHardInterface()
    {
        _hardInterfaceHidden = !_hardInterfaceHidden;
        if (_hardInterfaceHidden)
        {
            HideFileActionsPopover();
            HideViewTransformPopover();
            ComparisonControlPanel.Visibility = Visibility.Collapsed;
            if (RenameFileOverlay.Visibility == Visibility.Visible) CancelRenameFile();
            HideCommandPalette();
            HideMarkerOverlay();
            HelpOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.Visibility = Visibility.Collapsed;
            SubtitleOverlay.Visibility = Visibility.Collapsed;
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            FileInfoOverlay.Visibility = Visibility.Collapsed;
            PerformanceOverlay.Visibility = Visibility.Collapsed;
            CancelMediaInfoLoad();
            CancelPerformanceMetadataLoad();
            CancelBindingCapture();
            CancelPendingBindingConflict();
            string toggleText = GetBindingDisplay(ToggleInterfaceActionId, "—");
            // The first real hide explains the recovery shortcut once; later hides must stay quiet
            // enough for a user repeatedly flashing the interface while judging frames.
            if (!_settings.HasShownInterfaceHideHint)
            {
                // The flag is saved before the longer hint is shown, so the hint appears only once
                // across sessions.
                _settings.HasShownInterfaceHideHint = true;
                SavePlayerSettings();
                ShowIndicator("Интерфейс скрыт. Нажмите " + toggleText + ", чтобы вернуть его", 2800);
            }
            else
            {
                ShowIndicator("Интерфейс скрыт · " + toggleText + " — вернуть", 1350);
            }
        }
        else
        {
            ShowIndicator("Интерфейс включён", 1350);
        }
        // Native video visibility is refreshed before the controls are re-evaluated for the new
        // state.
        RefreshNativeVideoVisibility();
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Decides in priority order: a hard hide wins, then any open overlay or panel forces controls
    /// on, and only then does the UI mode apply.
    /// </summary>
    private void UpdateControlVisibilityByMode(bool force = false)
    {
        if (_hardInterfaceHidden)
        {
            ShowControls(false, force);
            // The cursor is hidden under a hard hide unless a file operation is running, so its
            // Cancel button stays usable.
            Cursor = _activeOperationCancellation == null ? Cursors.None : Cursors.Arrow;
            return;
        }

        if (HelpOverlay.Visibility == Visibility.Visible || SettingsOverlay.Visibility == Visibility.Visible
            || SubtitleOverlay.Visibility == Visibility.Visible || AudioTrackOverlay.Visibility == Visibility.Visible
            || ClipExportOverlay.Visibility == Visibility.Visible
            || FrameExportOverlay.Visibility == Visibility.Visible
            || KeyBindingsOverlay.Visibility == Visibility.Visible
            || FileInfoOverlay.Visibility == Visibility.Visible
            || PerformanceOverlay.Visibility == Visibility.Visible
            || MarkerOverlay.Visibility == Visibility.Visible || CommandPaletteOverlay.Visibility == Visibility.Visible
            || RenameFileOverlay.Visibility == Visibility.Visible
            || FileActionsPopover.Visibility == Visibility.Visible
            || ViewTransformPopover.Visibility == Visibility.Visible
            || ComparisonControlPanel.Visibility == Visibility.Visible)
        {
            ShowControls(true, force);
            Cursor = Cursors.Arrow;
            return;
        }

        // Paused or ended playback counts as a reason to show controls in both modes.
        bool showBecausePaused = !_isPlaying || _ended;
        // Mouse activity keeps controls up for 2.2 s. For example, while playing in AutoByMouse
        // with the last move 3 s ago, the controls hide and the cursor disappears.
        bool showByMouse = _mouseInside && (DateTime.Now - _lastMouseMove).TotalSeconds < 2.2;

        bool visible = _uiMode switch
        {
            UiMode.AutoByMouse => showBecausePaused || showByMouse,
            UiMode.PauseOnly => showBecausePaused,
            _ => true
        };

        ShowControls(visible, force);
        Cursor = visible || showBecausePaused ? Cursors.Arrow : Cursors.None;
    }

    /// <summary>
    /// The tuple of visibility, fullscreen and comparison state lets repeated calls with no change
    /// return early, unless an immediate update is requested.
    /// </summary>
    private void ShowControls(bool visible, bool immediate = false)
    {
        var presentation = (visible, _isFullscreen, _comparisonActive, _comparisonViewMode);
        if (!immediate && _lastControlPresentation is { } previousPresentation &&
            previousPresentation == presentation)
        {
            return;
        }

        _lastControlPresentation = presentation;

        // Hiding also closes the transient overlays and any binding capture, so they do not stay
        // open behind faded controls.
        if (!visible)
        {
            HideFileActionsPopover();
            HideViewTransformPopover();
            SubtitleOverlay.Visibility = Visibility.Collapsed;
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            CancelBindingCapture();
            CancelPendingBindingConflict();
        }

        // Immediate updates use a zero-length animation, which still replaces any fade in
        // progress.
        TimeSpan duration = immediate ? TimeSpan.Zero : TimeSpan.FromMilliseconds(210);

        void AnimateElement(UIElement element, bool elementVisible)
        {
            // Hit testing switches at once, so a control that is fading out stops taking clicks
            // immediately.
            element.IsHitTestVisible = elementVisible;
            var animation = new DoubleAnimation(elementVisible ? 1 : 0, duration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        // The title bar stays hidden in fullscreen even when the other controls show.
        AnimateElement(TitleBar, visible && !_isFullscreen);
        AnimateElement(BottomPanel, visible);
        AnimateElement(PrevVideoButton, visible);
        AnimateElement(NextVideoButton, visible);
        AnimateElement(HardHideButton, visible);
        AnimateElement(SettingsButton, visible);
        AnimateElement(ComparisonButton, visible);
        AnimateElement(ViewTransformButton, visible);
        AnimateElement(ResetViewButton, visible);
        AnimateElement(PerformanceButton, visible);
        AnimateElement(ComparisonControlPanel, visible && _comparisonActive);
        AnimateElement(ComparisonWipeLayer, visible && _comparisonActive && _comparisonViewMode is ComparisonViewMode.VerticalWipe or ComparisonViewMode.HorizontalWipe);
        // Subtitles move up to 96 units from the bottom while the bottom panel is visible, and
        // down to 28 when it is hidden.
        SubtitleLayer.Margin = visible ? new Thickness(48, 0, 48, 96) : new Thickness(48, 0, 48, 28);
    }

    // Every consequential file operation owns the same lifetime as its CancellationTokenSource.
    private bool TryBeginFileOperation(string title, string detail, out int operationId, out CancellationToken cancellationToken)
    {
        operationId = 0;
        cancellationToken = CancellationToken.None;
        if (_activeOperationCancellation != null)
        {
            ShowIndicator("Уже выполняется: " + _activeOperationTitle, 2400);
            return false;
        }

        _activeOperationCancellation = new CancellationTokenSource();
        _activeOperationTitle = title;
        // The rising id lets progress, stage and finish calls from an earlier operation be
        // recognised and ignored.
        operationId = ++_activeOperationId;
        cancellationToken = _activeOperationCancellation.Token;
        OperationTitleText.Text = UiLocalization.Translate(title, _settings.Language);
        OperationDetailText.Text = UiLocalization.Translate(detail, _settings.Language);
        OperationProgressBar.IsIndeterminate = false;
        OperationProgressBar.Value = 0;
        OperationProgressText.Text = "0%";
        CancelOperationButton.IsEnabled = true;
        // The button content is bound to the localisation key each time, so its text follows the
        // current language.
        BindingOperations.SetBinding(CancelOperationButton, ContentProperty,
            new LocExtension { Key = "Action.Cancel" }.CreateBinding());
        OperationStatusPanel.Visibility = Visibility.Visible;
        Cursor = Cursors.Arrow;
        return true;
    }

    /// <summary>
    /// Fractions are clamped to 0..1. For example 0.437 shows 43.7 on the bar and "44%" as text. A
    /// blank detail leaves the current text unchanged.
    /// </summary>
    private void UpdateFileOperationProgress(int operationId, double fraction, string? detail = null)
    {
        if (_activeOperationCancellation == null || operationId != _activeOperationId) return;
        double percent = Math.Clamp(fraction, 0, 1) * 100;
        OperationProgressBar.IsIndeterminate = false;
        OperationProgressBar.Value = percent;
        OperationProgressText.Text = $"{percent:0}%";
        if (!string.IsNullOrWhiteSpace(detail)) OperationDetailText.Text = UiLocalization.Translate(detail, _settings.Language);
    }

    /// <summary>
    /// In indeterminate mode the percent text becomes an ellipsis; otherwise the last percent is
    /// kept.
    /// </summary>
    private void UpdateFileOperationStage(int operationId, string detail, bool indeterminate = false)
    {
        if (_activeOperationCancellation == null || operationId != _activeOperationId) return;
        OperationDetailText.Text = UiLocalization.Translate(detail, _settings.Language);
        OperationProgressBar.IsIndeterminate = indeterminate;
        OperationProgressText.Text = indeterminate ? "…" : OperationProgressText.Text;
    }

    /// <summary>
    /// Releasing the token source clears the lock checked by TryBeginFileOperation and navigation.
    /// Visibility is then recomputed so a hard-hidden interface hides the cursor again.
    /// </summary>
    private void FinishFileOperation(int operationId)
    {
        if (_activeOperationCancellation == null || operationId != _activeOperationId) return;
        _activeOperationCancellation.Dispose();
        _activeOperationCancellation = null;
        _activeOperationTitle = null;
        OperationStatusPanel.Visibility = Visibility.Collapsed;
        OperationProgressBar.IsIndeterminate = false;
        CancelOperationButton.IsEnabled = true;
        UpdateControlVisibilityByMode(true);
    }
}
