/*
 * Keeps the playback UI in step with the player. It refreshes the visible frame after a seek while
 * paused, and shows ffmpeg-extracted seek preview images over the video. Timer ticks drive the
 * timeline, subtitles, external-audio drift recovery, comparison sync and position checkpoints. It
 * also maintains the performance overlay and turns timeline mouse input into drag updates. Async
 * work is matched to its request through shared serial counters (_seekPresentationSerial,
 * _seekPreviewSerial, _openSerial), so results from a superseded seek, preview or opened file are
 * dropped rather than applied. Cancellation sources live in fields, and each cancel helper clears
 * the field before cancelling so no one disposes a source twice.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Async void, so callers fire and forget it. There are three outcomes: a player that can seek
    /// while paused only needs scrubbing turned off; a playing player just schedules the end of the
    /// scrub window; otherwise a muted play-then-pause nudge forces the paused frame to repaint.
    /// </summary>
    private async void RefreshPausedFrameIfPaused(int seekSerial)
    {
        if (_currentFile == null) return;
        if (!_isPlaying && _player.SupportsPausedFrameSeeking)
        {
            // A real paused player can update its actual frame directly. Do not
            // temporarily unmute the media stream just to force a redraw.
            _player.ScrubbingEnabled = false;
            UpdateTimelineUi();
            return;
        }
        if (_isPlaying)
        {
            // The task is deliberately not awaited; the 220 ms scrub window closes on its own
            // timeline.
            EndSeekScrubbingWindowAsync(seekSerial);
            return;
        }
        // This timestamp is both the throttle clock and the ownership token that
        // OwnsPausedFrameRefresh later compares against _lastPausedFrameRefresh.
        var now = DateTime.Now;
        // Refreshes closer than 28 ms apart are skipped. For example, a second seek 20 ms after
        // the first returns here and leaves the first refresh, still inside its 75 ms delay, to
        // pause and unmute.
        if ((now - _lastPausedFrameRefresh).TotalMilliseconds < 28)
        {
            EndSeekScrubbingWindowAsync(seekSerial);
            return;
        }
        _lastPausedFrameRefresh = now;
        // A brief playing->paused transition forces a repaint; keep the stream
        // muted while that correction is visible.
        if (!_pausedFrameRefreshMuteActive)
        {
            // The user's mute state is captured only on the first overlapping refresh, so a later
            // refresh never records the forced mute as the state to restore.
            _mutedBeforePausedFrameRefresh = _player.IsMuted;
            _pausedFrameRefreshMuteActive = true;
        }
        try
        {
            _player.IsMuted = true;
            _player.Play();
            await Task.Delay(75);
            // If a newer seek took ownership or the file was closed during the delay, the pause is
            // left to whoever now owns the refresh; the finally block still runs.
            if (!OwnsPausedFrameRefresh(seekSerial, now) || _currentFile == null) return;
            // If playback was started by the user during the 75 ms nudge, the player is left
            // playing.
            if (!_isPlaying)
            {
                try { _player.Pause(); } catch { }
            }
        }
        catch { }
        finally
        {
            // Only the owning refresh restores mute and finishes scrubbing, which keeps a
            // throttled newer seek from unmuting while the nudge is still playing.
            if (OwnsPausedFrameRefresh(seekSerial, now))
            {
                RestorePausedFrameRefreshMute();
                _player.ScrubbingEnabled = false;
                UpdateTimelineUi();
            }
        }
    }

    // A newer seek whose refresh was throttled leaves the pause and the mute to the refresh still in flight.
    private bool OwnsPausedFrameRefresh(int seekSerial, DateTime started)
        => seekSerial == _seekPresentationSerial || (_pausedFrameRefreshMuteActive && _lastPausedFrameRefresh == started);

    /// <summary>
    /// Idempotent: the flag is cleared before the mute is restored, so repeated calls, or a setter
    /// that throws, cannot restore twice.
    /// </summary>
    private void RestorePausedFrameRefreshMute()
    {
        if (!_pausedFrameRefreshMuteActive) return;
        _pausedFrameRefreshMuteActive = false;
        try { _player.IsMuted = _mutedBeforePausedFrameRefresh; } catch { }
    }

    /// <summary>
    /// Turns scrubbing off 220 ms after a seek, unless a newer seek has started in the meantime or
    /// the user is still dragging the timeline.
    /// </summary>
    private async Task EndSeekScrubbingWindowAsync(int seekSerial)
    {
        await Task.Delay(220);
        if (seekSerial != _seekPresentationSerial || _timelineScrubActive) return;
        try
        {
            _player.ScrubbingEnabled = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Extracts a still frame at targetMs with ffmpeg and overlays it on the video until playback
    /// catches up. Each call cancels the previous preview first. Without a file, an ffmpeg path or
    /// the file on disk, nothing is shown.
    /// </summary>
    private async void BeginSeekPreview(double targetMs, int seekSerial)
    {
        CancelSeekPreview();
        var file = _currentFile;
        var ffmpeg = ResolveFfmpegPath();
        if (file == null || ffmpeg == null || !File.Exists(file)) return;

        // CancelSeekPreview has already bumped the serial; bumping again here gives this preview a
        // unique value that later calls will outdate.
        var previewSerial = ++_seekPreviewSerial;
        var openSerial = _openSerial;
        // Captured up front, so the hide decision reflects the state at the moment of the seek,
        // not at the moment the frame arrives.
        var shouldAutoHide = _isPlaying || _resumeAfterTimelineScrub;
        var qualityMode = GetSeekPreviewQualityMode();
        var cancellation = new CancellationTokenSource();
        var cancellationToken = cancellation.Token;
        // Stored so that the next BeginSeekPreview or CancelSeekPreview can cancel and dispose
        // this run.
        _seekPreviewCancellation = cancellation;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // Scrub updates are high frequency. An old 1080p30-source frame is
            // useless once the user has moved on, so now/interactive requests
            // use a strict display deadline while ordinary previews keep waiting.
            FrameExtractionResult capture;
            // A linked source lets the fast-mode deadline cancel only the extraction, while the
            // outer token still reflects whether the preview itself was cancelled.
            using (var extractionCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Only Fast mode gets a hard extraction deadline; other quality modes wait for
                // ffmpeg to finish.
                if (qualityMode == SeekPreviewQualityMode.Fast)
                    extractionCancellation.CancelAfter(FrameCaptureService.FastSeekPreviewExtractionDeadlineMs);
                capture = await Task.Run(() => FrameCaptureService.ExtractSeekPreviewAsync(
                    ffmpeg, file, TimeSpan.FromMilliseconds(targetMs), qualityMode,
                    extractionCancellation.Token),
                    extractionCancellation.Token);
            }
            // The deadline is logged only when the outer token is still live and this preview and
            // seek are still current, which means the CancelAfter deadline caused the cancellation
            // rather than a newer request.
            if (capture.Cancelled)
            {
                if (!cancellationToken.IsCancellationRequested &&
                    previewSerial == _seekPreviewSerial &&
                    seekSerial == _seekPresentationSerial)
                    PlaybackDiagnostics.Info("seek", "preview.deadline",
                        ("serial", openSerial), ("targetMs", targetMs),
                        ("deadlineMs", FrameCaptureService.FastSeekPreviewExtractionDeadlineMs));
                return;
            }
            // A failed capture is dropped, and so is any newer preview, seek or open, or a change
            // of file made while ffmpeg ran.
            if (!capture.Success || capture.Bitmap == null ||
                cancellation.IsCancellationRequested ||
                previewSerial != _seekPreviewSerial ||
                seekSerial != _seekPresentationSerial ||
                openSerial != _openSerial ||
                !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;
            // Elapsed time includes queueing and extraction. FrameCaptureService decides, per
            // quality mode, whether the frame is still worth showing.
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started);
            if (!FrameCaptureService.IsSeekPreviewFresh(qualityMode, elapsed))
            {
                // Navigation outran this work. Discard it silently; the video
                // surface remains the authoritative—possibly still blank—state.
                PlaybackDiagnostics.Info("seek", "preview.discarded-late",
                    ("serial", openSerial), ("targetMs", targetMs),
                    ("elapsedMs", elapsed.TotalMilliseconds),
                    ("displayDeadlineMs", FrameCaptureService.FastSeekPreviewDisplayDeadlineMs));
                return;
            }

            // A running fade animation would override the local Opacity value, so it is removed
            // before the surface is reset to fully opaque.
            SeekPreviewSurface.BeginAnimation(UIElement.OpacityProperty, null);
            SeekPreviewSurface.Opacity = 1;
            SeekPreviewSurface.Source = capture.Bitmap;
            SeekPreviewSurface.Visibility = Visibility.Visible;
            PlaybackDiagnostics.Info("seek", "preview.ready",
                ("serial", openSerial), ("targetMs", targetMs),
                ("elapsedMs", elapsed.TotalMilliseconds),
                ("quality", qualityMode), ("autoHide", shouldAutoHide));
            // Source-quality previews shown while paused stay visible until
            // replaced; all others fade out after a short hold.
            if (!shouldAutoHide &&
                qualityMode == SeekPreviewQualityMode.Source) return;
            // Hold times: Fast while playing 280 ms, Fast while paused 520 ms, every other shown
            // case 700 ms; the fade then takes 110 ms for Fast and 140 ms otherwise.
            var hold = qualityMode == SeekPreviewQualityMode.Fast
                ? (shouldAutoHide ? 280 : 520)
                : 700;
            var fadeMs = qualityMode == SeekPreviewQualityMode.Fast
                ? 110
                : 140;
            // Cancellation throws OperationCanceledException from the delay, which is swallowed
            // below and leaves hiding to CancelSeekPreview.
            await Task.Delay(hold, cancellationToken);
            if (previewSerial != _seekPreviewSerial || cancellation.IsCancellationRequested) return;
            SeekPreviewSurface.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(fadeMs)));
            // The extra 10 ms lets the fade reach zero before the surface is collapsed.
            await Task.Delay(fadeMs + 10, cancellationToken);
            // A newer preview may own the surface by now; hiding then would erase its frame.
            if (previewSerial == _seekPreviewSerial) HideSeekPreviewSurface();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the exception type is logged; a failed preview shows nothing and leaves the
            // player untouched.
            PlaybackDiagnostics.Warning("seek", "preview.failed",
                ("serial", openSerial),
                ("reason", exception.GetType().Name));
        }
    }

    /// <summary>
    /// Bumping the serial also invalidates a preview already past its cancellation checks. The
    /// field is cleared before Cancel so nothing else picks up the source being disposed.
    /// </summary>
    private void CancelSeekPreview()
    {
        _seekPreviewSerial++;
        var cancellation = _seekPreviewCancellation;
        _seekPreviewCancellation = null;
        try { cancellation?.Cancel(); } catch { }
        cancellation?.Dispose();
        HideSeekPreviewSurface();
    }

    /// <summary>
    /// Returns when the element does not exist yet. It restores Opacity to 1 and removes any
    /// animation, so the next preview starts visible.
    /// </summary>
    private void HideSeekPreviewSurface()
    {
        if (SeekPreviewSurface == null) return;
        SeekPreviewSurface.BeginAnimation(UIElement.OpacityProperty, null);
        SeekPreviewSurface.Opacity = 1;
        SeekPreviewSurface.Source = null;
        SeekPreviewSurface.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fast UI tick. Minimized windows skip all work. Subtitles update even with no file open, but
    /// the timeline only updates while a file is open.
    /// </summary>
    private void PlaybackUiTimer_Tick(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized) return;
        UpdateSubtitleDisplay();

        // A window closed by OnClosed must not resurrect a dead player.
        if (_currentFile == null) return;
        UpdateTimelineUi();
    }

    /// <summary>
    /// Slow UI tick. It runs the countdown, control visibility and telemetry, then three throttled
    /// jobs: external-audio drift recovery, comparison-player sync, and a position checkpoint every
    /// 5 seconds.
    /// </summary>
    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        UpdateAccountCountdown();
        UpdateControlVisibilityByMode();
        UpdatePlaybackTelemetry();
        var now = DateTime.UtcNow;
        // While the startup audio monitor reports it is busy, the regular drift check stays off so
        // the two do not both seek the audio.
        var startupAudioDisciplineBusy = MonitorStartupAudioSync(now);

        if (!startupAudioDisciplineBusy &&
            _externalAudioActive &&
            _isPlaying &&
            !_timelineScrubActive &&
            !_resumeSeekPending &&
            now >= _audioResyncNotBeforeUtc)
        {
            // Drift is sampled at most once per AudioMonitorIntervalMs, even though the tick may
            // run more often.
            if ((now - _audioLastSyncCheckUtc).TotalMilliseconds >= AudioMonitorIntervalMs)
            {
                _audioLastSyncCheckUtc = now;
                var videoMs = Math.Max(0, CurrentMs);
                var audioMs = _audioTracks.Time;
                _playbackTelemetry.ObserveAudioDrift(videoMs, audioMs);
                // The policy returns an updated breach count that is carried between ticks, so
                // recovery depends on successive samples rather than on one reading.
                var decision = PlaybackSynchronizationPolicy.EvaluateAudioDrift(
                    videoMs, audioMs, _audioDriftBreachSamples,
                    now, _audioLastHardSeekUtc);
                _audioDriftBreachSamples = decision.BreachSamples;
                if (decision.ShouldRecover)
                {
                    PlaybackDiagnostics.Warning("sync", "audio.recovery-seek",
                        ("serial", _openSerial), ("videoMs", videoMs),
                        ("audioMs", audioMs), ("driftMs", decision.DriftMs),
                        ("samples", decision.BreachSamples));
                    // Recovery moves the external audio to the video position; the video is never
                    // moved to match the audio.
                    SeekExternalAudio((long)videoMs);
                }
            }
        }

        if (_comparisonActive && _comparisonMediaOpened && _isPlaying && !_timelineScrubActive)
        {
            // Comparison sync is throttled separately by ComparisonMonitorIntervalMs and only runs
            // while both players are active and unscrubbed.
            if ((DateTime.UtcNow - _comparisonLastSyncUtc).TotalMilliseconds >= ComparisonMonitorIntervalMs)
            {
                _comparisonLastSyncUtc = DateTime.UtcNow;
                SyncComparisonPosition(false, false);
            }
        }

        // Checkpoints run whether playing or paused. The timestamp is set after the store, so the
        // next attempt is measured from when this one finished.
        if ((DateTime.UtcNow - _lastPlaybackCheckpointUtc).TotalSeconds >= 5)
        {
            StoreCurrentPlaybackPosition(persistMemoryIndex: true);
            _lastPlaybackCheckpointUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Feeds telemetry with the position on every call, and with a process/GC runtime sample at
    /// most once per RuntimeTelemetrySampleIntervalMs; the first call samples at once because no
    /// previous sample time exists.
    /// </summary>
    private void UpdatePlaybackTelemetry()
    {
        var monotonic = _telemetryClock.Elapsed;
        double videoMs;
        // A player that throws while being read counts as position 0, so telemetry never stops the
        // UI tick.
        try { videoMs = _currentFile == null ? 0 : Math.Max(0, CurrentMs); }
        catch { videoMs = 0; }

        _playbackTelemetry.ObservePosition(monotonic, videoMs);
        if (!_externalAudioActive)
            _playbackTelemetry.ObserveAudioDrift(null, null);

        if (_lastRuntimeTelemetrySampleAt == null ||
            (monotonic - _lastRuntimeTelemetrySampleAt.Value).TotalMilliseconds >= RuntimeTelemetrySampleIntervalMs)
        {
            _lastRuntimeTelemetrySampleAt = monotonic;
            try
            {
                // Process caches its counters, so Refresh is needed for current CPU time and
                // working set. The GC figures passed next are cumulative since process start.
                _currentProcess.Refresh();
                _playbackTelemetry.RecordRuntimeSample(new PlaybackRuntimeSample(
                    monotonic,
                    _currentProcess.TotalProcessorTime,
                    _currentProcess.WorkingSet64,
                    GC.GetTotalMemory(false),
                    GC.GetTotalAllocatedBytes(false),
                    GC.CollectionCount(0),
                    GC.CollectionCount(1),
                    GC.CollectionCount(2)),
                    Environment.ProcessorCount);
            }
            catch
            {
            }
        }

        // The overlay text is rebuilt only while it is visible; hidden, only the telemetry data is
        // collected.
        if (PerformanceOverlay.Visibility == Visibility.Visible)
            RefreshPerformanceUi();
    }

    /// <summary>
    /// Requires EnsureProAccess to pass before the overlay opens or closes.
    /// </summary>
    private void TogglePerformanceOverlay()
    {
        if (!EnsureProAccess()) return;
        if (PerformanceOverlay.Visibility == Visibility.Visible)
            ClosePerformanceOverlay();
        else
            OpenPerformanceOverlay();
    }

    /// <summary>
    /// Order matters: telemetry is sampled before the first render so the overlay opens with
    /// current values. The metadata load is started without awaiting and re-renders through
    /// ApplyPerformanceMetadata when it finishes.
    /// </summary>
    private void OpenPerformanceOverlay()
    {
        _hardInterfaceHidden = false;
        PerformanceOverlay.Visibility = Visibility.Visible;
        ShowControls(true, true);
        UpdatePlaybackTelemetry();
        RefreshPerformanceUi();
        LoadPerformanceMetadataAsync();
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Cancels any metadata load still running, then re-renders so the button switches back to its
    /// closed label and opacity.
    /// </summary>
    private void ClosePerformanceOverlay()
    {
        PerformanceOverlay.Visibility = Visibility.Collapsed;
        CancelPerformanceMetadataLoad();
        RefreshPerformanceUi();
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Rebuilds every overlay text block from one telemetry snapshot. Returns early when the
    /// overlay elements do not exist yet. Each string comes as an English/Russian pair passed to
    /// Localized.
    /// </summary>
    private void RefreshPerformanceUi()
    {
        if (PerformancePipelineText == null) return;
        var snapshot = _playbackTelemetry.GetSnapshot();

        PerformancePipelineText.Text = Localized(
            "Video + audio — one LibVLC MediaPlayer clock\nHardware decoding enabled · coalesced WPF presentation\nOnly already-late frames are dropped; decoder skipping is disabled\nDropped frames / present latency — unavailable",
            "Видео + аудио — единый LibVLC MediaPlayer clock\nАппаратное декодирование · объединённый вывод кадров WPF\nПропускаются только уже опоздавшие кадры; skip декодера отключён\nDropped frames / present latency — недоступно");
        if (_currentFile == null)
        {
            PerformanceSourceText.Text = Localized("No video is open", "Видео не открыто");
        }
        else
        {
            var resolution = snapshot.VideoWidth > 0 && snapshot.VideoHeight > 0
                ? $"{snapshot.VideoWidth} × {snapshot.VideoHeight}"
                : Localized("resolution unknown", "разрешение неизвестно");
            var codec = snapshot.VideoCodec ?? Localized("codec unknown", "кодек неизвестен");
            // Invariant culture with up to three decimals renders, for example, 23.976 as "23.976"
            // and 25 as "25".
            var fps = snapshot.SourceFps is > 0
                ? Localized($"{snapshot.SourceFps.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} source FPS", $"{snapshot.SourceFps.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} FPS source")
                : Localized("source FPS unknown", "source FPS неизвестен");
            var color = snapshot.ColorDescription ?? Localized("color profile unknown", "цветовой профиль неизвестен");
            PerformanceSourceText.Text =
                $"{Path.GetFileName(_currentFile)}\n{resolution} · {codec} · {fps}\n{color}";
        }

        var state = _ended
            ? Localized("ended", "завершено")
            : _isPlaying ? Localized("playing", "воспроизведение") : Localized("paused", "пауза");
        PerformanceTimingText.Text =
            Localized($"MediaOpened — {FormatTelemetryMilliseconds(snapshot.MediaOpenLatencyMs)}\nSurface shown — {FormatTelemetryMilliseconds(snapshot.FirstPresentationLatencyMs)}\nState — {state}",
                      $"MediaOpened — {FormatTelemetryMilliseconds(snapshot.MediaOpenLatencyMs)}\nПоказ поверхности — {FormatTelemetryMilliseconds(snapshot.FirstPresentationLatencyMs)}\nСостояние — {state}");

        // Seek status is checked in order: waiting for a position, no measurement yet, timed out,
        // or the measured latency.
        PerformanceSeekText.Text = snapshot.SeekPending
            ? Localized($"{snapshot.LastSeekLabel} — waiting for position…", $"{snapshot.LastSeekLabel} — ожидаю позицию…")
            : snapshot.LastSeekLatencyMs is null
                ? Localized("Seek — no measurements", "Seek — нет измерений")
                : (snapshot.LastSeekTimedOut
                    ? Localized($"{snapshot.LastSeekLabel} — timed out after {FormatTelemetryMilliseconds(snapshot.LastSeekLatencyMs)}", $"{snapshot.LastSeekLabel} — таймаут после {FormatTelemetryMilliseconds(snapshot.LastSeekLatencyMs)}")
                    : Localized($"{snapshot.LastSeekLabel} — ≈ {FormatTelemetryMilliseconds(snapshot.LastSeekLatencyMs)} until Position updates", $"{snapshot.LastSeekLabel} — ≈ {FormatTelemetryMilliseconds(snapshot.LastSeekLatencyMs)} до обновления Position"));

        PerformanceSyncText.Text = _currentFile == null
            ? Localized("No video is open", "Видео не открыто")
            : Localized("Video and audio use one LibVLC MediaPlayer clock\nA separate Audio − Video measurement is not required", "Видео и звук используют один LibVLC MediaPlayer clock\nОтдельное измерение Audio − Video не требуется");
        PerformanceRuntimeText.Text =
            Localized($"Process CPU — {snapshot.CpuPercent:0.0}%\nWorking set — {snapshot.WorkingSetMiB:0.0} MB", $"CPU процесса — {snapshot.CpuPercent:0.0}%\nРабочая память — {snapshot.WorkingSetMiB:0.0} МБ");

        PerformanceMemoryText.Text =
            Localized($"Managed heap — {snapshot.ManagedHeapMiB:0.0} MB\n" +
            $"Allocations — {snapshot.AllocatedMiBPerSecond:0.00} MB/s\n" +
            $"GC during interval — Gen0 {snapshot.Gen0Collections} · Gen1 {snapshot.Gen1Collections} · Gen2 {snapshot.Gen2Collections}",
            $"Managed heap — {snapshot.ManagedHeapMiB:0.0} МБ\n" +
            $"Allocations — {snapshot.AllocatedMiBPerSecond:0.00} МБ/с\n" +
            $"GC за интервал — Gen0 {snapshot.Gen0Collections} · Gen1 {snapshot.Gen1Collections} · Gen2 {snapshot.Gen2Collections}");

        PerformanceButton.Opacity = PerformanceOverlay.Visibility == Visibility.Visible ? 1 : 0.72;
        PerformanceButton.Content = PerformanceOverlay.Visibility == Visibility.Visible ? Localized("Close Stats", "Закрыть Stats") : Localized("Open Stats", "Открыть Stats");
    }

    /// <summary>
    /// Loads codec, FPS, colour and size details for the open file and caches them. The cache is
    /// reused only when the path (case-insensitive), length and last-write time all match.
    /// </summary>
    private async Task LoadPerformanceMetadataAsync()
    {
        CancelPerformanceMetadataLoad();
        var file = _currentFile;
        if (file == null || !File.Exists(file)) return;

        FileInfo fileInfo;
        try { fileInfo = new FileInfo(file); }
        catch { return; }

        if (_cachedMediaInfo != null &&
            string.Equals(_cachedMediaInfo.FullPath, file, StringComparison.OrdinalIgnoreCase) &&
            _cachedMediaInfoLength == fileInfo.Length &&
            _cachedMediaInfoWriteTicks == fileInfo.LastWriteTimeUtc.Ticks)
        {
            ApplyPerformanceMetadata(_cachedMediaInfo);
            return;
        }

        int hintedWidth, hintedHeight;
        // Dimensions the player already knows are passed as hints; a player that throws counts as
        // 0×0.
        try { hintedWidth = _player.VideoWidth; hintedHeight = _player.VideoHeight; }
        catch { hintedWidth = 0; hintedHeight = 0; }

        var cancellation = new CancellationTokenSource();
        _performanceMetadataCancellation = cancellation;
        try
        {
            var metadata = await MediaInfoService.LoadAsync(
                file, ResolveFfprobePath(ResolveFfmpegPath()), _durationMs,
                hintedWidth, hintedHeight, cancellation.Token);
            // Cancellation or a switch to another file during the load discards the result.
            if (cancellation.IsCancellationRequested ||
                !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;

            // The file is checked again after the load, and the cache key stores the length and
            // write time seen then.
            var current = new FileInfo(file);
            if (!current.Exists) return;
            _cachedMediaInfo = metadata;
            _cachedMediaInfoLength = current.Length;
            _cachedMediaInfoWriteTicks = current.LastWriteTimeUtc.Ticks;
            ApplyPerformanceMetadata(metadata);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // Disposes only when the field still holds this source; if
            // CancelPerformanceMetadataLoad cleared it, that method has already disposed it.
            if (ReferenceEquals(_performanceMetadataCancellation, cancellation))
            {
                _performanceMetadataCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Missing width or height becomes 0, which RefreshPerformanceUi then shows as an unknown
    /// resolution.
    /// </summary>
    private void ApplyPerformanceMetadata(MediaFileMetadata metadata)
    {
        _playbackTelemetry.UpdateSourceMetadata(
            metadata.Width ?? 0,
            metadata.Height ?? 0,
            metadata.VideoCodec,
            metadata.Fps,
            metadata.ColorDescription);
        RefreshPerformanceUi();
    }

    /// <summary>
    /// The field is cleared before cancelling, so the load's finally block sees a different
    /// reference and does not dispose a second time.
    /// </summary>
    private void CancelPerformanceMetadataLoad()
    {
        var cancellation = _performanceMetadataCancellation;
        _performanceMetadataCancellation = null;
        if (cancellation == null) return;
        try { cancellation.Cancel(); } catch { }
        cancellation.Dispose();
    }

    /// <summary>
    /// Re-renders first, then builds plain-text lines from a fresh snapshot. A clipboard failure
    /// becomes a user-facing error rather than an exception.
    /// </summary>
    private void CopyPerformanceSnapshot()
    {
        RefreshPerformanceUi();
        var snapshot = _playbackTelemetry.GetSnapshot();
        var lines = new[]
        {
            Localized("ObdeBex · performance snapshot", "ObdeBex · снимок производительности"),
            "Media: " + PlaybackDiagnostics.DescribeMedia(_currentFile),
            "Video: LibVLC native video output · hardware decoding",
            "Audio: LibVLC · unified video/audio clock",
            $"Source: {snapshot.VideoWidth}x{snapshot.VideoHeight} · {snapshot.VideoCodec ?? "unknown"} · {(snapshot.SourceFps is > 0 ? snapshot.SourceFps.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "unknown")} FPS",
            "MediaOpened: " + FormatTelemetryMilliseconds(snapshot.MediaOpenLatencyMs),
            "Surface reveal: " + FormatTelemetryMilliseconds(snapshot.FirstPresentationLatencyMs),
            $"Seek: {snapshot.LastSeekLabel} · {FormatTelemetryMilliseconds(snapshot.LastSeekLatencyMs)} · timeout={snapshot.LastSeekTimedOut}",
            "Audio drift: unified LibVLC MediaPlayer clock",
            $"CPU: {snapshot.CpuPercent:0.0}% · Working set: {snapshot.WorkingSetMiB:0.0} MiB",
            $"Managed heap: {snapshot.ManagedHeapMiB:0.0} MiB · Allocations: {snapshot.AllocatedMiBPerSecond:0.00} MiB/s",
            $"GC interval: Gen0={snapshot.Gen0Collections} Gen1={snapshot.Gen1Collections} Gen2={snapshot.Gen2Collections}",
            "Native decoder details depend on the active LibVLC codec module"
        };
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            ShowIndicator(Localized("Performance snapshot copied", "Снимок производительности скопирован"), 2200);
        }
        catch (Exception exception)
        {
            ShowUserError(Localized("Could not copy the snapshot", "Не удалось скопировать снимок"), Localized("The clipboard is currently unavailable.", "Буфер обмена сейчас недоступен."), exception, Localized("Try again in a few seconds.", "Попробуй ещё раз через несколько секунд."), announce: false);
        }
    }

    /// <summary>
    /// Null, NaN and infinite values read as "no measurements"; any other value is rounded to whole
    /// milliseconds, so 12.6 becomes "13 ms".
    /// </summary>
    private string FormatTelemetryMilliseconds(double? value)
        => value is { } number && double.IsFinite(number)
            ? Localized($"{number:0} ms", $"{number:0} мс")
            : Localized("no measurements", "нет измерений");

    /// <summary>
    /// The shown position is chosen by priority: a pending relative-seek target, then the drag
    /// position, then a positive resume target, then the startup anchor, and only then the player
    /// clock clamped at zero.
    /// </summary>
    private void UpdateTimelineUi()
    {
        var duration = Math.Max(0, _durationMs);
        // UpdateTimelineUi is also the play/pause repaint path. During the
        // startup/late-seek hold it must keep showing the player's pending
        // seek destination instead of snapping back through its stale clock.
        var current = _relativeSeekPending
            ? _relativeSeekTargetMs
            : _timelineScrubActive
            ? _pendingTimelineScrubMs
            : (_resumeSeekPending && _resumeTargetMs > 0
                ? _resumeTargetMs
                : _startupPresentationPending
                    ? _startupPlaybackAnchorMs
                    : Math.Max(0, CurrentMs));

        CurrentTimeText.Text = FormatTime(current);
        TotalTimeText.Text = FormatTime(duration);
        // The progress thumb is not moved while the user drags it, and the marker thumbs are not
        // moved while a marker is dragged, so the UI does not fight the pointer.
        if (!_isDraggingProgress)
            PositionProgressThumb(duration > 0 ? current / duration : 0);
        if (!_isDraggingMarker)
            PositionMarkerThumbs();
        UpdatePlayIcon();
        LoopButton.Opacity = _loop ? 1 : 0.62;
    }

    private void UpdatePlayIcon()
    {
        if (PlayReadyIcon == null || PauseReadyIcon == null || PlayPauseGlyph == null) return;
        // Three mutually exclusive states: ended shows the replay glyph, playing shows the pause
        // icon, anything else shows the play icon.
        var showPlay = !_ended && !_isPlaying;
        PlayReadyIcon.Visibility = showPlay ? Visibility.Visible : Visibility.Collapsed;
        PauseReadyIcon.Visibility = !_ended && _isPlaying ? Visibility.Visible : Visibility.Collapsed;
        PlayPauseGlyph.Visibility = _ended ? Visibility.Visible : Visibility.Collapsed;
        PlayPauseGlyph.Text = "↻";
    }

    /// <summary>
    /// Negative or NaN input shows as zero. Hours use TotalHours, so they do not wrap at a day:
    /// 3,725,000 ms becomes 01:02:05 and 90,000,000 ms becomes 25:00:00.
    /// </summary>
    private static string FormatTime(double ms)
    {
        if (ms < 0 || double.IsNaN(ms)) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// The ratio is clamped to 0..1, and nothing is drawn before layout gives the canvas a width.
    /// With width 400 and ratio 0.25, the progress bar is 100 wide and the thumb's left edge is at
    /// 93.
    /// </summary>
    private void PositionProgressThumb(double ratio)
    {
        ratio = Math.Clamp(ratio, 0, 1);
        var width = TimelineCanvas.ActualWidth;
        if (width <= 0) return;
        TimelineHitArea.Width = width;
        TimelineBase.Width = width;
        TimelineProgress.Width = width * ratio;
        Canvas.SetLeft(ProgressThumb, width * ratio - 7);
    }

    /// <summary>
    /// Marker values below zero count as unset and leave their thumb where it is. The duration
    /// floor of 1 prevents division by zero before the length is known.
    /// </summary>
    private void PositionMarkerThumbs()
    {
        var duration = Math.Max(1, _durationMs);
        var width = TimelineCanvas.ActualWidth;
        if (width <= 0) return;
        TimelineHitArea.Width = width;
        TimelineBase.Width = width;

        if (_aMs >= 0) Canvas.SetLeft(AThumb, width * Math.Clamp(_aMs / duration, 0, 1) - 11);
        if (_bMs >= 0) Canvas.SetLeft(BThumb, width * Math.Clamp(_bMs / duration, 0, 1) - 11);
        if (HasABRange)
        {
            var left = width * Math.Clamp(_aMs / duration, 0, 1);
            var right = width * Math.Clamp(_bMs / duration, 0, 1);
            Canvas.SetLeft(ABSelectionRange, left);
            // The selection bar stays at least 1 unit wide so that markers at the same spot still
            // show a range.
            ABSelectionRange.Width = Math.Max(1, right - left);
            ABSelectionRange.Visibility = Visibility.Visible;
        }
        else ABSelectionRange.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Every timeline position is a fraction of the canvas width, so a resize has to re-lay-out the
    /// thumbs and the marker ticks.
    /// </summary>
    private void TimelineCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTimelineUi();
        RefreshMarkerTicks();
    }

    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        StartTimelineInteraction(e);
    }

    private void TimelineCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A short click must set an absolute, exact timestamp. Do not require a
        // preceding MouseMove: the press position itself is the seek target.
        StartTimelineInteraction(e);
    }

    private void TimelineCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored outside a drag, and also while the duration is unknown, because
        // positions cannot map to time.
        if (_timelineDragMode == TimelineDragMode.None || _durationMs <= 0) return;
        var x = e.GetPosition(TimelineCanvas).X;
        UpdateTimelineInteraction(x, endInteraction: false);
        e.Handled = true;
    }

    /// <summary>
    /// The release position is applied as a final update before the drag state ends; both events
    /// are marked handled.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_timelineDragMode == TimelineDragMode.None) return;
        var x = e.GetPosition(TimelineCanvas).X;
        UpdateTimelineInteraction(x, endInteraction: true);
        EndTimelineInteraction();
        e.Handled = true;
    }
}
