/*
 * Runs the main window's lifecycle and core playback controls. The constructor wires the primary
 * player, timers and events, Window_Loaded applies settings and opens a file named on the command
 * line, and Window_Closing either defers closing while a file operation runs or cancels pending
 * work and disposes the players. RestartPrimaryPlaybackAsync stores pending start fields and a
 * completion task, then reopens the file; PrimaryPlayer_MediaOpened consumes those fields and
 * resolves the task. Play/pause, relative seeks and timeline scrubs keep _isPlaying, the
 * comparison surface and external audio in step. View transforms go either to a shared layer or to
 * each surface, and external audio is prepared off the UI thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Computed once in the constructor, under the per-user local application data folder and the
    /// settings directory name.
    /// </summary>
    private readonly string _playbackProxyCacheDirectory;
    /// <summary>
    /// -1 means no rebuild is pending; otherwise it holds the open serial being rebuilt, so
    /// MediaOpened can tell a rebuild's reopen from a fresh open.
    /// </summary>
    private int _primaryGraphRebuildSerial = -1;
    /// <summary>
    /// Fixed speed ladder stepped by ChangeRate; its order matters because _rateIndex addresses it
    /// directly.
    /// </summary>
    private readonly double[] _rates = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 3.0, 4.0 };
    /// <summary>
    /// Index 3 selects 1.0, the normal speed, as the default rate.
    /// </summary>
    private int _rateIndex = 3;
    /// <summary>
    /// 1 means unzoomed; ClampPan treats the zoom as lying between 1 and 4 when it computes pan
    /// limits.
    /// </summary>
    private double _zoom = 1;
    private readonly DispatcherTimer _indicatorTimer = new();
    /// <summary>
    /// The 100 ms and 40 ms timers both start in Window_Loaded and stop in Window_Closing; the 40
    /// ms one ticks 25 times a second.
    /// </summary>
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer _playbackUiTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Started at construction, so telemetry timestamps such as the media-opened mark are measured
    /// from window creation.
    /// </summary>
    private readonly Stopwatch _telemetryClock = Stopwatch.StartNew();
    private readonly PlaybackTelemetry _playbackTelemetry = new();
    private readonly Process _currentProcess = Process.GetCurrentProcess();
    private FrameworkElement[] _draggablePanels = Array.Empty<FrameworkElement>();
    private DateTime _lastMouseMove;
    private DateTime _lastPausedFrameRefresh;
    private DateTime _lastPlaybackCheckpointUtc;
    /// <summary>
    /// The audio timestamps below are set by ActivateExternalAudio and the sync code, and
    /// ResetStartupAudioSync returns the startup pair to default.
    /// </summary>
    private DateTime _audioLastHardSeekUtc;
    private DateTime _audioLastSyncCheckUtc;
    private DateTime _audioResyncNotBeforeUtc;
    private DateTime _audioStartupStartedUtc;
    private DateTime _audioStartupLastSampleUtc;
    private bool _mouseInside;
    private bool _videoBrightnessEnabled;
    private bool _subtitlesEnabled;
    private readonly AudioTrackController _audioTracks = new();
    private List<SubtitleTrackOption> _subtitleTracks = new();
    /// <summary>
    /// The pending rebuild's result: true when the reopen lands as a rebuild, and false on failure,
    /// when a newer rebuild supersedes it, or on close. At most one is held at a time.
    /// </summary>
    private TaskCompletionSource<bool>? _primaryRestartCompletion;

    public MainWindow()
    {
        // Diagnostics start first so every later step can log.
        PlaybackDiagnostics.Initialize(SettingsDirectoryName);
        _playbackProxyCacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SettingsDirectoryName,
            "PlaybackProxies");
        _playlistCache = new PlaylistCacheStore(Path.Combine(_settingsDirectory, "PlaylistCache"));

        // Named XAML elements such as VideoSurface and VolumeSlider exist only after this call, so
        // the player and settings steps must follow it.
        InitializeComponent();
        InitializeBindingDefinitions();
        // Settings load before the player exists, and VolumeSlider_ValueChanged ignores changes
        // until the settings are marked loaded.
        LoadPlayerSettings();
        InitializeDraggablePanels();

        // The player renders into VideoSurface; RecreateVideoSurface can later replace that
        // surface during a rebuild.
        _player = CreatePrimaryPlayerController(VideoSurface);
        // Starts at _rates[3], which is 1.0.
        _player.PlaybackRate = _rates[_rateIndex];
        // Starts silent and muted; MediaOpened later calls ApplyPrimaryAudioLevel, which sets the
        // real level from the slider.
        _player.Volume = 0;
        _player.IsMuted = true;
        _player.ScrubbingEnabled = false;

        // The indicator timer has no interval here; whatever ShowIndicator sets governs when
        // FadeIndicator runs.
        _indicatorTimer.Tick += (_, _) => FadeIndicator();
        _uiTimer.Tick += UiTimer_Tick;
        _playbackUiTimer.Tick += PlaybackUiTimer_Tick;
        _audioTracks.TracksChanged += AudioTracks_TracksChanged;
        _audioTracks.Failed += AudioTracks_Failed;
        ComparisonSurface.MediaOpened += ComparisonSurface_MediaOpened;
        ComparisonSurface.MediaEnded += ComparisonSurface_MediaEnded;
        ComparisonSurface.MediaFailed += ComparisonSurface_MediaFailed;
    }

    /// <summary>
    /// Settings reach the player before the dependent UI refreshes, and the playback checkpoint is
    /// stamped just before the timers start, so the first tick measures from load time.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ApplySettingsToPlayer();
        ApplyAppTitle();
        ApplyEditionRestrictions();
        RefreshBindingDependentUi();
        UpdateTimelineUi();
        UpdateCurrentFileDragState();
        InitializeAldavelPlatform();
        // Runs without being awaited; its task is discarded and its outcome is not observed here.
        _ = InitializeAldavelPlatformAsync();
        WindowsAppRegistration.RepairCurrentExecutableRegistration();

        _lastPlaybackCheckpointUtc = DateTime.UtcNow;
        _uiTimer.Start();
        _playbackUiTimer.Start();
        UpdateControlVisibilityByMode(true);
        Focus();

        // Index 0 is the executable path, so only the first real argument is considered, and only
        // if it names an existing file.
        string[] arguments = Environment.GetCommandLineArgs();
        if (arguments.Length > 1 && File.Exists(arguments[1]))
            OpenVideo(arguments[1]);
    }

    /// <summary>
    /// Has two paths: while a file operation runs, closing is deferred; otherwise state is saved,
    /// background work is cancelled and the players are disposed.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_activeOperationCancellation != null)
        {
            // Once approved, CloseAfterActiveOperationAsync closes the window when the operation has ended.
            e.Cancel = true;
            // After the user has approved once, further close attempts return quietly until the
            // operation ends.
            if (_closingApprovedDuringOperation)
                return;
            var operationTitle = UiLocalization.Translate(_activeOperationTitle, _settings.Language);
            var answer = MessageBox.Show(
                Localized(
                    "\"" + operationTitle + "\" is still running. Cancel it and close ObdeBex?",
                    "«" + operationTitle + "» ещё выполняется. Отменить и закрыть ObdeBex?"),
                AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            // The default button is No, so dismissing the dialog keeps both the operation and the
            // window.
            if (answer != MessageBoxResult.Yes)
                return;

            _closingApprovedDuringOperation = true;
            CancelActiveFileOperation();
            _ = CloseAfterActiveOperationAsync();
            return;
        }

        // The position is flushed before the settings are saved, so the last checkpoint is written
        // along with them.
        StoreCurrentPlaybackPosition(flush: true);
        SavePlayerSettings();

        // The timers stop before teardown so their handlers no longer run against players that are
        // being disposed.
        _uiTimer.Stop();
        _playbackUiTimer.Stop();
        _indicatorTimer.Stop();

        CancelSeekPreview();
        CancelExternalAudioPreparation();
        CancelPerformanceMetadataLoad();
        CancelMediaInfoLoad();
        _primaryProxyCancellation?.Cancel();
        _comparisonProxyCancellation?.Cancel();
        _comparisonMetadataCancellation?.Cancel();
        _primaryColorRangeCancellation?.Cancel();
        _comparisonColorRangeCancellation?.Cancel();
        _playlistLoadCancellation?.Cancel();
        _accountOperationCancellation?.Cancel();
        _updateOperationCancellation?.Cancel();
        _diagnosticOperationCancellation?.Cancel();
        ResetSubtitleSession();
        // Completing with false lets any awaiting RestartPrimaryPlaybackAsync return instead of
        // waiting forever.
        _primaryRestartCompletion?.TrySetResult(false);
        _primaryRestartCompletion = null;

        // Each dispose is isolated so a throw from one does not skip the rest.
        try { _player?.Dispose(); } catch { }
        try { ComparisonSurface.Dispose(); } catch { }
        try { _audioTracks.Dispose(); } catch { }
        _aldavelPlatform?.Dispose();
        _currentFile = null;

        // Diagnostics shut down last, with up to two seconds allowed, so the teardown steps above
        // can still log.
        PlaybackDiagnostics.Shutdown(TimeSpan.FromSeconds(2));
    }

    // ------------------------------------------------------------ Primary player ------------------------------------------------------------

    private IPlayerController CreatePrimaryPlayerController(VideoFrameSurface surface)
    {
        // The engine is built on the given surface and limited to the primary surface's maximum
        // edge size.
        var controller = new PlayerController(new LibVlcMediaEngine(surface, VideoPresentationSizing.PrimaryMaximumEdge));
        controller.MediaOpened += PrimaryPlayer_MediaOpened;
        controller.MediaEnded += PrimaryPlayer_MediaEnded;
        controller.MediaFailed += PrimaryPlayer_MediaFailed;
        // Multicast handlers run in subscription order, so PrimaryPlayer_MediaFailed decides on
        // its retry before PrimaryPlayer_RestartFailed reads the rebuild flag.
        controller.MediaFailed += PrimaryPlayer_RestartFailed;
        controller.AudioTracksChanged += PrimaryPlayer_AudioTracksChanged;
        return controller;
    }

    private void PrimaryPlayer_AudioTracksChanged(object? sender, EventArgs e)
    {
        // Nothing is queued once the dispatcher is shutting down.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked inside the queued action because _player may have been replaced by the time
            // the Background-priority work runs.
            if (sender == _player)
                UpdateAudioTrackUi();
        }), DispatcherPriority.Background);
    }

    private void PrimaryPlayer_MediaOpened(object? sender, MediaEngineOpenedEventArgs e)
    {
        // Events from a replaced player, or arriving after the file was cleared, are ignored.
        if (sender != _player || _currentFile == null)
            return;

        string file = _currentFile;
        int openSerial = _openSerial;
        // Counts as a rebuild only when a rebuild is in progress and it belongs to the current
        // open serial; a newer open in between makes this a fresh open.
        bool rebuilt = _primaryGraphRebuildInProgress && _primaryGraphRebuildSerial == openSerial;
        _durationMs = e.DurationMs;
        _playbackTelemetry.MarkMediaOpened(_telemetryClock.Elapsed, e.VideoWidth, e.VideoHeight);
        PlaybackDiagnostics.Info("video", "media.opened", ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(file)),
            ("durationMs", _durationMs), ("width", e.VideoWidth), ("height", e.VideoHeight), ("elapsedMs", GetCurrentOpenElapsedMs()), ("rebuilt", rebuilt));

        // Uses the resume target when one is pending, otherwise 0, and clamps it to the range 0 to
        // duration−1. For example, a target of 125000 on a 120000 ms file becomes 119999.
        double startMs = _resumeSeekPending ? Math.Max(0, _resumeTargetMs) : 0;
        if (_durationMs > 0)
            startMs = Math.Min(startMs, Math.Max(0, _durationMs - 1));
        _startupPresentationPending = true;
        _startupPlaybackAnchorMs = startMs;
        if (_resumeSeekPending)
        {
            _player.PositionMs = startMs;
            // The "Resumed from" notice appears only for implicit resumes such as a saved
            // position; rebuilds set _pendingStartIsExplicit, so they stay silent.
            if (!_pendingStartIsExplicit && startMs > 0 && !_hardInterfaceHidden)
                ShowIndicator(Localized("Resumed from " + FormatTime(startMs), "Продолжение с " + FormatTime(startMs)), 2200);
        }
        // The pending start fields are consumed here, so a later open does not reuse them.
        _resumeSeekPending = false;
        _resumeTargetMs = 0;
        _pendingStartIsExplicit = false;

        // Pauses unless autoplay was requested; _isPlaying mirrors that choice.
        if (!_pendingAutoplay)
            _player.Pause();
        _isPlaying = _pendingAutoplay;
        _ended = false;
        _primaryGraphEnded = false;
        RevealStartupPresentation();

        ApplyPrimaryAudioLevel();
        RestorePreferredAudioTrack(file);
        // Per-file work such as subtitles, the colour-range probe, restoring the comparison and
        // releasing the playlist scan runs only on a fresh open, not when the same file is
        // rebuilt.
        if (!rebuilt)
        {
            BeginSubtitleAutoload(file, openSerial);
            BeginPrimaryColorRangeProbe(file, openSerial);
            RestorePendingComparisonAfterSwap();
            // QueuePlaylistLoad's folder scan waits for a request: a plain open makes it once its video is up.
            _playlistScanRequest?.TrySetResult(true);
        }

        if (PerformanceOverlay.Visibility == Visibility.Visible)
            _ = LoadPerformanceMetadataAsync();

        // The rebuild flags are cleared before the task completes, so its continuation sees a
        // settled state.
        _primaryGraphRebuildInProgress = false;
        _primaryGraphRebuildSerial = -1;
        var restartCompletion = _primaryRestartCompletion;
        _primaryRestartCompletion = null;
        // Completes with false when a pending rebuild was overtaken by a fresh open, and with true
        // when this open was that rebuild.
        restartCompletion?.TrySetResult(rebuilt);

        UpdateTimelineUi();
        RefreshMarkerTicks();
        UpdateAudioTrackUi();
        ApplyVisualTransform();
        UpdateControlVisibilityByMode(true);
    }

    // PrimaryPlayer_MediaFailed retries once on a fresh surface and keeps the rebuild flag for that retry;
    // once it has given up, the rebuild that waits for this graph has failed.
    private void PrimaryPlayer_RestartFailed(object? sender, MediaEngineFailedEventArgs e)
    {
        // While the rebuild flag is still set, the MediaFailed retry is in flight, so the task
        // stays pending.
        if (_primaryRestartCompletion == null || _primaryGraphRebuildInProgress)
            return;

        var restartCompletion = _primaryRestartCompletion;
        _primaryRestartCompletion = null;
        restartCompletion.TrySetResult(false);
    }

    /// <summary>
    /// Reopens the current file, or its proxy when _primaryPlaybackFile is set, on a fresh surface
    /// at the given position. It returns true only when MediaOpened reports the reopen as this
    /// serial's rebuild; it returns false with no file, on an open exception, after a failure, when
    /// superseded, or on close.
    /// </summary>
    private async Task<bool> RestartPrimaryPlaybackAsync(double positionMs, bool autoplay, string reason, string? indicatorText = null, bool restartComparison = false)
    {
        string? file = _currentFile;
        string? playbackFile = _primaryPlaybackFile ?? file;
        if (file == null || playbackFile == null)
            return false;

        // NaN or infinite positions fall back to 0, and the result is clamped to 0 to duration−1
        // in the same way as in MediaOpened.
        double startMs = double.IsFinite(positionMs) ? Math.Max(0, positionMs) : 0;
        if (_durationMs > 0)
            startMs = Math.Min(startMs, Math.Max(0, _durationMs - 1));
        PlaybackDiagnostics.Info("video", "graph.rebuild", ("serial", _openSerial), ("reason", reason), ("positionMs", startMs), ("autoplay", autoplay));

        // An earlier pending rebuild resolves false before being replaced.
        _primaryRestartCompletion?.TrySetResult(false);
        var completion = new TaskCompletionSource<bool>();
        _primaryRestartCompletion = completion;
        _primaryGraphRebuildInProgress = true;
        _primaryGraphRebuildSerial = _openSerial;
        CancelRelativeSeek();
        _seekPresentationSerial++;
        CancelSeekPreview();
        RestorePausedFrameRefreshMute();
        ResetStartupAudioSync();
        _ended = false;
        _primaryGraphEnded = false;
        _isPlaying = false;
        // These fields are read by PrimaryPlayer_MediaOpened: the start is explicit, so no resume
        // notice appears, and a resume seek is requested only when the start is after 0.
        _pendingAutoplay = autoplay;
        _pendingStartMs = startMs;
        _pendingStartIsExplicit = true;
        _resumeTargetMs = startMs;
        _resumeSeekPending = startMs > 0;

        try
        {
            RecreateVideoSurface();
            ApplyVisualTransform();
            // Rendering moves to a recreated surface before the open, and the current transform is
            // reapplied to it first.
            _player.Open(playbackFile);
        }
        catch (Exception exception)
        {
            _primaryGraphRebuildInProgress = false;
            _primaryGraphRebuildSerial = -1;
            // The ReferenceEquals guard clears the field only if it still holds this call's task,
            // not a newer one.
            if (ReferenceEquals(_primaryRestartCompletion, completion))
                _primaryRestartCompletion = null;
            completion.TrySetResult(false);
            PlaybackDiagnostics.Error("video", "graph.rebuild-failed", exception, ("serial", _openSerial), ("reason", reason));
            ShowUserError("Видео не открылось", "Не удалось передать файл встроенному видеодекодеру.", exception, "Проверь доступ к файлу или попробуй открыть другую копию.");
            UpdatePlayIcon();
            return false;
        }

        // External audio and the comparison restart right after the open is issued, without
        // waiting for MediaOpened.
        if (_externalAudioActive)
            RestartExternalAudio((long)startMs);
        if (restartComparison && _comparisonActive)
            RestartComparisonGraphForPrimaryRestart();
        if (indicatorText != null && !_hardInterfaceHidden)
            ShowIndicator(indicatorText, 1350);
        UpdateTimelineUi();
        // Resolved by MediaOpened, by PrimaryPlayer_RestartFailed, by a superseding rebuild, or by
        // closing.
        return await completion.Task;
    }

    /// <summary>
    /// Async work captures the serial and the file; both must still match, with the file name
    /// compared case-insensitively, for a result to be applied.
    /// </summary>
    private bool IsCurrentOpen(int openSerial, string file)
        => openSerial == _openSerial && string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase);

    private void RefreshNativeVideoVisibility()
    {
        if (VideoSurface == null) return;
        VideoSurface.Visibility = _primarySurfaceEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------ Play, pause, seek ------------------------------------------------------------

    private void TogglePlayPause()
    {
        if (_currentFile == null) return;
        // After the end, Play rebuilds from 0 with autoplay and also restarts the comparison,
        // instead of resuming the ended graph.
        if (_ended || _primaryGraphEnded)
        {
            _ = RestartPrimaryPlaybackAsync(0, true, "Повтор после завершения", null, true);
            UpdateControlVisibilityByMode(true);
            return;
        }

        // A pending startup presentation is dropped so the toggle takes effect immediately.
        if (_startupPresentationPending)
            CancelStartupPresentation();

        if (_isPlaying)
        {
            _player.Pause();
            PauseComparisonSurface(true);
            if (_externalAudioActive) _audioTracks.Pause();
            _isPlaying = false;
        }
        else
        {
            ApplyComparisonPlaybackRates();
            _player.ScrubbingEnabled = false;
            _player.Play();
            // External audio starts from the current video position, floored at 0.
            if (_externalAudioActive)
                PlayExternalAudio((long)Math.Max(0d, CurrentMs));
            _isPlaying = true;
            PlayComparisonSurface();
        }

        UpdatePlayIcon();
        UpdateControlVisibilityByMode(true);
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => TogglePlayPause();

    private void Back10Button_Click(object sender, RoutedEventArgs e) => SeekBy(-10);

    private void Forward10Button_Click(object sender, RoutedEventArgs e) => SeekBy(10);

    private void SeekBy(int seconds)
    {
        if (_currentFile == null || _durationMs <= 0) return;
        // Formatted with the invariant culture, so the label does not depend on regional digit
        // settings.
        string amount = Math.Abs(seconds).ToString(CultureInfo.InvariantCulture);
        QueueRelativeSeek(seconds * 1000, seconds >= 0
            ? Localized("Forward " + amount + " s", "Вперёд " + amount + " с")
            : Localized("Back " + amount + " s", "Назад " + amount + " с"));
    }

    private void QueueRelativeSeek(double deltaMs, string label, bool updateLabel = true)
    {
        if (_currentFile == null || _durationMs <= 0) return;
        // Passes the pending target when _relativeSeekPending is set, otherwise null, together
        // with the delta and the duration; SeekPlanning computes the resulting target.
        double target = SeekPlanning.AccumulateRelativeTarget(
            CurrentMs,
            _relativeSeekPending ? _relativeSeekTargetMs : null,
            deltaMs,
            _durationMs);
        _relativeSeekPending = true;
        _relativeSeekTargetMs = target;
        // A fast preview is needed only when paused on an engine that cannot seek paused frames
        // itself.
        _relativeSeekShowPreview = !_isPlaying && !_player.SupportsPausedFrameSeeking;
        SetPositionMs(target, true, label, _relativeSeekShowPreview);
        if (updateLabel)
            ShowIndicator(label + " · " + FormatTime(target), 1350);
        // The pending flag is cleared once the seek has been issued.
        _relativeSeekPending = false;
        UpdateTimelineUi();
    }

    private void CancelRelativeSeek()
    {
        _relativeSeekPending = false;
        _relativeSeekTargetMs = 0;
        _relativeSeekShowPreview = false;
    }

    // ------------------------------------------------------------ Timeline ------------------------------------------------------------

    private void StartTimelineInteraction(MouseButtonEventArgs e)
    {
        // A press during an ongoing drag is swallowed.
        if (_timelineDragMode != TimelineDragMode.None)
        {
            e.Handled = true;
            return;
        }
        if (_currentFile == null || _durationMs <= 0) return;

        TimelineDragMode mode = TimelineDragMode.Playback;
        // Walks up from the hit element to the canvas. A marker thumb wins only if its marker is
        // set (0 or more); any other hit scrubs playback.
        for (var current = e.OriginalSource as DependencyObject; current != null && current != TimelineCanvas; current = GetUiParent(current))
        {
            if (current == AThumb && _aMs >= 0) { mode = TimelineDragMode.MarkerA; break; }
            if (current == BThumb && _bMs >= 0) { mode = TimelineDragMode.MarkerB; break; }
        }

        _timelineDragMode = mode;
        if (mode == TimelineDragMode.Playback)
        {
            _isDraggingProgress = true;
            _timelineScrubActive = true;
            // Remembered because an ended graph is rebuilt by the seek, so intermediate seeks are
            // skipped until release.
            _timelineScrubStartedFromEndedGraph = _primaryGraphEnded;
            CancelRelativeSeek();
            if (_startupPresentationPending)
                CancelStartupPresentation();
            // Playback pauses for the scrub, and both the resume intent and the mute state are
            // saved so EndTimelineInteraction can restore them.
            _resumeAfterTimelineScrub = _isPlaying;
            if (_isPlaying)
            {
                _player.Pause();
                PauseComparisonSurface(false);
                if (_externalAudioActive) _audioTracks.Pause();
                _isPlaying = false;
            }
            _mutedBeforeTimelineScrub = _player.IsMuted;
            _player.IsMuted = true;
        }
        else
        {
            _isDraggingMarker = true;
        }

        // Capturing the mouse lets moves and the release arrive even outside the canvas; losing
        // capture ends the interaction.
        TimelineCanvas.CaptureMouse();
        UpdateTimelineInteraction(e.GetPosition(TimelineCanvas).X, endInteraction: false);
        e.Handled = true;
    }

    private void UpdateTimelineInteraction(double x, bool endInteraction)
    {
        double width = TimelineCanvas.ActualWidth;
        if (width <= 0 || _durationMs <= 0) return;
        // Maps x to time, for example x = 200 on an 800-wide canvas with 60000 ms gives 15000 ms.
        // Points past the right edge clamp to 1 and then to duration−1, here 59999.
        double ms = Math.Clamp(x / width, 0, 1) * _durationMs;
        ms = Math.Min(ms, Math.Max(0, _durationMs - 1));

        switch (_timelineDragMode)
        {
            case TimelineDragMode.Playback:
                _pendingTimelineScrubMs = ms;
                PositionProgressThumb(ms / _durationMs);
                CurrentTimeText.Text = FormatTime(ms);
                // An ended graph is rebuilt by the seek itself: rebuild once, where the scrub is released.
                if (_timelineScrubStartedFromEndedGraph && !endInteraction) return;
                // While dragging, it shows a fast preview without refreshing the paused frame; on
                // release it seeks with a paused-frame refresh.
                SetPositionMs(ms, refreshPausedFrame: endInteraction, Localized("Timeline", "Таймлайн"), showFastPreview: !endInteraction);
                break;
            case TimelineDragMode.MarkerA:
                _aMs = ms;
                PositionMarkerThumbs();
                break;
            case TimelineDragMode.MarkerB:
                _bMs = ms;
                PositionMarkerThumbs();
                break;
        }
    }

    private void EndTimelineInteraction()
    {
        // The state is captured and cleared before releasing capture. ReleaseMouseCapture raises
        // LostMouseCapture, which then finds the mode None and does not end the interaction a
        // second time.
        TimelineDragMode mode = _timelineDragMode;
        bool resume = _resumeAfterTimelineScrub;
        _timelineDragMode = TimelineDragMode.None;
        _isDraggingProgress = false;
        _isDraggingMarker = false;
        _timelineScrubActive = false;
        _resumeAfterTimelineScrub = false;
        _timelineScrubStartedFromEndedGraph = false;
        if (TimelineCanvas.IsMouseCaptured)
            TimelineCanvas.ReleaseMouseCapture();

        if (mode == TimelineDragMode.Playback)
        {
            _player.IsMuted = _mutedBeforeTimelineScrub;
            // Playback resumes only if it was playing before and the media is still open, not
            // ended, and not being rebuilt.
            if (resume && _currentFile != null && !_ended && !_primaryGraphEnded && !_primaryGraphRebuildInProgress)
            {
                ApplyComparisonPlaybackRates();
                _player.ScrubbingEnabled = false;
                _player.Play();
                if (_externalAudioActive)
                    PlayExternalAudio((long)Math.Max(0d, CurrentMs));
                _isPlaying = true;
                PlayComparisonSurface();
            }
        }
        else if (mode is TimelineDragMode.MarkerA or TimelineDragMode.MarkerB)
        {
            // Marker drags can cross each other, so the A and B points are normalized after the
            // drag.
            NormalizeABPoints(true);
            UpdateMarkerVisibility();
        }

        UpdateTimelineUi();
        UpdateControlVisibilityByMode(true);
    }

    private void TimelineCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_timelineDragMode != TimelineDragMode.None)
            EndTimelineInteraction();
    }

    // ------------------------------------------------------------ Volume, speed, loop ------------------------------------------------------------

    private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes during settings load or before the player exists.
        if (!_settingsLoaded || _player == null) return;
        int volume = (int)Math.Round(Math.Clamp(e.NewValue, 0, 100));
        // Runs before the equality check, so the player level follows the slider even when the
        // stored volume is unchanged.
        ApplyPrimaryAudioLevel();
        if (volume == _settings.Volume) return;
        _settings.Volume = volume;
        SavePlayerSettings();
        ShowIndicator(Localized("Volume " + volume + "%", "Громкость " + volume + "%"), 1000);
    }

    private void ChangeVolume(int delta)
    {
        // Only moves the slider; VolumeSlider_ValueChanged then applies, saves and announces the
        // change.
        VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + delta, 0, 100);
    }

    private void ApplyPrimaryAudioLevel()
    {
        if (_player == null || VolumeSlider == null) return;
        int volume = (int)Math.Round(Math.Clamp(VolumeSlider.Value, 0, 100));
        // With external audio active, the primary player is kept silent and the level goes to the
        // audio tracks instead.
        if (_externalAudioActive)
        {
            _player.Volume = 0;
            _player.IsMuted = true;
            _audioTracks.SetVolume(volume);
            return;
        }

        // The slider's 0–100 maps to 0.0–1.0, for example 65 gives 0.65.
        _player.Volume = volume / 100.0;
        // A scrub or a paused-frame repaint restores its own saved mute state; that state is now "audible".
        if (_timelineScrubActive) _mutedBeforeTimelineScrub = false;
        if (_pausedFrameRefreshMuteActive) _mutedBeforePausedFrameRefresh = false;
        // Stays muted while a scrub or a paused-frame repaint owns the mute, and is audible
        // otherwise.
        _player.IsMuted = _timelineScrubActive || _pausedFrameRefreshMuteActive;
    }

    private void ChangeRate(int direction)
    {
        // Math.Sign makes any positive or negative direction move one step, and the index clamps
        // at both ends. For example, stepping up from 4.0 stays at 4.0.
        _rateIndex = Math.Clamp(_rateIndex + Math.Sign(direction), 0, _rates.Length - 1);
        double rate = _rates[_rateIndex];
        _player.PlaybackRate = rate;
        _audioTracks.SetRate((float)rate);
        ApplyComparisonPlaybackRates();
        // "0.##" trims zeros, so 1.0 shows as "1×" and 0.25 as "0.25×".
        string text = rate.ToString("0.##", CultureInfo.InvariantCulture) + "×";
        ShowIndicator(Localized("Speed " + text, "Скорость " + text), 1350);
    }

    private void ToggleLoop()
    {
        _loop = !_loop;
        UpdateTimelineUi();
        ShowIndicator(_loop
            ? Localized("Loop on", "Повтор включён")
            : Localized("Loop off", "Повтор выключен"), 1350);
    }

    private void LoopButton_Click(object sender, RoutedEventArgs e) => ToggleLoop();

    // ------------------------------------------------------------ Window chrome ------------------------------------------------------------

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => ToggleWindowMaximized();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void FullButton_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void HardHideButton_Click(object sender, RoutedEventArgs e) => ToggleHardInterface();

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Window dragging is off in fullscreen and needs the left button held.
        if (_isFullscreen || e.ButtonState != MouseButtonState.Pressed) return;
        DragMove();
    }

    // ------------------------------------------------------------ View transform ------------------------------------------------------------

    private void ApplyVisualTransform()
    {
        double scaleX = VideoViewTransformService.GetScaleX(_zoom, _mirrorHorizontal);
        double scaleY = VideoViewTransformService.GetScaleY(_zoom, _mirrorVertical);
        // In shared comparison mode, the whole transform sits on the shared layer and the
        // per-surface layers are reset to identity so it is not applied twice. Otherwise the
        // primary, seek-preview and comparison layers get the same values so they line up.
        if (_comparisonActive && _comparisonSharedTransform)
        {
            SetViewTransform(SharedZoomScale, SharedVideoRotate, SharedVideoTranslate, scaleX, scaleY, _rotation, _panX, _panY);
            SetViewTransform(ZoomScale, VideoRotate, VideoTranslate, 1, 1, 0, 0, 0);
            SetViewTransform(SeekPreviewZoomScale, SeekPreviewRotate, SeekPreviewTranslate, 1, 1, 0, 0, 0);
            SetViewTransform(ComparisonZoomScale, ComparisonVideoRotate, ComparisonVideoTranslate, 1, 1, 0, 0, 0);
        }
        else
        {
            SetViewTransform(SharedZoomScale, SharedVideoRotate, SharedVideoTranslate, 1, 1, 0, 0, 0);
            SetViewTransform(ZoomScale, VideoRotate, VideoTranslate, scaleX, scaleY, _rotation, _panX, _panY);
            SetViewTransform(SeekPreviewZoomScale, SeekPreviewRotate, SeekPreviewTranslate, scaleX, scaleY, _rotation, _panX, _panY);
            SetViewTransform(ComparisonZoomScale, ComparisonVideoRotate, ComparisonVideoTranslate, scaleX, scaleY, _rotation, _panX, _panY);
        }

        if (ViewTransformStatusText != null)
            ViewTransformStatusText.Text = UiLocalization.Translate(VideoViewTransformService.Describe(new VideoViewTransformSnapshot(
                _zoom, _panX, _panY, _rotation, _mirrorHorizontal, _mirrorVertical)), _settings.Language);
        // The comparison wipe geometry depends on the transform, so it is recomputed afterwards.
        if (_comparisonActive)
            UpdateComparisonWipeGeometry();
    }

    /// <summary>
    /// Any null transform is skipped, leaving the others to be set.
    /// </summary>
    private static void SetViewTransform(ScaleTransform? scale, RotateTransform? rotate, TranslateTransform? translate,
        double scaleX, double scaleY, double angle, double x, double y)
    {
        if (scale != null) { scale.ScaleX = scaleX; scale.ScaleY = scaleY; }
        if (rotate != null) rotate.Angle = angle;
        if (translate != null) { translate.X = x; translate.Y = y; }
    }

    /// <summary>
    /// Resets only the fields; callers must call ApplyVisualTransform for the change to appear.
    /// </summary>
    private void ResetVisualTransform()
    {
        _zoom = 1;
        _panX = 0;
        _panY = 0;
        _rotation = 0;
        _mirrorHorizontal = false;
        _mirrorVertical = false;
    }

    private void ResetAllVisualTransforms()
    {
        ResetVisualTransform();
        // Any active pan drag ends before the reset view is applied.
        EndPanning();
        ApplyVisualTransform();
        ShowIndicator(Localized("Original view", "Исходный вид"), 1350);
    }

    private void ResetViewTransformButton_Click(object sender, RoutedEventArgs e) => ResetAllVisualTransforms();

    private bool CanPanCurrentTransform() => VideoViewTransformService.CanPan(_zoom, _rotation);

    /// <summary>
    /// Pan is limited to half the overflow of the scaled bounds. For example, a 1000×500 viewport
    /// at zoom 2 allows ±500 horizontally and ±250 vertically. At 90° the bounds swap to 1000×2000,
    /// allowing 0 horizontally and ±750 vertically.
    /// </summary>
    private void ClampPan()
    {
        if (!CanPanCurrentTransform())
        {
            _panX = 0;
            _panY = 0;
            return;
        }

        // In shared comparison mode the whole root is the viewport; otherwise it is the primary
        // video host.
        FrameworkElement viewport = _comparisonActive && _comparisonSharedTransform ? Root : PrimaryVideoHost;
        double width = Math.Max(0, viewport.ActualWidth);
        double height = Math.Max(0, viewport.ActualHeight);
        double zoom = Math.Clamp(_zoom, 1, 4);
        bool quarterTurn = VideoViewTransformService.NormalizeRotation(_rotation) is 90 or 270;
        double boundsWidth = (quarterTurn ? height : width) * zoom;
        double boundsHeight = (quarterTurn ? width : height) * zoom;
        double maximumX = Math.Max(0, (boundsWidth - width) / 2);
        double maximumY = Math.Max(0, (boundsHeight - height) / 2);
        _panX = Math.Clamp(_panX, -maximumX, maximumX);
        _panY = Math.Clamp(_panY, -maximumY, maximumY);
    }

    private void RotateVideo()
    {
        // Pan is clamped again after rotation, because a quarter turn swaps which axis overflows.
        _rotation = VideoViewTransformService.NormalizeRotation(_rotation + 90);
        ClampPan();
        ApplyVisualTransform();
        ShowIndicator(Localized("Rotation " + _rotation + "°", "Поворот " + _rotation + "°"), 1350);
    }

    private void ToggleHorizontalMirror()
    {
        _mirrorHorizontal = !_mirrorHorizontal;
        ClampPan();
        ApplyVisualTransform();
        ShowIndicator(_mirrorHorizontal
            ? Localized("Horizontal mirror on", "Отражение по горизонтали включено")
            : Localized("Horizontal mirror off", "Отражение по горизонтали выключено"), 1350);
    }

    private void ToggleVerticalMirror()
    {
        _mirrorVertical = !_mirrorVertical;
        ClampPan();
        ApplyVisualTransform();
        ShowIndicator(_mirrorVertical
            ? Localized("Vertical mirror on", "Отражение по вертикали включено")
            : Localized("Vertical mirror off", "Отражение по вертикали выключено"), 1350);
    }

    private void RotateViewButton_Click(object sender, RoutedEventArgs e) => RotateVideo();

    private void HorizontalMirrorButton_Click(object sender, RoutedEventArgs e) => ToggleHorizontalMirror();

    private void VerticalMirrorButton_Click(object sender, RoutedEventArgs e) => ToggleVerticalMirror();

    private void HideViewTransformPopover()
    {
        if (ViewTransformPopover != null)
        {
            ViewTransformPopover.Visibility = Visibility.Collapsed;
        }
    }

    private void ViewTransformButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewTransformPopover.Visibility == Visibility.Visible)
        {
            HideViewTransformPopover();
            return;
        }

        // Opening this popover closes the file actions popover and brings back an interface that
        // was hard-hidden.
        HideFileActionsPopover();
        _hardInterfaceHidden = false;
        ApplyVisualTransform();
        ViewTransformPopover.Visibility = Visibility.Visible;
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
    }

    private void CloseViewTransformButton_Click(object sender, RoutedEventArgs e) => HideViewTransformPopover();

    // ------------------------------------------------------------ Overlays ------------------------------------------------------------

    private void HelpOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void PerformanceButton_Click(object sender, RoutedEventArgs e) => TogglePerformanceOverlay();

    private void ClosePerformanceButton_Click(object sender, RoutedEventArgs e) => ClosePerformanceOverlay();

    private void CopyPerformanceSnapshotButton_Click(object sender, RoutedEventArgs e) => CopyPerformanceSnapshot();

    private void CloseFileInfoButton_Click(object sender, RoutedEventArgs e) => CloseFileInfoOverlay();

    private void RenderFileInfo(MediaFileMetadata info)
    {
        string unknown = Localized("Unknown", "Неизвестно");
        // Rows are rebuilt on every call. Missing or non-positive values show as "Unknown", and
        // the status reads as loaded only when info is the cached metadata instance.
        FileInfoRowsPanel.Children.Clear();
        AddFileInfoRow(Localized("File", "Файл"), Path.GetFileName(info.FullPath));
        AddFileInfoRow(Localized("Resolution", "Разрешение"), info.Width is > 0 && info.Height is > 0 ? $"{info.Width} × {info.Height}" : unknown);
        AddFileInfoRow("FPS", info.Fps is > 0 ? info.Fps.Value.ToString("0.###", CultureInfo.InvariantCulture) : unknown);
        AddFileInfoRow(Localized("Duration", "Длительность"), info.DurationMs is > 0 ? FormatPreciseTime(info.DurationMs.Value) : unknown);
        AddFileInfoRow(Localized("Video codec", "Видеокодек"), string.IsNullOrWhiteSpace(info.VideoCodec) ? unknown : info.VideoCodec.Trim());
        AddFileInfoRow(Localized("Colour", "Цвет"), string.IsNullOrWhiteSpace(info.ColorDescription) ? unknown : info.ColorDescription.Trim());
        FileInfoStatusText.Text = ReferenceEquals(info, _cachedMediaInfo)
            ? Localized("Technical details loaded", "Технические параметры загружены")
            : Localized("Reading technical details…", "Читаю технические параметры…");
    }

    private void AddFileInfoRow(string label, string value)
    {
        // Two columns: a fixed 110-unit label and a value that fills the rest and is trimmed with
        // an ellipsis, with the full text in the tooltip.
        var row = new Grid { Margin = new Thickness(0, 3, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromArgb(130, 255, 255, 255)),
            VerticalAlignment = VerticalAlignment.Center
        });
        var valueText = new TextBlock
        {
            Text = value,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = value
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        FileInfoRowsPanel.Children.Add(row);
        ApplyDynamicInterfaceScale(row);
    }

    // ------------------------------------------------------------ Settings overlay, operations ------------------------------------------------------------

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => ToggleSettings();

    private void CloseSettingsButton_Click(object sender, RoutedEventArgs e) => CloseSettingsOverlay();

    private void SettingsOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the overlay, not clicks on its contents.
        if (!ReferenceEquals(e.OriginalSource, SettingsOverlay)) return;
        CloseSettingsOverlay();
        e.Handled = true;
    }

    private void CloseSettingsOverlay()
    {
        // While the startup gate is active, the overlay stays open.
        if (_proStartupGateActive) return;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        UpdateControlVisibilityByMode(true);
    }

    private void CancelOperationButton_Click(object sender, RoutedEventArgs e) => CancelActiveFileOperation();

    // ------------------------------------------------------------ External audio ------------------------------------------------------------

    private void BeginExternalAudioPreparation(string file, int openSerial)
    {
        // Any earlier preparation is cancelled first. Volume, rate and the saved track choice are
        // read on the UI thread before the background work starts.
        CancelExternalAudioPreparation();
        var cancellation = new CancellationTokenSource();
        _audioPreparationCancellation = cancellation;
        int volume = (int)Math.Round(Math.Clamp(VolumeSlider.Value, 0, 100));
        float rate = (float)_player.PlaybackRate;
        int? preferredTrackId = _settings.AudioTrackSelections.TryGetValue(GetPlaybackPositionKey(file), out int trackId) ? trackId : null;
        _audioPreparationTask = PrepareExternalAudioAsync(file, openSerial, volume, rate, preferredTrackId, cancellation.Token);
    }

    private async Task PrepareExternalAudioAsync(string file, int openSerial, int volume, float rate, int? preferredTrackId, CancellationToken cancellationToken)
    {
        try
        {
            // The delay lets quick file switches cancel the work, or make it stale, before any
            // parsing happens.
            await Task.Delay(ExternalAudioPreparationDelayMs, cancellationToken);
            if (!IsCurrentOpen(openSerial, file)) return;
            // Prepare parses the media synchronously (up to 2 s), so it stays off the UI thread.
            bool prepared = await Task.Run(() => _audioTracks.Prepare(file, volume, rate, preferredTrackId), cancellationToken);
            // Checked again after the background work, because a new open may have started
            // meanwhile.
            if (cancellationToken.IsCancellationRequested || !IsCurrentOpen(openSerial, file)) return;
            _externalAudioPrepared = prepared;
            UpdateAudioTrackUi();
            if (prepared)
                RestorePreferredAudioTrack(file);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error("audio", "preparation.failed", exception, ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(file)));
        }
    }

    private void CancelExternalAudioPreparation()
    {
        // The fields are cleared before cancelling, so a new preparation can start cleanly; a
        // throw from Cancel is ignored.
        var cancellation = _audioPreparationCancellation;
        _audioPreparationCancellation = null;
        _audioPreparationTask = null;
        if (cancellation == null) return;
        try { cancellation.Cancel(); } catch { }
        cancellation.Dispose();
    }

    /// <summary>
    /// Does nothing unless preparation succeeded. A start-ready track resumes or seeks directly;
    /// otherwise it starts, and when playing it arms startup sync, recording anchor and video
    /// positions for MonitorStartupAudioSync.
    /// </summary>
    private void ActivateExternalAudio(double positionMs, bool play)
    {
        if (!_externalAudioPrepared) return;
        long position = (long)Math.Max(0, positionMs);
        _externalAudioActive = true;
        ApplyPrimaryAudioLevel();
        _audioDriftBreachSamples = 0;
        _audioLastHardSeekUtc = DateTime.UtcNow;
        SuppressAutomaticAudioResync();
        if (_audioTracks.IsStartReady)
        {
            if (play)
                _audioTracks.ResumePrepared(position);
            else
                _audioTracks.Seek(position);
            return;
        }

        _audioTracks.Start(position, play);
        if (!play) return;
        var now = DateTime.UtcNow;
        _audioWaitingForVideoProgress = true;
        _audioStartupCommitInProgress = false;
        _audioStartupAnchorPositionMs = position;
        _audioStartupVideoPositionMs = Math.Max(0, CurrentMs);
        _audioStartupProgressSamples = 0;
        _audioStartupStartedUtc = now;
        _audioStartupLastSampleUtc = now;
    }

    /// <summary>
    /// Returns false when no startup sync is active, and true while startup sync owns the audio.
    /// Each call feeds the policy the previous sample and the current video position. On commit,
    /// audio jumps to the video position, a pending startup presentation is revealed, and the state
    /// is reset.
    /// </summary>
    private bool MonitorStartupAudioSync(DateTime nowUtc)
    {
        if (!_audioWaitingForVideoProgress) return false;
        if (_audioStartupCommitInProgress) return true;

        double videoMs = Math.Max(0, CurrentMs);
        var decision = PlaybackSynchronizationPolicy.EvaluateStartup(
            _audioStartupStartedUtc,
            _audioStartupLastSampleUtc,
            _audioStartupVideoPositionMs,
            videoMs,
            nowUtc,
            _player.PlaybackRate,
            _audioTracks.IsStartReady,
            _audioStartupProgressSamples);
        _audioStartupProgressSamples = decision.ProgressSamples;
        _audioStartupVideoPositionMs = videoMs;
        _audioStartupLastSampleUtc = nowUtc;
        if (!decision.ShouldCommit) return true;

        // Set before the seek, so a call arriving during the commit returns without evaluating
        // again.
        _audioStartupCommitInProgress = true;
        PlaybackDiagnostics.Info("sync", "audio.startup-committed", ("serial", _openSerial), ("anchorMs", _audioStartupAnchorPositionMs),
            ("videoMs", videoMs), ("samples", decision.ProgressSamples), ("timedOut", decision.TimedOut));
        SeekExternalAudio((long)videoMs);
        if (_startupPresentationPending)
            RevealStartupPresentation();
        ResetStartupAudioSync();
        return true;
    }

    /// <summary>
    /// Returns startup sync to idle; the timestamps go back to default.
    /// </summary>
    private void ResetStartupAudioSync()
    {
        _audioWaitingForVideoProgress = false;
        _audioStartupCommitInProgress = false;
        _audioStartupProgressSamples = 0;
        _audioStartupAnchorPositionMs = 0;
        _audioStartupVideoPositionMs = 0;
        _audioStartupStartedUtc = default;
        _audioStartupLastSampleUtc = default;
    }
}
