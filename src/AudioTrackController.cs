/*
 * Runs a LibVLC player as an audio-only companion to a separate video presenter. Prepare loads a
 * file with video and subtitles disabled, and Start plays it muted and hands off to
 * CompleteStartAsync, which seeks, applies the preferred track and unmutes after short delays. A
 * generation counter, advanced by Prepare, Restart, ReleaseMedia and Dispose, lets each delayed
 * step see that it is stale and stop. The track list comes from live player descriptions or, when
 * those are empty, from parsed media metadata, and changes to it are raised through TracksChanged.
 * Errors go out as short user-facing text through Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

/// <summary>
/// Audio/container engine owned by the Windows UI playback pipeline. The
/// primary video player remains the sole frame presenter; this adapter
/// never creates LibVLC video interoperability surfaces.
/// </summary>
internal sealed class AudioTrackController : IDisposable
{
    /// <summary>
    /// Serializes generation changes, track-list replacement and the delayed start and unmute steps
    /// against Prepare, ReleaseMedia and Dispose.
    /// </summary>
    private readonly object _gate = new();
    private LibVLC? _libVlc;
    private MediaPlayer? _player;
    private Media? _media;
    private IReadOnlyList<AudioTrackOption> _tracks = [];
    /// <summary>
    /// Async continuations capture this value when they are scheduled and abandon their work once
    /// it no longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Level from 0 to 100 that the player gets back once a muted start or seek finishes. The
    /// player itself is held at 0 while muted.
    /// </summary>
    private volatile int _desiredVolume;
    /// <summary>
    /// Set only at the end of CompleteStartAsync. Until then ResumePrepared does nothing.
    /// </summary>
    private volatile bool _startReady;
    /// <summary>
    /// The user's chosen track id, kept so it can be reapplied after start, because LibVLC may
    /// refuse it before its pipeline is primed.
    /// </summary>
    private int? _preferredTrackId;
    private bool _disposed;

    public event Action? TracksChanged;
    public event Action<string>? Failed;

    public IReadOnlyList<AudioTrackOption> Tracks
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock, so callers hold a stable snapshot while
                // ReplaceTracks may swap the list.
                return _tracks.ToArray();
            }
        }
    }

    public int CurrentTrackId
    {
        get
        {
            try
            {
                // A negative player track means none is active. Then the preferred id, then the
                // first known track, then -1 are used. An exception from the player takes the same
                // chain.
                var current = _player?.AudioTrack ?? -1;
                return current >= 0
                    ? current
                    : _preferredTrackId ?? _tracks.FirstOrDefault()?.Id ?? -1;
            }
            catch
            {
                return _preferredTrackId ?? _tracks.FirstOrDefault()?.Id ?? -1;
            }
        }
    }

    public long Time
    {
        get
        {
            try
            {
                // Negative player times are reported as 0, and any exception also gives 0.
                return Math.Max(0, _player?.Time ?? 0);
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// True from the moment Prepare attaches media until ReleaseMedia or Dispose removes it.
    /// </summary>
    public bool IsPrepared => _player?.Media != null;
    public bool IsStartReady => _startReady;

    /// <summary>
    /// Synchronously loads a file for audio-only playback and leaves the player stopped and muted.
    /// It returns false when disposed, when the engine could not be created, or on any exception,
    /// which is also reported through Failed. The file must form an absolute Uri.
    /// </summary>
    public bool Prepare(string file, int volume, float rate, int? preferredTrackId)
    {
        if (_disposed)
        {
            return false;
        }

        try
        {
            PlaybackDiagnostics.Info(
                "audio",
                "prepare.requested",
                ("media", PlaybackDiagnostics.DescribeMedia(file)),
                ("volume", volume),
                ("rate", rate),
                ("preferredTrack", preferredTrackId));
            // Out-of-range volumes are clamped, so 150 becomes 100 and -5 becomes 0.
            _desiredVolume = Math.Clamp(volume, 0, 100);
            EnsureInitialized();
            if (_player == null || _libVlc == null)
            {
                return false;
            }

            lock (_gate)
            {
                // The gate waits out a start step in flight; the new generation stops the next one.
                _generation++;
            }
            // The state is cleared and announced before loading, so listeners show an empty
            // selector while the new file is parsed.
            _startReady = false;
            _preferredTrackId = preferredTrackId;
            _tracks = Array.Empty<AudioTrackOption>();
            TracksChanged?.Invoke();

            // Muting and zeroing the volume before Stop keeps the old media from being heard as it
            // winds down.
            _player.Mute = true;
            _player.Volume = 0;
            _player.Stop();
            _media?.Dispose();
            // These options disable video, subtitle streams and external subtitle discovery, so
            // this player never opens a video output.
            _media = new Media(_libVlc, new Uri(file, UriKind.Absolute));
            _media.AddOption(":no-video");
            _media.AddOption(":no-spu");
            _media.AddOption(":no-sub-autodetect-file");
            try
            {
                // Blocks the caller for up to 2000 ms while LibVLC parses local media. The tracks
                // it finds become the first inventory.
                var status = _media.Parse(MediaParseOptions.ParseLocal, timeout: 2000).GetAwaiter().GetResult();
                RefreshTracksFromMedia();
                PlaybackDiagnostics.Info(
                    "audio",
                    "media.parsed",
                    ("generation", _generation),
                    ("status", status),
                    ("tracks", _tracks.Count));
            }
            catch (Exception parseEx)
            {
                // The primary video player owns the authoritative analyzer. Audio containers remain
                // eligible even if LibVLC declines to synchronously enumerate their tracks.
                PlaybackDiagnostics.Warning(
                    "audio",
                    "media.parse-failed",
                    ("generation", _generation),
                    ("reason", parseEx.GetType().Name));
            }
            // Media is attached only after parsing. The rate is set now, so the later Start plays
            // at the right speed, and mute and zero volume are reasserted.
            _player.Media = _media;
            _player.SetRate(rate);
            _player.Mute = true;
            _player.Volume = 0;
            PlaybackDiagnostics.Info(
                "audio",
                "prepare.completed",
                ("generation", _generation),
                ("volume", _desiredVolume));
            return true;
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error(
                "audio",
                "prepare.failed",
                ex,
                ("media", PlaybackDiagnostics.DescribeMedia(file)));
            Failed?.Invoke(ToHumanError(ex));
            return false;
        }
    }

    /// <summary>
    /// Begins playback muted and returns at once. Seek, track choice, optional pause and unmute
    /// happen later in CompleteStartAsync. The generation captured here lets a Prepare or
    /// ReleaseMedia made in between cancel those steps. Does nothing without attached media.
    /// </summary>
    public void Start(long positionMs, bool shouldPlay)
    {
        var player = _player;
        if (_disposed || player?.Media == null)
        {
            return;
        }

        var generation = _generation;
        try
        {
            PlaybackDiagnostics.Info(
                "audio",
                "start.requested",
                ("generation", generation),
                ("positionMs", positionMs),
                ("shouldPlay", shouldPlay));
            _startReady = false;
            player.Mute = true;
            player.Volume = 0;
            // When Play returns false, the failure goes to the UI and the player stays muted with
            // no follow-up step.
            if (!player.Play())
            {
                PlaybackDiagnostics.Warning("audio", "start.rejected", ("generation", generation));
                Failed?.Invoke("Аудиодвижок не смог запустить дорожку");
                return;
            }

            // Keep the LibVLC endpoint muted until the start sequence completes.
            // This prevents audio preroll output while the primary video player
            // owns the presented display clock.
            player.Mute = true;
            player.Volume = 0;
            // The task is not awaited, and its own try/catch reports errors through Failed.
            // Negative positions are raised to 0.
            _ = CompleteStartAsync(generation, Math.Max(0, positionMs), shouldPlay);
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "start.failed", ex, ("generation", generation));
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    private async Task CompleteStartAsync(int generation, long positionMs, bool shouldPlay)
    {
        // VLC can ignore track/time requests until its pipeline is primed. Retry once a
        // few frames have elapsed; otherwise a newly selected loop keeps the old track.
        // Each step holds the gate, so Prepare, ReleaseMedia and Dispose cannot swap the player under it.
        await Task.Delay(45).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation || _player == null)
                {
                    return;
                }
                _player.Time = positionMs;
                ApplyPreferredTrack();
                RefreshTracks();
                if (!shouldPlay)
                {
                    // The primary video player owns paused playback. LibVLC's
                    // endpoint remains muted here.
                    _player.SetPause(true);
                }
                // Volume is restored while still muted, so the unmute 35 ms later starts at the
                // desired level.
                _player.Volume = _desiredVolume;
            }
            await Task.Delay(35).ConfigureAwait(false);
            lock (_gate)
            {
                if (_disposed || generation != _generation || _player == null)
                {
                    return;
                }
                _player.Volume = _desiredVolume;
                _player.Mute = false;
                // Only now does the start count as ready, which enables ResumePrepared.
                _startReady = true;
            }
            PlaybackDiagnostics.Info(
                "audio",
                "start.ready",
                ("generation", generation),
                ("positionMs", positionMs),
                ("shouldPlay", shouldPlay),
                ("tracks", _tracks.Count),
                ("volume", _desiredVolume));
            // Some decoders publish their audio-track inventory after the first
            // play/pause transition. Re-assert only the selected track; never
            // restart the decoder or create another video surface.
            await Task.Delay(220).ConfigureAwait(false);
            // Timeline from Start: seek and track at about 45 ms, unmute at about 80 ms, and a
            // final track and volume pass at about 300 ms.
            lock (_gate)
            {
                if (!_disposed && generation == _generation)
                {
                    _player.Volume = _desiredVolume;
                    ApplyPreferredTrack();
                    RefreshTracks();
                }
            }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error(
                "audio",
                "start.completion.failed",
                ex,
                ("generation", generation));
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// Resumes the player. A non-negative syncPositionMs also seeks there while muted and schedules
    /// UnmuteAfterSeekAsync. A negative value plays from the current spot and leaves the mute flag
    /// as it is.
    /// </summary>
    public void Play(long syncPositionMs)
    {
        try
        {
            if (_player?.Media == null)
            {
                return;
            }
            var syncGeneration = _generation;
            PlaybackDiagnostics.Info(
                "audio",
                "play.requested",
                ("generation", syncGeneration),
                ("syncPositionMs", syncPositionMs));
            _player.Volume = _desiredVolume;
            if (syncPositionMs >= 0)
            {
                // Keep VLC muted through a resume/seek so that the preroll
                // burst is not heard; it is unmuted shortly afterwards.
                _player.Mute = true;
                _player.Time = syncPositionMs;
            }
            _player.Play();
            if (syncPositionMs >= 0)
            {
                _ = UnmuteAfterSeekAsync(syncGeneration);
            }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "play.failed", ex);
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// Unpauses a player that CompleteStartAsync paused with shouldPlay false. It is ignored until
    /// the start sequence has finished, so it cannot unmute during preroll. The default -1 keeps
    /// the current position.
    /// </summary>
    public void ResumePrepared(long syncPositionMs = -1)
    {
        try
        {
            if (_player?.Media == null || !_startReady)
            {
                return;
            }
            if (syncPositionMs >= 0)
            {
                _player.Time = syncPositionMs;
            }
            _player.Volume = _desiredVolume;
            _player.Mute = false;
            _player.SetPause(false);
            PlaybackDiagnostics.Info(
                "audio",
                "prepared.resumed",
                ("generation", _generation),
                ("syncPositionMs", syncPositionMs),
                ("timeMs", Time),
                ("volume", _desiredVolume));
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "prepared.resume.failed", ex);
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// Advancing the generation abandons any pending start steps from the previous Start before the
    /// player is stopped and started again at the given position with playback on.
    /// </summary>
    public void Restart(long positionMs)
    {
        if (_disposed || _player?.Media == null)
        {
            return;
        }
        _generation++;
        _startReady = false;
        PlaybackDiagnostics.Info(
            "audio",
            "restart.requested",
            ("generation", _generation),
            ("positionMs", positionMs));
        try
        {
            _player.Mute = true;
            _player.Volume = 0;
            _player.Stop();
        }
        catch
        {
            // Restart() immediately asks LibVLC to play from the requested position.
            // continue with the normal guarded start below.
        }
        Start(Math.Max(0, positionMs), shouldPlay: true);
    }

    /// <summary>
    /// Unmutes 70 ms after a seek, then sets the volume once more 180 ms later. Both steps are
    /// skipped once the generation has moved on, so a newer prepare or restart keeps control of
    /// muting.
    /// </summary>
    private async Task UnmuteAfterSeekAsync(int generation)
    {
        await Task.Delay(70).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation || _player == null)
                {
                    return;
                }
                _player.Volume = _desiredVolume;
                _player.Mute = false;
            }
            await Task.Delay(180).ConfigureAwait(false);
            lock (_gate)
            {
                if (!_disposed && generation == _generation && _player != null)
                {
                    _player.Volume = _desiredVolume;
                }
            }
        }
        catch
        {
            // The new generation governs playback; a stale resume must not reassert audio.
        }
    }

    /// <summary>
    /// Pauses without touching mute or volume. With no engine created, it does nothing.
    /// </summary>
    public void Pause()
    {
        try
        {
            // LibVLC remains only the sound clock in this single-presenter window.
            _player?.SetPause(true);
            PlaybackDiagnostics.Info(
                "audio",
                "pause.requested",
                ("generation", _generation),
                ("timeMs", Time));
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "pause.failed", ex);
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// Clears the ready flag so ResumePrepared waits for another completed Start. Unlike
    /// ReleaseMedia, it keeps the media attached and the track list intact.
    /// </summary>
    public void Stop()
    {
        _startReady = false;
        try
        {
            _player?.Stop();
            PlaybackDiagnostics.Info("audio", "stop.requested", ("generation", _generation));
        }
        catch
        {
            // A stopped or unreachable VLC endpoint must not hide the only UI.
        }
    }

    /// <summary>
    /// Leaves the UI without an open LibVLC media endpoint. Full prepare starts a new
    /// generation, so a stale audio-track event cannot resurrect the old track panel.
    /// </summary>
    public void ReleaseMedia()
    {
        // State is reset under the gate first, so any start or unmute step in flight sees the new
        // generation and quits before the player is touched.
        lock (_gate)
        {
            _generation++;
            _startReady = false;
            _preferredTrackId = null;
            _tracks = Array.Empty<AudioTrackOption>();
        }

        try
        {
            if (_player != null)
            {
                _player.Mute = true;
                _player.Volume = 0;
                _player.Stop();
                // With no media attached, IsPrepared is false and Start, Play, Seek and
                // ResumePrepared return without acting.
                _player.Media = null;
            }
        }
        catch
        {
            // The media endpoint may already have failed; releasing its handle remains safe.
        }
        try
        {
            _media?.Dispose();
        }
        catch
        {
            // A failed parse did not necessarily install a renderable media item.
        }
        _media = null;
        PlaybackDiagnostics.Info("audio", "media.released", ("generation", _generation));
        // Raised with the now-empty list so listeners clear their track selector.
        TracksChanged?.Invoke();
    }

    /// <summary>
    /// Negative positions are clamped to 0, while the diagnostic entry logs the requested value as
    /// given.
    /// </summary>
    public void Seek(long positionMs)
    {
        try
        {
            if (_player?.Media != null)
            {
                _player.Time = Math.Max(0, positionMs);
                PlaybackDiagnostics.Info(
                    "audio",
                    "seek.requested",
                    ("generation", _generation),
                    ("positionMs", positionMs));
            }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "seek.failed", ex, ("positionMs", positionMs));
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// The clamped level is kept for later unmute steps. The player's mute flag is left as it is,
    /// so a muted player only gets the level it will use once unmuted.
    /// </summary>
    public void SetVolume(int volume)
    {
        _desiredVolume = Math.Clamp(volume, 0, 100);
        try
        {
            if (_player != null)
            {
                _player.Volume = _desiredVolume;
            }
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    public void SetRate(float rate)
    {
        try
        {
            _player?.SetRate(rate);
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ToHumanError(ex));
        }
    }

    /// <summary>
    /// Accepts only ids in the current inventory. It returns true for any known id, even when
    /// LibVLC refuses it now, because the id is stored as preferred and reapplied by the start
    /// sequence. An unknown id or a missing engine returns false.
    /// </summary>
    public bool SelectTrack(int trackId)
    {
        try
        {
            if (_player == null)
            {
                return false;
            }
            var track = _tracks.FirstOrDefault(t => t.Id == trackId);
            if (track == null)
            {
                return false;
            }
            _preferredTrackId = trackId;
            if (_player.SetAudioTrack(trackId))
            {
                RefreshTracks();
                PlaybackDiagnostics.Info(
                    "audio",
                    "track.selected",
                    ("generation", _generation),
                    ("trackId", trackId));
            }
            else
            {
                // Container metadata may not be enumerable until decoding has
                // finished probing. CompleteStartAsync() applies this exact track id
                // through the preferred track.
                PlaybackDiagnostics.Info(
                    "audio",
                    "track.selection-deferred",
                    ("generation", _generation),
                    ("trackId", trackId));
            }
            TracksChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Error("audio", "track.selection.failed", ex, ("trackId", trackId));
            Failed?.Invoke(ToHumanError(ex));
            return false;
        }
    }

    /// <summary>
    /// Creates the LibVLC instance and player once, on the first Prepare, and later calls return
    /// early. The DllNotFoundException and BadImageFormatException cases in ToHumanError cover
    /// failures from loading the native engine here.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_player != null)
        {
            return;
        }
        PlaybackDiagnostics.Info("audio", "engine.initializing");
        Core.Initialize();
        _libVlc = new LibVLC("--quiet", "--no-video-title-show");
        _player = new MediaPlayer(_libVlc);
        // Attached once for the player's lifetime, so every decode error it raises reaches the UI.
        _player.EncounteredError += (_, _) =>
        {
            PlaybackDiagnostics.Warning(
                "audio",
                "engine.encountered-error",
                ("generation", _generation),
                ("timeMs", Time));
            Failed?.Invoke("Не удалось декодировать выбранную аудиодорожку");
        };
        PlaybackDiagnostics.Info("audio", "engine.initialized");
    }

    /// <summary>
    /// Only logs whether LibVLC accepted the id. A refused id stays preferred, so a later pass can
    /// try it again.
    /// </summary>
    private void ApplyPreferredTrack()
    {
        if (_player == null || _preferredTrackId == null)
        {
            return;
        }
        var applied = _player.SetAudioTrack(_preferredTrackId.Value);
        PlaybackDiagnostics.Info(
            "audio",
            applied ? "track.preferred-applied" : "track.preferred-rejected",
            ("generation", _generation),
            ("trackId", _preferredTrackId.Value));
    }

    private void RefreshTracks()
    {
        var player = _player;
        if (player == null)
        {
            return;
        }
        // Negative ids are dropped and unnamed tracks get a label numbered by position after that
        // filter. For example, entries (-1, "Disable"), (1, blank), (2, "English") become track 1
        // with placeholder label 1 and track 2 named "English".
        var tracks = (player.AudioTrackDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>())
            .Where(t => t.Id >= 0)
            .Select((t, i) => new AudioTrackOption(
                t.Id,
                string.IsNullOrWhiteSpace(t.Name) ? $"Дорожка {i + 1}" : t.Name.Trim()))
            .ToArray();

        // LibVLC may respond to refresh with an empty inventory while a track
        // selection/probe round is still in flight. Keep the last honest
        // inventory rather than blanking the user's selector because of timing.
        if (tracks.Length == 0)
        {
            RefreshTracksFromMedia();
            return;
        }
        ReplaceTracks(tracks);
    }

    /// <summary>
    /// A track named "Commentary" with language "en" becomes "Commentary · EN". A blank or "und"
    /// language leaves the name alone, and with neither a name nor a language the numbered
    /// placeholder is used. An empty result leaves the current list untouched.
    /// </summary>
    private void RefreshTracksFromMedia()
    {
        // Parsed media metadata is available before VLC has allocated its
        // live track descriptions. Keep language suffixes to make
        // multilingual containers immediately selectable.
        var tracks = (_media?.Tracks ?? Array.Empty<MediaTrack>())
            .Where(t => t.TrackType == TrackType.Audio && t.Id >= 0)
            .Select((t, i) =>
            {
                var name = string.IsNullOrWhiteSpace(t.Description) ? null : t.Description.Trim();
                var language = string.IsNullOrWhiteSpace(t.Language)
                    || string.Equals(t.Language, "und", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : t.Language.Trim().ToUpperInvariant();
                string label;
                if (name != null && language != null)
                {
                    label = $"{name} · {language}";
                }
                else
                {
                    label = name ?? language ?? $"Дорожка {i + 1}";
                }
                return new AudioTrackOption(t.Id, label);
            })
            .ToArray();
        if (tracks.Length == 0)
        {
            return;
        }
        ReplaceTracks(tracks);
    }

    private void ReplaceTracks(IReadOnlyList<AudioTrackOption> tracks)
    {
        lock (_gate)
        {
            // Equal lists, compared by AudioTrackOption equality, cause neither a copy nor an
            // event. The event itself is raised outside the lock.
            if (_tracks.SequenceEqual(tracks))
            {
                return;
            }
            _tracks = tracks.ToArray();
        }
        TracksChanged?.Invoke();
    }

    /// <summary>
    /// Native library load and format errors get their own message. Every other exception maps to
    /// the generic track-unavailable text.
    /// </summary>
    private static string ToHumanError(Exception ex)
        => ex is DllNotFoundException or BadImageFormatException
            ? "Компоненты аудиодвижка не найдены или повреждены"
            : "Аудиодорожка недоступна";

    /// <summary>
    /// Marks disposal and advances the generation under the gate, so pending async steps exit, and
    /// then releases the player, media and LibVLC in that order. A second call returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        lock (_gate)
        {
            _disposed = true;
            _generation++;
        }
        PlaybackDiagnostics.Info("audio", "engine.disposing", ("generation", _generation));
        try { _player?.Stop(); } catch { /* shutdown */ }
        _player?.Dispose();
        _media?.Dispose();
        _libVlc?.Dispose();
        _player = null;
        _media = null;
        _libVlc = null;
    }
}
