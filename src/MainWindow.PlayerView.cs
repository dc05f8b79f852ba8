/*
 * Manages the primary and comparison video surfaces, the open and failure lifecycle of the primary
 * player, and the folder playlist built around the opened file. OpenVideo validates the file,
 * clears the previous file's state, increments _openSerial and yields to the dispatcher. It may
 * wait for an optimized proxy, then opens the result on _player; after each await it compares the
 * serial and current file, so the newest open wins. PrimaryPlayer_MediaFailed retries once on a
 * rebuilt surface, or else marks the file as failed and resets the UI. QueuePlaylistLoad reuses
 * in-memory entries, takes a fresh persistent cache, or queues a background scan gated by
 * _playlistScanRequest, and each route hands off to StartPlaylistSort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

public partial class MainWindow
    {
        /// <summary>
        /// Disposes the current player controller and swaps in a new surface whose transforms are
        /// rebuilt from the current zoom, mirror, rotation and pan fields, then binds a new
        /// controller to it. Errors from disposing or detaching the old surface are ignored so the
        /// rebuild always proceeds. The new controller starts muted at volume 0 with scrubbing off
        /// and the currently selected playback rate.
        /// </summary>
        private void RecreateVideoSurface()
        {
            VideoFrameSurface oldSurface = VideoSurface;
            try
            {
                _player.Dispose();
                PrimaryVideoHost.Children.Remove(oldSurface);
            }
            catch { }

            // The mirror flags are folded into the scale factors. In a TransformGroup the children
            // apply in insertion order: scale, then rotate, then translate. Pan therefore moves
            // the already zoomed and rotated image.
            ZoomScale = new ScaleTransform(VideoViewTransformService.GetScaleX(_zoom, _mirrorHorizontal), VideoViewTransformService.GetScaleY(_zoom, _mirrorVertical));
            VideoRotate = new RotateTransform(_rotation);
            VideoTranslate = new TranslateTransform(_panX, _panY);
            var videoTransformGroup = new TransformGroup()
            {
            };
            videoTransformGroup.Children.Add(ZoomScale);
            videoTransformGroup.Children.Add(VideoRotate);
            videoTransformGroup.Children.Add(VideoTranslate);

            VideoSurface = new VideoFrameSurface
            {
                Name = "VideoSurface",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.Uniform,
                Focusable = false,
                IsHitTestVisible = false,
                Visibility = _primarySurfaceEnabled ? Visibility.Visible : Visibility.Collapsed,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = videoTransformGroup
            };
            // Index 0 places the surface under the host's other children, which WPF draws later
            // and therefore on top.
            PrimaryVideoHost.Children.Insert(0, VideoSurface);
            // Runs again here so the newly created surface gets the current color range effects.
            ApplyVideoColorRangeEffects();
            // The controller is created only after the surface is in the visual tree, and it
            // replaces the one disposed above.
            _player = CreatePrimaryPlayerController(VideoSurface);

            _player.PlaybackRate = _rates[_rateIndex];
            _player.Volume = 0;
            _player.IsMuted = true;
            _player.ScrubbingEnabled = false;
            RefreshNativeVideoVisibility();
        }

        /// <summary>
        /// Rebuilds the comparison surface. Its handlers are detached first so the old surface can
        /// no longer raise media events into this window. It is then stopped, its source cleared,
        /// and it is removed and disposed. The new surface starts with identity transforms and the
        /// current rate, muted at volume 0. ApplyVisualTransform then sets the real view values.
        /// </summary>
        private void RecreateComparisonSurface()
        {
            ComparisonVideoSurface oldSurface = ComparisonSurface;
            try
            {
                oldSurface.MediaOpened -= ComparisonSurface_MediaOpened;
                oldSurface.MediaEnded -= ComparisonSurface_MediaEnded;
                oldSurface.MediaFailed -= ComparisonSurface_MediaFailed;
                oldSurface.Stop();
                oldSurface.Source = null;
                ComparisonVideoHost.Children.Remove(oldSurface);
            }
            catch { }

            ComparisonZoomScale = new ScaleTransform(1d, 1d);
            ComparisonVideoRotate = new RotateTransform(0d);
            ComparisonVideoTranslate = new TranslateTransform(0d, 0d);
            var comparisonTransformGroup = new TransformGroup()
            {
            };
            comparisonTransformGroup.Children.Add(ComparisonZoomScale);
            comparisonTransformGroup.Children.Add(ComparisonVideoRotate);
            comparisonTransformGroup.Children.Add(ComparisonVideoTranslate);
            // Disposal comes after the handlers are gone and the surface has left the host.
            oldSurface.Dispose();

            ComparisonSurface = new ComparisonVideoSurface
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.Uniform,
                ScrubbingEnabled = false,
                Focusable = false,
                IsMuted = true,
                Volume = 0,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = comparisonTransformGroup,
                SpeedRatio = _rates[_rateIndex]
            };
            // Handlers are attached before the surface enters the host and before any source is
            // assigned.
            ComparisonSurface.MediaOpened += ComparisonSurface_MediaOpened;
            ComparisonSurface.MediaEnded += ComparisonSurface_MediaEnded;
            ComparisonSurface.MediaFailed += ComparisonSurface_MediaFailed;
            ComparisonVideoHost.Children.Insert(0, ComparisonSurface);
            ApplyVideoColorRangeEffects();
            // Needed because the transforms created above all start at identity.
            ApplyVisualTransform();
        }

        /// <summary>
        /// Handles a failed open of the primary media. Events from a controller that has already
        /// been replaced are ignored. The file, open serial and retry position are captured before
        /// any state is reset. One automatic retry is allowed, when the file still exists, is not
        /// already in _failedMediaFiles, and _mediaOpenRetryCount is 0. A second failure of the
        /// same open finds the count at 1 and takes the give-up path.
        /// </summary>
        private async void PrimaryPlayer_MediaFailed(object? sender, MediaEngineFailedEventArgs e)
        {
            if (sender != _player)
                return;
            string? failedFile = _currentFile;
            int failedOpenSerial = _openSerial;
            // The retry resumes from the later of the two targets. For example, a pending start of
            // 0 and a resume target of 42000 give a retry at 42000 ms.
            double retryStartMs = Math.Max(_pendingStartMs, _resumeTargetMs);
            // Marks the surface for a rebuild. OpenVideo rebuilds it if this handler is left
            // early; the give-up path clears the flag after its own rebuild.
            _mediaSurfaceTainted = true;
            PlaybackDiagnostics.Error(
                "video",
                "media.failed",
                e.Error,
                ("serial", failedOpenSerial),
                ("media", PlaybackDiagnostics.DescribeMedia(failedFile)),
                ("elapsedMs", GetCurrentOpenElapsedMs()),
                ("retry", _mediaOpenRetryCount),
                ("positionMs", CurrentMs));
            _isPlaying = false;
            _ended = false;
            CancelExternalAudioPreparation();
            PauseComparisonSurface();
            // The external audio player is stopped only when it was prepared or playing.
            if (_externalAudioPrepared || _externalAudioActive)
                _audioTracks.Stop();
            _externalAudioPrepared = false;
            _externalAudioActive = false;
            ResetStartupAudioSync();
            ResetSubtitleSession();
            _startupPlaybackAnchorMs = 0;
            _startupPresentationPending = false;
            _audioDriftBreachSamples = 0;
            _player.IsMuted = true;
            _player.Volume = 0;
            UpdatePlayIcon();
            bool alreadyRejected = failedFile != null && _failedMediaFiles.Contains(failedFile);
            if (failedFile != null && File.Exists(failedFile) && !alreadyRejected && _mediaOpenRetryCount == 0)
            {
                _mediaOpenRetryCount = 1;
                PlaybackDiagnostics.Warning("video", "decoder.retrying", ("serial", failedOpenSerial), ("positionMs", retryStartMs));
                _pendingStartMs = retryStartMs;
                _resumeTargetMs = retryStartMs;
                // A resume seek is armed only for a positive position; a retry from 0 just
                // reopens.
                _resumeSeekPending = retryStartMs > 0;
                _durationMs = 0;
                if (!_hardInterfaceHidden)
                    ShowIndicator("Перезапускаю видеодекодер…", 2200);
                // The retry runs on a brand-new surface and controller rather than on the one that
                // failed.
                RecreateVideoSurface();
                await Task.Delay(160);
                // After the 160 ms pause, the retry is dropped if another open has started or the
                // current file has changed meanwhile.
                if (failedOpenSerial != _openSerial || !string.Equals(failedFile, _currentFile, StringComparison.OrdinalIgnoreCase))
                    return;
                try
                {
                    string? playbackFile = _primaryPlaybackFile;
                    // The retry always opens the original file. A proxy path that differs is
                    // replaced by the failed file, and a null path falls back to it through the ??
                    // below.
                    if (playbackFile != null && !string.Equals(playbackFile, failedFile, StringComparison.OrdinalIgnoreCase))
                        _primaryPlaybackFile = failedFile;
                    _player.Open(_primaryPlaybackFile ?? failedFile);
                    return;
                }
                catch { }
            }

            // Reached when no retry is allowed or the reopen threw. Graph-rebuild flags are
            // cleared only if they belong to the failed open.
            if (_primaryGraphRebuildSerial == failedOpenSerial)
            {
                _primaryGraphRebuildInProgress = false;
                _primaryGraphRebuildSerial = -1;
            }
            _resumeSeekPending = false;
            _resumeTargetMs = 0;
            _pendingStartIsExplicit = false;
            _externalAudioPrepared = false;
            // Recording the file here makes alreadyRejected true for it next time, so a later
            // failure of the same file skips the retry.
            if (failedFile != null)
                _failedMediaFiles.Add(failedFile);
            PlaybackDiagnostics.Warning("video", "media.marked-unavailable", ("serial", failedOpenSerial), ("media", PlaybackDiagnostics.DescribeMedia(failedFile)), ("failedCount", _failedMediaFiles.Count));
            ResetSubtitleSession();
            ExitComparisonMode(announce: false, clearPendingSwap: true);
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            AudioTrackButton.Visibility = Visibility.Collapsed;
            AudioTrackListPanel.Children.Clear();
            if (!_hardInterfaceHidden)
                UpdateControlVisibilityByMode(true);
            // A file that still exists is reported as an unsupported codec, and a missing one as
            // unavailable. Both messages point to Ctrl+→ for the next file.
            ShowIndicator(failedFile != null && File.Exists(failedFile) ? "Кодек не поддерживается · Ctrl+→ — дальше" : "Файл недоступен · Ctrl+→ — дальше", 5000);
            // Leaves a fresh surface behind so the next open starts clean, which is why the taint
            // flag can be cleared.
            RecreateVideoSurface();
            _mediaSurfaceTainted = false;
            // Completing the scan request lets a waiting playlist scan start, so there is a next
            // file to move to.
            _playlistScanRequest?.TrySetResult(true);
        }

        /// <summary>
        /// Opens a file on the primary player. It checks for a running operation, the extension and
        /// read access. It then tears down per-file state, stores the outgoing position, resolves
        /// the start point and assigns the source after dispatcher yields and an optional proxy
        /// step. Every early return leaves the previously open media state as it was.
        /// </summary>
        async void OpenVideo(string file, double startMs = 0, bool autoplay = true, bool preservePendingComparison = false)
        {
            PlaybackDiagnostics.Info(
                "video",
                "open.requested",
                ("media", PlaybackDiagnostics.DescribeMedia(file)),
                ("startMs", startMs),
                ("autoplay", autoplay),
                ("preserveComparison", preservePendingComparison));
            // Opening is refused while a long-running operation holds a cancellation source.
            if (_activeOperationCancellation != null)
            {
                PlaybackDiagnostics.Warning("video", "open.blocked-by-operation", ("operation", _activeOperationTitle));
                ShowIndicator("Сначала заверши: " + _activeOperationTitle, 2400);
                return;
            }
            if (!IsVideo(file))
            {
                PlaybackDiagnostics.Warning("video", "open.rejected-extension", ("media", PlaybackDiagnostics.DescribeMedia(file)));
                ShowUserError("Формат не поддерживается", "Obdebex не распознала выбранный файл как поддерживаемое видео.", null, "Выбери MP4, MKV, AVI, MOV, WebM, WMV, M4V, FLV, TS, MTS или M2TS.");
                return;
            }

            if (!FileOperationSafety.TryValidateReadableFile(file, out string normalizedFile, out string accessReason))
            {
                PlaybackDiagnostics.Warning("video", "open.rejected-access", ("media", PlaybackDiagnostics.DescribeMedia(file)), ("reason", accessReason));
                // When nothing is open yet and the folder exists, the unreadable file still
                // becomes current. Its folder's playlist is loaded and the scan started at once,
                // so Ctrl+→ can move on.
                if (_currentFile == null && !string.IsNullOrEmpty(normalizedFile) && Directory.Exists(Path.GetDirectoryName(normalizedFile)))
                {
                    _currentFile = normalizedFile;
                    UpdateFileTitle();
                    QueuePlaylistLoad(normalizedFile);
                    _playlistScanRequest?.TrySetResult(true);
                    UpdateControlVisibilityByMode(true);
                }
                ShowIndicator(Localized(
                    "Cannot open " + Path.GetFileName(file) + " · Ctrl+→ — next",
                    "Не удалось открыть " + Path.GetFileName(file) + " · Ctrl+→ — дальше"), 5000);
                return;
            }

            HideFileActionsPopover();
            HideViewTransformPopover();
            CancelRelativeSeek();
            // Incrementing the seek serial invalidates seek presentation work still pending for
            // the outgoing file.
            _seekPresentationSerial++;
            CancelSeekPreview();
            RestorePausedFrameRefreshMute();
            if (RenameFileOverlay.Visibility == Visibility.Visible)
                CancelRenameFile();
            // A surface left tainted by an earlier failure is rebuilt before reuse.
            if (_mediaSurfaceTainted)
            {
                RecreateVideoSurface();
                _mediaSurfaceTainted = false;
            }
            _primarySurfaceEnabled = true;
            RefreshNativeVideoVisibility();
            StartupVideoCover.Visibility = Visibility.Visible;

            // Exiting comparison always happens. The pending swap survives only when the caller
            // asked to preserve it.
            if (!preservePendingComparison)
                ClearPendingComparisonSwap();
            ExitComparisonMode(announce: false, clearPendingSwap: !preservePendingComparison);

            // Save outgoing
            StoreCurrentPlaybackPosition(flush: true);

            CancelExternalAudioPreparation();
            CancelPerformanceMetadataLoad();
            if (_externalAudioPrepared || _externalAudioActive)
                _audioTracks.Stop();
            _externalAudioPrepared = false;
            _externalAudioActive = false;
            ResetStartupAudioSync();
            _startupPlaybackAnchorMs = 0;
            _startupPresentationPending = false;
            _audioDriftBreachSamples = 0;

            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            AudioTrackButton.Visibility = Visibility.Collapsed;
            AudioTrackListPanel.Children.Clear();

            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            HideCommandPalette();
            HideMarkerOverlay();
            InvalidateMediaInfo();

            // Cancel any in-flight remap capture.
            CancelBindingCapture();
            CancelPendingBindingConflict();

            // Negative starts clamp to 0, and only a positive start counts as explicit. With 0,
            // the saved resume position is used unless a pending comparison is being preserved.
            // For example, startMs −5 becomes 0, is not explicit, and is replaced by
            // ResolveResumePosition.
            double resumeStartMs = Math.Max(0, startMs);
            bool explicitStart = resumeStartMs > 0;
            if (resumeStartMs <= 0 && !preservePendingComparison)
                resumeStartMs = ResolveResumePosition(normalizedFile);

            // The current file changes only after the outgoing position has been stored and its
            // audio and overlays torn down.
            _currentFile = normalizedFile;
            _primaryPlaybackFile = normalizedFile;
            ResetPrimaryVideoColorRange();
            _playbackTelemetry.BeginMediaOpen(_telemetryClock.Elapsed);
            ResetSubtitleSession();
            UpdateSubtitleUi();
            // The local copy of the serial is compared after every await below; any newer open
            // increments the field and makes this one return.
            _openSerial++;
            _primaryGraphRebuildInProgress = false;
            _primaryGraphRebuildSerial = -1;
            _openRequestedTimestamp = Stopwatch.GetTimestamp();
            _playlistNavigationSerial++;
            int openSerial = _openSerial;
            // A proxy still being prepared for the previous file is cancelled.
            _primaryProxyCancellation?.Cancel();
            _primaryProxyCancellation?.Dispose();
            _primaryProxyCancellation = null;
            _ended = false;
            _primaryGraphEnded = false;
            _isPlaying = false;
            _pendingAutoplay = autoplay;
            _pendingStartMs = resumeStartMs;
            _pendingStartIsExplicit = explicitStart;
            _resumeTargetMs = resumeStartMs;
            // A resume seek is pending only for a positive start, so playback from 0 needs no
            // seek.
            _resumeSeekPending = resumeStartMs > 0;
            _mediaOpenRetryCount = 0;
            _lastPlaybackCheckpointUtc = DateTime.UtcNow;
            _durationMs = 0;
            // A/B points belong to the previous file; reset them.
            _aMs = ABRangeRules.UnsetMs;
            _bMs = ABRangeRules.UnsetMs;

            UpdateFileTitle();
            RefreshMarkerUi();
            RefreshMarkerTicks();
            UpdateMarkerVisibility();
            UpdateTimelineUi();
            RefreshPerformanceUi();

            // The playlist is queued before the source is assigned, so navigation state refers to
            // the new file.
            QueuePlaylistLoad(normalizedFile);

            try
            {
                // Read before Stop and Close, because it decides how many dispatcher turns to wait
                // below.
                bool hadPreviousSource = _player.HasSource;
                _player.Stop();
                _player.Close();
                ResetVisualTransform();
                ApplyVisualTransform();
                // The player is reconfigured muted at volume 0 with the current rate.
                _player.PlaybackRate = _rates[_rateIndex];
                _player.Volume = 0;
                _player.IsMuted = true;
                _player.ScrubbingEnabled = false;

                _isPlaying = false;

                if (!_hardInterfaceHidden)
                    ShowIndicator("Открываю…", 1350);

                UpdateControlVisibilityByMode(true);

                // Give the closed player a UI turn (two if it had a source)
                // before the new file is opened.
                await Dispatcher.Yield(DispatcherPriority.Loaded);
                if (hadPreviousSource)
                    await Dispatcher.Yield(DispatcherPriority.Background);

                // Abandons this open if a newer open ran during the yields or the current file
                // changed.
                if (openSerial != _openSerial || !string.Equals(normalizedFile, _currentFile, StringComparison.OrdinalIgnoreCase))
                    return;

                // Default source: the file itself, not a proxy, with unknown dimensions of 0.
                PlaybackProxyResult playbackSource = new PlaybackProxyResult(normalizedFile, normalizedFile, false, 0, 0);
                if (_settings.SmoothHighResolutionPlayback)
                {
                    CancellationTokenSource proxyCancellation = new CancellationTokenSource();
                    _primaryProxyCancellation = proxyCancellation;
                    // Starting at −10 lets the first 0% report through. Later reports show only
                    // once they reach 10 points above the last shown value, or at 100. For
                    // example, after 20%, 27% is skipped, 30% is shown, and 100% is always shown.
                    int lastProxyProgressPercent = -10;
                    IProgress<double> proxyProgress = new Progress<double>(value =>
                    {
                        // Progress from a superseded open or a replaced cancellation source is
                        // dropped.
                        if (openSerial != _openSerial || !ReferenceEquals(_primaryProxyCancellation, proxyCancellation) || proxyCancellation.IsCancellationRequested)
                            return;
                        int percent = Math.Clamp((int)Math.Round(value * 100), 0, 100);
                        if (percent < lastProxyProgressPercent + 10 && percent < 100)
                            return;
                        lastProxyProgressPercent = percent;
                        if (!_hardInterfaceHidden)
                            ShowIndicator(Localized($"Preparing optimized playback… {percent}%", $"Готовлю облегчённое воспроизведение… {percent}%"), 4000);
                    });
                    try
                    {
                        string ffmpegPath = ResolveFfmpegPath();
                        playbackSource = await PlaybackProxyService.PrepareAsync(
                            normalizedFile,
                            ffmpegPath,
                            ResolveFfprobePath(ffmpegPath),
                            _playbackProxyCacheDirectory,
                            PlaybackProxyService.PrimaryMaximumEdge,
                            true,
                            proxyCancellation.Token,
                            proxyProgress);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation comes from a newer open, which now owns the player state,
                        // so this one ends silently.
                        return;
                    }
                    finally
                    {
                        // The field is cleared only if it still holds this source, so a newer
                        // open's source is left in place.
                        if (ReferenceEquals(_primaryProxyCancellation, proxyCancellation))
                            _primaryProxyCancellation = null;
                        proxyCancellation.Dispose();
                    }
                }

                // Checked again because the proxy step may have awaited for a long time.
                if (openSerial != _openSerial || !string.Equals(normalizedFile, _currentFile, StringComparison.OrdinalIgnoreCase))
                    return;
                // The proxy path when one was made, otherwise the file itself; the failure handler
                // reads this for its retry.
                _primaryPlaybackFile = playbackSource.PlaybackPath;
                _player.Open(playbackSource.PlaybackPath);
                // Audio tracks are prepared separately only when the player cannot handle the
                // file's own tracks.
                if (!_player.SupportsIntegratedAudioTracks)
                    BeginExternalAudioPreparation(normalizedFile, openSerial);
                PlaybackDiagnostics.Info("video", "source.assigned", ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(normalizedFile)), ("proxy", playbackSource.IsProxy), ("sourceWidth", playbackSource.SourceWidth), ("sourceHeight", playbackSource.SourceHeight), ("hadPreviousSource", hadPreviousSource));
            }
            catch (Exception ex)
            {
                _isPlaying = false;
                PlaybackDiagnostics.Error("video", "source.assignment-failed", ex, ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(normalizedFile)));
                ShowUserError("Видео не открылось", "Не удалось передать файл встроенному видеодекодеру.", ex, "Проверь доступ к файлу или попробуй открыть другую копию.");
            }

        }


        /// <summary>
        /// Sets up the playlist for the folder of currentFile. A folder that is missing empties the
        /// playlist with index −1. Entries already in memory are reused when they cover the current
        /// file. A fresh persistent cache is used next. Otherwise a background scan is queued.
        /// _playlistLoadTask always ends up holding the work started.
        /// </summary>
        private void QueuePlaylistLoad(string currentFile, bool announceSort = false)
        {
            string? directory = Path.GetDirectoryName(currentFile);
            if (directory == null || !Directory.Exists(directory))
            {
                _playlist.Clear();
                _playlistIndex = -1;
                _playlistLoadTask = Task.CompletedTask;
                UpdateSortStatus();
                return;
            }
            directory = Path.GetFullPath(directory);
            string normalizedCurrentFile = Path.GetFullPath(currentFile);

            // Reuse requires the same folder, a non-empty entry list and the current file among
            // the entries.
            bool currentAlreadyInMemory = _playlistEntries.Any(entry =>
                string.Equals(entry.FullPath, normalizedCurrentFile, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(_playlistDirectory, directory, StringComparison.OrdinalIgnoreCase)
                && _playlistEntries.Count > 0
                && currentAlreadyInMemory)
            {
                PlaybackDiagnostics.Info("playlist", "cache.reused", ("directory", PlaybackDiagnostics.DescribeDirectory(directory)), ("entries", _playlistEntries.Count), ("sort", _playlistSortMode), ("resort", _appliedPlaylistSortMode != _playlistSortMode || announceSort));
                // When the sort mode is unchanged and no announcement was asked for, only the
                // index is refreshed, and FindIndex gives −1 if the file is absent from _playlist.
                // Otherwise a copy of the entries is sorted again.
                if (_appliedPlaylistSortMode == _playlistSortMode && !announceSort)
                {
                    _playlistIndex = _playlist.FindIndex(path => string.Equals(path, normalizedCurrentFile, StringComparison.OrdinalIgnoreCase));
                    _playlistLoadTask = Task.CompletedTask;
                    return;
                }

                _playlistLoadTask = StartPlaylistSort(
                    directory,
                    normalizedCurrentFile,
                    _playlistEntries.ToList(),
                    announceSort);
                return;
            }

            Stopwatch cacheLoadStopwatch = Stopwatch.StartNew();
            PlaylistCacheLoadResult? cacheResult = _playlistCache.TryLoad(directory);
            double cacheLoadMs = cacheLoadStopwatch.Elapsed.TotalMilliseconds;
            bool cacheContainsCurrentFile = cacheResult != null && cacheResult.Entries.Any(entry =>
                string.Equals(entry.FullPath, normalizedCurrentFile, StringComparison.OrdinalIgnoreCase));
            // A cache hit must be fresh and contain the current file. Until sorting finishes, the
            // playlist holds only the current file at index 0. The scan request is cleared because
            // no scan runs.
            if (cacheResult != null && cacheResult.IsFresh && cacheContainsCurrentFile)
            {
                _playlistDirectory = directory;
                _playlistEntries = cacheResult.Entries.ToList();
                _appliedPlaylistSortMode = null;
                _playlist = new List<string> { normalizedCurrentFile };
                _playlistIndex = 0;
                _playlistScanRequest = null;

                PlaybackDiagnostics.Info(
                    "playlist",
                    "persistent-cache.hit",
                    ("directory", PlaybackDiagnostics.DescribeDirectory(directory)),
                    ("entries", _playlistEntries.Count),
                    ("sort", _playlistSortMode),
                    ("elapsedMs", cacheLoadMs));
                _playlistLoadTask = StartPlaylistSort(
                    directory,
                    normalizedCurrentFile,
                    _playlistEntries.ToList(),
                    announceSort);
                return;
            }

            // A stale cache, or one missing the current file, is logged and then falls through to
            // a full scan like a miss.
            if (cacheResult != null)
            {
                PlaybackDiagnostics.Info(
                    "playlist",
                    "persistent-cache.stale",
                    ("directory", PlaybackDiagnostics.DescribeDirectory(directory)),
                    ("entries", cacheResult.Entries.Count),
                    ("containsCurrent", cacheContainsCurrentFile),
                    ("elapsedMs", cacheLoadMs));
            }
            else
            {
                PlaybackDiagnostics.Info(
                    "playlist",
                    "persistent-cache.miss",
                    ("directory", PlaybackDiagnostics.DescribeDirectory(directory)),
                    ("elapsedMs", cacheLoadMs));
            }

            // Cancels any earlier scan or sort before the new one begins.
            _playlistLoadCancellation?.Cancel();
            _playlistLoadCancellation?.Dispose();
            _playlistLoadCancellation = new CancellationTokenSource();
            CancellationToken cancellationToken = _playlistLoadCancellation.Token;

            // Continuations run asynchronously, so whoever completes the request does not run the
            // scan's continuation inline.
            _playlistScanRequest = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _playlistDirectory = directory;
            _playlistEntries.Clear();
            _appliedPlaylistSortMode = null;
            _playlist = new List<string> { normalizedCurrentFile };
            _playlistIndex = 0;
            _playlistIsLoading = true;
            UpdateSortStatus();
            PlaybackDiagnostics.Info("playlist", "scan.queued", ("directory", PlaybackDiagnostics.DescribeDirectory(directory)), ("sort", _playlistSortMode), ("accelerated", announceSort));

            _playlistLoadTask = LoadPlaylistEntriesAsync(
                directory,
                normalizedCurrentFile,
                announceSort,
                _playlistScanRequest.Task,
                cancellationToken);
            // An announced sort starts scanning at once. Otherwise the scan waits until a failure
            // or access path completes the request.
            if (announceSort)
                _playlistScanRequest.TrySetResult(true);
        }

        /// <summary>
        /// Scans the folder on a worker thread after the gate task completes. It saves the result
        /// to the persistent cache, then sorts it, provided the playlist still targets this folder.
        /// Cancellation is only logged. Other errors clear the loading state only when the folder
        /// is still current.
        /// </summary>
        private async Task LoadPlaylistEntriesAsync(string directory, string currentFile, bool announceSort, Task acceleratedScanRequest, CancellationToken cancellationToken)
        {
            long scanTimestamp = Stopwatch.GetTimestamp();
            try
            {
                // The directory is scanned off the UI thread once a scan is
                // requested for it.
                await acceleratedScanRequest.WaitAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The folder stamp is read before and after enumeration. The cache is saved only
                // when the stamp is non-zero and unchanged. A listing taken while the folder
                // changed, or with a stamp of 0, is never persisted.
                long directoryStampBefore = PlaylistCacheStore.GetDirectoryStampUtcTicks(directory);
                List<PlaylistEntry> entries = await Task.Run(
                    () => EnumeratePlaylistEntries(directory, cancellationToken),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                long directoryStampAfter = PlaylistCacheStore.GetDirectoryStampUtcTicks(directory);
                bool cacheSaved = false;
                if (directoryStampBefore != 0 && directoryStampBefore == directoryStampAfter)
                {
                    cacheSaved = await Task.Run(
                        () => _playlistCache.TrySave(directory, entries, directoryStampAfter),
                        cancellationToken);
                }
                PlaybackDiagnostics.Info(
                    "playlist",
                    "scan.completed",
                    ("directory", PlaybackDiagnostics.DescribeDirectory(directory)),
                    ("entries", entries.Count),
                    ("cacheSaved", cacheSaved),
                    ("directoryChanged", directoryStampBefore != directoryStampAfter),
                    ("elapsedMs", Stopwatch.GetElapsedTime(scanTimestamp).TotalMilliseconds));
                // Results are discarded if the playlist has moved to another folder during the
                // scan.
                if (!string.Equals(_playlistDirectory, directory, StringComparison.OrdinalIgnoreCase))
                    return;

                _playlistEntries = entries;
                // Passing this scan's token makes StartPlaylistSort keep the current cancellation
                // source, so cancelling the scan also cancels its sort.
                await StartPlaylistSort(
                    directory,
                    currentFile,
                    entries.ToList(),
                    announceSort,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                PlaybackDiagnostics.Info("playlist", "scan.cancelled", ("directory", PlaybackDiagnostics.DescribeDirectory(directory)), ("elapsedMs", Stopwatch.GetElapsedTime(scanTimestamp).TotalMilliseconds));
                // A cancelled scan leaves the loading status to whichever
                // scan superseded it.
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Error("playlist", "scan.failed", ex, ("directory", PlaybackDiagnostics.DescribeDirectory(directory)), ("elapsedMs", Stopwatch.GetElapsedTime(scanTimestamp).TotalMilliseconds));
                // A failure in a superseded folder leaves the status to the newer load.
                if (!string.Equals(_playlistDirectory, directory, StringComparison.OrdinalIgnoreCase))
                    return;
                _playlistIsLoading = false;
                UpdateSortStatus();
            }
        }

        /// <summary>
        /// Lists top-level files only. Inaccessible entries and system files are skipped, and only
        /// names IsVideo accepts are kept, each stored with its full path, name, extension and UTC
        /// write time. Cancellation is checked before each file.
        /// </summary>
        private List<PlaylistEntry> EnumeratePlaylistEntries(string directory, CancellationToken cancellationToken)
        {
            var entries = new List<PlaylistEntry>();
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.System
            };
            foreach (FileInfo file in new DirectoryInfo(directory).EnumerateFiles("*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsVideo(file.FullName))
                    continue;
                entries.Add(new PlaylistEntry(
                    Path.GetFullPath(file.FullName),
                    file.Name,
                    file.Extension,
                    file.LastWriteTimeUtc));
            }
            return entries;
        }

        /// <summary>
        /// Begins sorting entries with the sort mode read at call time, so a later mode change
        /// needs a new call. Without a supplied token it cancels the current playlist work and
        /// creates a new cancellation source. Loading is flagged before the task is returned.
        /// </summary>
        private Task StartPlaylistSort(
            string directory,
            string currentFile,
            List<PlaylistEntry> entries,
            bool announceSort,
            CancellationToken? existingCancellation = null)
        {
            if (!existingCancellation.HasValue)
            {
                _playlistLoadCancellation?.Cancel();
                _playlistLoadCancellation?.Dispose();
                _playlistLoadCancellation = new CancellationTokenSource();
            }
            CancellationToken cancellationToken = existingCancellation ?? _playlistLoadCancellation!.Token;
            PlaylistSortMode sortMode = _playlistSortMode;
            _playlistIsLoading = true;
            UpdateSortStatus();

            return SortPlaylistAsync(
                directory,
                currentFile,
                entries,
                sortMode,
                announceSort,
                cancellationToken);
        }
    }
