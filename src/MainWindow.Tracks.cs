/*
 * Manages the audio tracks and subtitle tracks of the opened file, and the startup cover over the
 * video. Audio track lists and selection come from the player when it reports at least one
 * embedded track through IAudioTrackSource, and otherwise from the separate _audioTracks
 * controller, whose seek, play and restart calls all reset drift bookkeeping and postpone
 * automatic resync. Subtitles are gathered from sidecar SRT files found on a background task and
 * from embedded text tracks probed with FFprobe. A chosen track is then loaded, after extraction
 * with FFmpeg when it is embedded, into _subtitleDocument. Async work captures _openSerial, the
 * file and, for loads, _subtitleSelectionSerial, and drops its result when any of these changed.
 * ResetSubtitleSession cancels the shared CancellationTokenSource and clears all subtitle state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MessageBox = System.Windows.MessageBox;
using Matrix = System.Windows.Media.Matrix;
using Path = System.IO.Path;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears the pending flag, then refreshes native video visibility, collapses the startup cover
    /// and stamps the first-presentation time from the telemetry clock. Nothing guards it, so the
    /// failure paths below call it whether or not startup had finished.
    /// </summary>
    private void RevealStartupPresentation()
    {
        _startupPresentationPending = false;
        RefreshNativeVideoVisibility();
        StartupVideoCover.Visibility = Visibility.Collapsed;
        _playbackTelemetry.MarkFirstPresentation(_telemetryClock.Elapsed);
        RefreshPerformanceUi();
    }

    /// <summary>
    /// Does nothing unless the startup presentation is still pending. It parks the player paused at
    /// the startup anchor, clamped so a negative anchor lands at 0, then uncovers the video and
    /// resets startup audio sync.
    /// </summary>
    private void CancelStartupPresentation()
    {
        if (!_startupPresentationPending) return;

        // Any exception from the player is swallowed so that the reveal and the audio-sync reset
        // below still run.
        try
        {
            _player.Pause();
            _player.ScrubbingEnabled = true;
            _player.PositionMs = Math.Max(0, _startupPlaybackAnchorMs);
        }
        catch { /* Emergency cleanup must remain best-effort. */ }

        RevealStartupPresentation();
        ResetStartupAudioSync();
    }

    /// <summary>
    /// Stores a UTC deadline before which automatic audio resync is held off. With the default, a
    /// call at time t blocks resync until t + 1.5 s.
    /// </summary>
    private void SuppressAutomaticAudioResync(int milliseconds = 1500)
    {
        _audioResyncNotBeforeUtc = DateTime.UtcNow.AddMilliseconds(milliseconds);
    }

    /// <summary>
    /// Seek, play and restart of the external audio share one preamble: zero the drift-breach
    /// counter, stamp the hard-seek time and open a fresh resync suppression window. Negative
    /// positions are clamped to 0 before reaching the controller.
    /// </summary>
    private void SeekExternalAudio(long positionMs)
    {
        _audioDriftBreachSamples = 0;
        _audioLastHardSeekUtc = DateTime.UtcNow;
        SuppressAutomaticAudioResync();
        _audioTracks.Seek(Math.Max(0, positionMs));
    }

    /// <summary>
    /// Unlike a seek, starting playback also resets startup audio sync.
    /// </summary>
    private void PlayExternalAudio(long positionMs)
    {
        ResetStartupAudioSync();
        _audioDriftBreachSamples = 0;
        _audioLastHardSeekUtc = DateTime.UtcNow;
        SuppressAutomaticAudioResync();
        _audioTracks.Play(Math.Max(0, positionMs));
    }

    private void RestartExternalAudio(long positionMs)
    {
        ResetStartupAudioSync();
        _audioDriftBreachSamples = 0;
        _audioLastHardSeekUtc = DateTime.UtcNow;
        SuppressAutomaticAudioResync();
        _audioTracks.Restart(Math.Max(0, positionMs));
    }

    /// <summary>
    /// Queues the track-list rebuild on the dispatcher at Background priority. It returns early
    /// once dispatcher shutdown has begun.
    /// </summary>
    private void AudioTracks_TracksChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(UpdateAudioTrackUi), DispatcherPriority.Background);
    }

    /// <summary>
    /// Logs at once with the controller's current time, then on the dispatcher falls back to the
    /// primary audio: it clears the prepared and active flags, stops the controller, empties and
    /// hides the track UI and shows the translated reason.
    /// </summary>
    private void AudioTracks_Failed(string message)
    {
        if (Dispatcher.HasShutdownStarted) return;

        PlaybackDiagnostics.Warning("audio", "controller.failed", ("serial", _openSerial), ("reason", message), ("audioMs", _audioTracks.Time));
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Read before the flags are cleared so the indicator can say that playback switched
            // back to the primary track only when external audio was actually in use.
            bool externalAudioWasActive = _externalAudioActive;
            _externalAudioPrepared = false;
            _externalAudioActive = false;
            ResetStartupAudioSync();
            RevealStartupPresentation();
            _audioTracks.Stop();
            // While a timeline scrub is running, the saved pre-scrub mute state is forced to
            // unmuted before the primary level is reapplied.
            if (_timelineScrubActive)
                _mutedBeforeTimelineScrub = false;
            ApplyPrimaryAudioLevel();
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            AudioTrackButton.Visibility = Visibility.Collapsed;
            AudioTrackListPanel.Children.Clear();
            var localizedMessage = UiLocalization.Translate(message, _settings.Language);
            ShowIndicator(externalAudioWasActive
                ? Localized(localizedMessage + " · switched to the primary track", localizedMessage + " · включена основная дорожка")
                : localizedMessage, 2600);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Embedded tracks win whenever the player reports at least one; an empty embedded list falls
    /// through to the external controller's list.
    /// </summary>
    private IReadOnlyList<AudioTrackOption> GetAvailableAudioTracks()
    {
        if (_player is IAudioTrackSource embeddedSource && embeddedSource.AudioTracks.Count > 0)
            return embeddedSource.AudioTracks;
        return _audioTracks.Tracks;
    }

    /// <summary>
    /// Uses the same precedence rule as GetAvailableAudioTracks, so the id always belongs to the
    /// list being shown.
    /// </summary>
    private int GetCurrentAudioTrackId()
    {
        if (_player is IAudioTrackSource embeddedSource && embeddedSource.AudioTracks.Count > 0)
            return embeddedSource.CurrentAudioTrackId;
        return _audioTracks.CurrentTrackId;
    }

    /// <summary>
    /// Rebuilds every button from scratch on each call. An empty list hides both the button and the
    /// overlay.
    /// </summary>
    private void UpdateAudioTrackUi()
    {
        var tracks = GetAvailableAudioTracks();
        AudioTrackListPanel.Children.Clear();
        if (tracks.Count == 0)
        {
            AudioTrackButton.Visibility = Visibility.Collapsed;
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        AudioTrackButton.Visibility = Visibility.Visible;
        int currentTrackId = GetCurrentAudioTrackId();
        // FindIndex gives -1 when the current id is not in the list. The clamp makes the label
        // read "AUDIO 1/3" instead of "AUDIO 0/3" in that case.
        int ordinal = Math.Max(0, tracks.ToList().FindIndex(track => track.Id == currentTrackId));
        AudioTrackButtonText.Text = $"AUDIO {ordinal + 1}/{tracks.Count}";
        for (int i = 0; i < tracks.Count; i++)
        {
            var track = tracks[i];
            bool isActive = track.Id == currentTrackId;
            // Tag holds the track id for the click handler. The active track is fully opaque with
            // a tinted background, others are dimmed to 0.76, and every button after the first
            // gets a 6-unit top gap.
            var button = new Button
            {
                Content = $"{i + 1}.  {LocalizeTrackName(track.Name)}",
                Tag = track.Id,
                Style = (Style)FindResource("GlassButton"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, i == 0 ? 0 : 6, 0, 0),
                Padding = new Thickness(12, 9, 12, 9),
                Opacity = isActive ? 1.0 : 0.76,
                Background = isActive
                    ? new SolidColorBrush(Color.FromArgb(60, 255, 117, 205))
                    : Brushes.Transparent
            };
            button.Click += AudioTrackOption_Click;
            AudioTrackListPanel.Children.Add(button);
            ApplyDynamicInterfaceScale(button);
        }
    }

    /// <summary>
    /// Opening the overlay closes every other overlay and cancels media-info loading and
    /// key-binding capture, so only this panel is shown. The list is rebuilt just before display.
    /// Control visibility is recomputed on both open and close.
    /// </summary>
    private void ToggleAudioTrackOverlay()
    {
        if (GetAvailableAudioTracks().Count == 0)
        {
            ShowIndicator(Localized("Audio tracks are still loading…", "Аудиодорожки ещё загружаются…"), 1350);
            return;
        }

        bool show = AudioTrackOverlay.Visibility != Visibility.Visible;
        AudioTrackOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            _hardInterfaceHidden = false;
            HideCommandPalette();
            HideMarkerOverlay();
            FileInfoOverlay.Visibility = Visibility.Collapsed;
            CancelMediaInfoLoad();
            HelpOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.Visibility = Visibility.Collapsed;
            SubtitleOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            CancelBindingCapture();
            CancelPendingBindingConflict();
            UpdateAudioTrackUi();
            ShowControls(true, true);
        }
        UpdateControlVisibilityByMode();
    }

    private void CycleAudioTrack(int direction)
    {
        var tracks = GetAvailableAudioTracks();
        if (tracks.Count == 0)
        {
            ShowIndicator(Localized("Audio tracks are still loading…", "Аудиодорожки ещё загружаются…"), 1350);
            return;
        }

        // When the current id is not found, stepping starts from index 0.
        int currentIndex = tracks.ToList().FindIndex(track => track.Id == GetCurrentAudioTrackId());
        if (currentIndex < 0) currentIndex = 0;
        // Only the sign of direction counts, so -5 acts like -1 and 0 reselects the current track.
        // Adding Count keeps the dividend non-negative because C# % keeps the sign. With 3 tracks
        // at index 0 and direction -1, (0 - 1 + 3) % 3 = 2 wraps to the last track.
        int nextIndex = (currentIndex + Math.Sign(direction) + tracks.Count) % tracks.Count;
        SelectAudioTrack(tracks[nextIndex]);
    }

    private void SelectAudioTrack(AudioTrackOption track)
    {
        // Without an open file nothing is selected or saved.
        if (_currentFile == null) return;

        bool selected;
        // Embedded selection goes to the player. External selection only succeeds once the
        // external audio has been prepared.
        if (_player is IAudioTrackSource embeddedSource && embeddedSource.AudioTracks.Count > 0)
            selected = embeddedSource.SelectAudioTrack(track.Id);
        else
            selected = _externalAudioPrepared && _audioTracks.SelectTrack(track.Id);

        if (!selected)
        {
            ShowIndicator(Localized("Could not enable: " + LocalizeTrackName(track.Name), "Не удалось включить: " + LocalizeTrackName(track.Name)), 2200);
            return;
        }

        // A successful external selection switches the external audio on at the current position,
        // clamped at 0, keeping the current play or pause state.
        if (!(_player is IAudioTrackSource { AudioTracks.Count: > 0 }) && !_externalAudioActive)
            ActivateExternalAudio(Math.Max(0.0, CurrentMs), _isPlaying);

        // The choice is remembered per file under its playback-position key and persisted at once.
        var key = GetPlaybackPositionKey(_currentFile);
        _settings.AudioTrackSelections[key] = track.Id;
        // Caps the map at 500 entries by evicting the first key, in enumeration order, that does
        // not belong to the current file, so the entry just written survives.
        while (_settings.AudioTrackSelections.Count > 500)
            _settings.AudioTrackSelections.Remove(_settings.AudioTrackSelections.Keys.First(stored => !string.Equals(stored, key, StringComparison.OrdinalIgnoreCase)));
        SavePlayerSettings();

        UpdateAudioTrackUi();
        var audioTracks = GetAvailableAudioTracks();
        // The ordinal is recomputed from the refreshed list; a missing id is clamped so the
        // indicator shows 1 rather than 0.
        int ordinal = audioTracks.ToList().FindIndex(item => item.Id == track.Id);
        ShowIndicator(Localized(
            $"Audio {Math.Max(0, ordinal) + 1}/{audioTracks.Count} · {LocalizeTrackName(track.Name)}",
            $"Аудио {Math.Max(0, ordinal) + 1}/{audioTracks.Count} · {LocalizeTrackName(track.Name)}"), 2200);
    }

    /// <summary>
    /// Russian UI keeps names as they are. Otherwise the two known Russian prefixes are swapped by
    /// slicing off their length: "Дорожка " is 8 characters, so "Дорожка 2" becomes "Track 2", and
    /// "Встроенные " is 11. Any other name goes through general translation.
    /// </summary>
    private string LocalizeTrackName(string name)
    {
        if (UiLocalization.IsRussian(_settings.Language)) return name;

        if (name.StartsWith("Дорожка ", StringComparison.OrdinalIgnoreCase))
            return "Track " + name[8..];
        if (name.StartsWith("Встроенные ", StringComparison.OrdinalIgnoreCase))
            return "Embedded " + name[11..];
        return UiLocalization.Translate(name, _settings.Language);
    }

    /// <summary>
    /// Restores the saved id only where it exists, checking the embedded list first and then a
    /// prepared external controller. An unknown or missing id leaves the default track in place.
    /// </summary>
    private void RestorePreferredAudioTrack(string file)
    {
        var key = GetPlaybackPositionKey(file);
        if (!_settings.AudioTrackSelections.TryGetValue(key, out int preferredTrackId)) return;

        if (_player is IAudioTrackSource embeddedSource && embeddedSource.AudioTracks.Any(track => track.Id == preferredTrackId))
        {
            embeddedSource.SelectAudioTrack(preferredTrackId);
            return;
        }

        if (_externalAudioPrepared && _audioTracks.Tracks.Any(track => track.Id == preferredTrackId))
        {
            _audioTracks.SelectTrack(preferredTrackId);
            // Activation starts from the current position, clamped at 0, and keeps the play state.
            if (!_externalAudioActive)
                ActivateExternalAudio(Math.Max(0.0, CurrentMs), _isPlaying);
        }
    }

    private void BeginSubtitleAutoload(string file, int openSerial)
    {
        // Fire-and-forget: the task handles its own cancellation and errors, so nothing awaits it.
        _ = AutoloadSubtitleAsync(file, openSerial, EnsureSubtitleCancellation().Token);
    }

    private async Task AutoloadSubtitleAsync(string file, int openSerial, CancellationToken cancellationToken)
    {
        try
        {
            // Waits first, so a file switched away from quickly is cancelled before any disk scan
            // starts.
            await Task.Delay(SubtitleAutoloadDelayMs, cancellationToken);
            var sidecars = await Task.Run(() => SubtitleService.FindSidecarFiles(file), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Drops results that arrive after a different file or another open of the same file,
            // since the serial changes with each open.
            if (openSerial != _openSerial || !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;

            MergeSidecarSubtitleTracks(sidecars);
            UpdateSubtitleUi();

            // Picks a sidecar automatically only when that setting is on and no subtitle is loaded
            // or active. It takes the first supported sidecar in list order, passes switchTrack
            // false so no indicator appears, and keeps the saved enabled state.
            if (_settings.Subtitles.AutoLoadSidecar && _subtitleDocument == null && _activeSubtitleTrackId == null)
            {
                var firstSidecar = _subtitleTracks.FirstOrDefault(track =>
                    track.SourceKind == SubtitleSourceKind.Sidecar && track.IsSupported);
                if (firstSidecar != null)
                    await LoadSubtitleTrackAsync(firstSidecar, false, _settings.Subtitles.Enabled);
            }
        }
        catch (OperationCanceledException)
        {
            // Opening another file or disposing the player invalidates the discovery.
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error("subtitle", "autoload.failed", exception, ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(file)));
        }
    }

    /// <summary>
    /// Reuses the current source until it is cancelled. After a cancel the next caller gets a new
    /// one, so work started after a reset is not cancelled from birth.
    /// </summary>
    private CancellationTokenSource EnsureSubtitleCancellation()
    {
        if (_subtitleCancellation == null || _subtitleCancellation.IsCancellationRequested)
        {
            _subtitleCancellation?.Dispose();
            _subtitleCancellation = new CancellationTokenSource();
        }
        return _subtitleCancellation;
    }

    private void ResetSubtitleSession()
    {
        // The field is detached before cancelling, so callers reached from the cancellation get a
        // fresh source from EnsureSubtitleCancellation.
        var oldCancellation = _subtitleCancellation;
        _subtitleCancellation = null;
        if (oldCancellation != null)
        {
            try { oldCancellation.Cancel(); }
            catch { /* Best-effort cancellation during close/switch. */ }
            oldCancellation.Dispose();
        }

        // Bumping the selection serial makes any in-flight load discard its result, and its
        // finally block then leaves _subtitleLoadInProgress alone; the flag is cleared here
        // instead.
        _subtitleSelectionSerial++;
        _subtitleDocument = null;
        _activeSubtitleTrackId = null;
        _subtitleTracks.Clear();
        _subtitleEmbeddedDiscoveryStarted = false;
        _subtitleLoadInProgress = false;
        _lastSubtitleText = null;
        SubtitleDisplayText.Text = string.Empty;
        SubtitleDisplayBorder.Visibility = Visibility.Collapsed;
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        SubtitleTrackListPanel.Children.Clear();
        SubtitleButton.Visibility = Visibility.Collapsed;
        // The extracted temporary subtitle owned by the session is deleted and forgotten.
        SubtitleService.TryDeleteTemporarySubtitle(_temporarySubtitleFile);
        _temporarySubtitleFile = null;
    }

    /// <summary>
    /// As in the audio overlay, opening hides every other panel. Discovery is awaited after the
    /// panel is visible, so tracks appear in it as they are found.
    /// </summary>
    private async void ToggleSubtitleOverlay()
    {
        bool show = SubtitleOverlay.Visibility != Visibility.Visible;
        SubtitleOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            _hardInterfaceHidden = false;
            HideCommandPalette();
            HideMarkerOverlay();
            FileInfoOverlay.Visibility = Visibility.Collapsed;
            CancelMediaInfoLoad();
            HelpOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.Visibility = Visibility.Collapsed;
            AudioTrackOverlay.Visibility = Visibility.Collapsed;
            ClipExportOverlay.Visibility = Visibility.Collapsed;
            FrameExportOverlay.Visibility = Visibility.Collapsed;
            KeyBindingsOverlay.Visibility = Visibility.Collapsed;
            CancelBindingCapture();
            CancelPendingBindingConflict();
            UpdateSubtitleUi();
            ShowControls(true, true);
            await EnsureSubtitleDiscoveryAsync();
        }
        UpdateControlVisibilityByMode();
    }

    /// <summary>
    /// The sidecar scan repeats on every call, but the embedded probe runs once per session.
    /// </summary>
    private async Task EnsureSubtitleDiscoveryAsync()
    {
        var file = _currentFile;
        if (file == null || !File.Exists(file)) return;

        int openSerial = _openSerial;
        var cancellationToken = EnsureSubtitleCancellation().Token;
        try
        {
            var sidecars = await Task.Run(() => SubtitleService.FindSidecarFiles(file), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (openSerial != _openSerial || !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;

            MergeSidecarSubtitleTracks(sidecars);
            UpdateSubtitleUi();

            // The flag is set before the first await of the probe, so a second call made while
            // probing does not start another one. ResetSubtitleSession clears it.
            if (_subtitleEmbeddedDiscoveryStarted) return;
            _subtitleEmbeddedDiscoveryStarted = true;
            var ffprobePath = ResolveFfprobePath(ResolveFfmpegPath());
            // Without FFprobe only sidecars can be listed, and the status text says so, worded by
            // whether any sidecar was found.
            if (ffprobePath == null)
            {
                SubtitleStatusText.Text = _subtitleTracks.Count > 0
                    ? Localized("External SRT files found · FFprobe is required for embedded tracks.", "Внешние SRT найдены · для встроенных дорожек нужен FFprobe.")
                    : Localized("No nearby SRT found · another file can be opened manually. FFprobe is required for embedded tracks.", "SRT рядом не найден · открыть другой можно вручную. Для встроенных нужен FFprobe.");
                return;
            }

            SubtitleStatusText.Text = Localized("Checking embedded text tracks…", "Проверяю встроенные текстовые дорожки…");
            var embedded = await SubtitleService.DiscoverEmbeddedTracksAsync(ffprobePath, file, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (openSerial != _openSerial || !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;

            foreach (var track in embedded)
            {
                // Embedded tracks are added only when no track with the same id, ignoring case, is
                // already listed.
                if (_subtitleTracks.All(existing => !string.Equals(existing.Id, track.Id, StringComparison.OrdinalIgnoreCase)))
                    _subtitleTracks.Add(track);
            }
            UpdateSubtitleUi();
        }
        catch (OperationCanceledException)
        {
            // Either Esc invalidated discovery or another file is being opened.
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error("subtitle", "discovery.failed", exception, ("serial", openSerial), ("media", PlaybackDiagnostics.DescribeMedia(file)));
            // The failure status is shown only if the same open is still current.
            if (openSerial == _openSerial)
            {
                SubtitleStatusText.Text = Localized("Embedded tracks could not be read · an external SRT can still be opened.", "Встроенные дорожки не прочитались · внешний SRT всё ещё можно открыть.");
            }
        }
    }

    /// <summary>
    /// Each sidecar gets the id "external:" plus its full path. Paths that GetFullPath rejects are
    /// skipped, and a case-insensitive id check keeps a file found twice from being listed twice.
    /// </summary>
    private void MergeSidecarSubtitleTracks(IEnumerable<string> sidecars)
    {
        foreach (var sidecar in sidecars)
        {
            string fullPath;
            try { fullPath = System.IO.Path.GetFullPath(sidecar); }
            catch { continue; }
            var id = "external:" + fullPath;
            if (_subtitleTracks.Any(track => string.Equals(track.Id, id, StringComparison.OrdinalIgnoreCase)))
                continue;
            _subtitleTracks.Add(new SubtitleTrackOption(id, "SRT · " + System.IO.Path.GetFileName(fullPath),
                SubtitleSourceKind.Sidecar, fullPath));
        }
    }

    private async Task LoadSubtitleTrackAsync(SubtitleTrackOption track, bool switchTrack = true, bool enableAfterLoad = true)
    {
        // Only one load runs at a time; a request made while one is in progress is ignored.
        // Image-based tracks are refused with an indicator.
        if (_currentFile == null || _subtitleLoadInProgress || !track.IsSupported)
        {
            if (!track.IsSupported)
                ShowIndicator(Localized("This image-based subtitle track is not supported yet", "Эта графическая дорожка пока не поддерживается"), 2600);
            return;
        }

        var file = _currentFile;
        int openSerial = _openSerial;
        // Each load takes a new selection serial, so only the latest request can commit its result
        // or clear the busy flag.
        int selectionSerial = ++_subtitleSelectionSerial;
        var cancellationToken = EnsureSubtitleCancellation().Token;
        // The extracted file stays owned by this method until it is committed; every path that
        // does not commit deletes it.
        string? extractedFile = null;
        string? failureStatus = null;
        _subtitleLoadInProgress = true;
        SubtitleStatusText.Text = track.SourceKind == SubtitleSourceKind.Embedded
            ? Localized("Extracting embedded text track…", "Извлекаю встроенную текстовую дорожку…")
            : Localized("Reading SRT…", "Читаю SRT…");
        UpdateSubtitleUi();
        try
        {
            var sourcePath = track.FilePath;
            if (track.SourceKind == SubtitleSourceKind.Embedded)
            {
                var ffmpegPath = ResolveFfmpegPath();
                // Embedded tracks need both FFmpeg and a stream index; without either the load
                // fails into the error path.
                if (ffmpegPath == null || track.StreamIndex == null)
                    throw new InvalidOperationException("Для встроенных субтитров нужен FFmpeg.");
                extractedFile = await SubtitleService.ExtractEmbeddedTrackAsync(ffmpegPath, file, track.StreamIndex.Value, cancellationToken);
                sourcePath = extractedFile;
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new InvalidDataException("У дорожки нет доступного файла.");
            var document = await SubtitleService.LoadSrtAsync(sourcePath, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A newer selection, a new open or a different file makes this result stale; it is
            // thrown away together with its extracted file.
            if (selectionSerial != _subtitleSelectionSerial || openSerial != _openSerial ||
                !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
            {
                SubtitleService.TryDeleteTemporarySubtitle(extractedFile);
                return;
            }

            // Commit: the previous temporary file is deleted, the new one passes to the session
            // field, and the local is nulled so later cleanup does not delete it.
            SubtitleService.TryDeleteTemporarySubtitle(_temporarySubtitleFile);
            _temporarySubtitleFile = extractedFile;
            extractedFile = null;
            _subtitleDocument = document;
            _activeSubtitleTrackId = track.Id;
            // The enabled state follows the caller's request and is persisted as the new default.
            _subtitlesEnabled = enableAfterLoad;
            _settings.Subtitles.Enabled = _subtitlesEnabled;
            SavePlayerSettings();
            UpdateSubtitleUi();
            UpdateSubtitleDisplay();
            PlaybackDiagnostics.Info("subtitle", "track.loaded", ("serial", openSerial), ("source", track.SourceKind), ("cueCount", document.Count), ("enabled", _subtitlesEnabled));
            if (switchTrack)
                ShowIndicator(Localized("Subtitles · " + LocalizeTrackName(track.Name), "Субтитры · " + LocalizeTrackName(track.Name)), 2400);
        }
        catch (OperationCanceledException)
        {
            SubtitleService.TryDeleteTemporarySubtitle(extractedFile);
        }
        catch (Exception exception)
        {
            SubtitleService.TryDeleteTemporarySubtitle(extractedFile);
            PlaybackDiagnostics.Error("subtitle", "track.load-failed", exception, ("serial", openSerial), ("source", track.SourceKind));
            // The status text and indicator apply only if the same open is still current.
            if (openSerial == _openSerial)
            {
                failureStatus = track.SourceKind == SubtitleSourceKind.Embedded
                    ? Localized("The track could not be extracted · it may contain image-based subtitles.", "Дорожка не извлеклась · возможно, это графические субтитры.")
                    : Localized("The SRT could not be read · check the file format and encoding.", "SRT не прочитался · проверь формат и кодировку файла.");
                if (switchTrack)
                    ShowIndicator(Localized("Subtitles could not be opened", "Субтитры не открылись"), 2600);
            }
        }
        finally
        {
            // Only the newest selection releases the busy flag. The failure status is written
            // after UpdateSubtitleUi because that call overwrites the status text once no load is
            // running.
            if (selectionSerial == _subtitleSelectionSerial)
            {
                _subtitleLoadInProgress = false;
                UpdateSubtitleUi();
                if (failureStatus != null)
                    SubtitleStatusText.Text = failureStatus;
            }
        }
    }

    private void UpdateSubtitleUi()
    {
        // Returns while SubtitleButton is still null, so the method can be called before the named
        // elements are assigned.
        if (SubtitleButton == null) return;

        SubtitleButton.Visibility = _currentFile == null ? Visibility.Collapsed : Visibility.Visible;
        SubtitleEnabledButton.Content = _subtitlesEnabled ? Localized("Enabled", "Включены") : Localized("Disabled", "Выключены");
        SubtitleEnabledButton.Opacity = _subtitlesEnabled ? 1.0 : 0.62;
        // The sign comes from the number format: 250 reads "+250 ms · later", -250 reads "-250 ms
        // · earlier", and 0 gets its own label.
        SubtitleDelayText.Text = _subtitleDelayMs > 0
            ? Localized($"+{_subtitleDelayMs:0} ms · later", $"+{_subtitleDelayMs:0} мс · позже")
            : _subtitleDelayMs < 0
                ? Localized($"{_subtitleDelayMs:0} ms · earlier", $"{_subtitleDelayMs:0} мс · раньше")
                : Localized("0 ms", "0 мс");

        var supportedTracks = _subtitleTracks.Where(track => track.IsSupported).ToList();
        SubtitleTrackListPanel.Children.Clear();
        // The "__off__" entry is shown as active whenever subtitles are disabled.
        var offButton = CreateSubtitleTrackButton(Localized("No subtitles", "Без субтитров"), "__off__", !_subtitlesEnabled, true, 0);
        SubtitleTrackListPanel.Children.Add(offButton);
        for (int i = 0; i < _subtitleTracks.Count; i++)
        {
            var track = _subtitleTracks[i];
            // A track is marked active only while subtitles are enabled and its id matches,
            // ignoring case.
            bool isActive = _subtitlesEnabled && string.Equals(track.Id, _activeSubtitleTrackId, StringComparison.OrdinalIgnoreCase);
            var localizedName = LocalizeTrackName(track.Name);
            var label = track.IsSupported
                ? localizedName
                : Localized(localizedName + " · image-based, currently unavailable", localizedName + " · графическая, пока недоступна");
            // The fourth argument is false for image-based tracks and for every track while a load
            // is running.
            SubtitleTrackListPanel.Children.Add(CreateSubtitleTrackButton(label, track.Id, isActive, track.IsSupported && !_subtitleLoadInProgress, 6));
        }

        // While loading, the status text set by the loader is kept.
        if (_subtitleLoadInProgress) return;
        if (_subtitleTracks.Count == 0)
        {
            SubtitleStatusText.Text = _subtitleEmbeddedDiscoveryStarted
                ? Localized("No text tracks found · an external SRT can be opened manually.", "Текстовых дорожек не найдено · внешний SRT можно открыть вручную.")
                : Localized("Open an SRT or wait for embedded track detection.", "Открой SRT или подожди проверку встроенных дорожек.");
        }
        else
        {
            // For example, 3 tracks with 1 image-based show "Text tracks: 2 · image-based: 1";
            // with none image-based only the total is shown.
            int textCount = supportedTracks.Count;
            int imageCount = _subtitleTracks.Count - textCount;
            SubtitleStatusText.Text = imageCount > 0
                ? Localized($"Text tracks: {textCount} · image-based: {imageCount}", $"Доступно текстовых: {textCount} · графических: {imageCount}")
                : Localized($"Available tracks: {textCount}", $"Доступно дорожек: {textCount}");
        }
    }
}
