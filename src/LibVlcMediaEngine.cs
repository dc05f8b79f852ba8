/*
 * Plays a local video file through a LibVLC media player and hands decoded frames to a WPF surface
 * via a frame presenter, exposing position, rate, volume, audio-track and zoom/pan controls. Each
 * Open, Close and Dispose bumps a generation counter, and every LibVLC callback captures that
 * counter so work from an earlier file is dropped. Before playback starts, the file is parsed once
 * to size the frame buffer. The Playing, Vout, LengthChanged and first-frame signals all feed a
 * single deduplicated probe on the UI dispatcher, which raises MediaOpened once per generation.
 * End, error and track-list notifications are also marshalled to the dispatcher.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

internal sealed class LibVlcMediaEngine : IMediaEngine, IAudioTrackSource, IVideoViewportSource
{
    private readonly VideoFrameSurface _surface;
    private readonly Dispatcher _dispatcher;
    private readonly LibVLC _libVlc;
    private readonly SharedLibVlcLease _libVlcLease;
    private readonly MediaPlayer _mediaPlayer;
    private readonly LibVlcWpfFramePresenter _framePresenter;
    private readonly PlaybackPositionClock _positionClock = new();
    private readonly object _openedProbeGate = new();
    /// <summary>
    /// Largest output edge passed to the presentation sizing helper; negative constructor values
    /// are stored as 0.
    /// </summary>
    private readonly int _maximumPresentationEdge;
    private Media? _media;
    private string? _sourcePath;
    /// <summary>
    /// Incremented by Open, Close and Dispose; the generation fields below hold the generation in
    /// which their milestone happened, with -1 meaning not yet.
    /// </summary>
    private int _generation;
    private int _openedGeneration = -1;
    private int _voutGeneration = -1;
    private int _framePresentedGeneration = -1;
    private int _clockProgressGeneration = -1;
    private int _clockSampleGeneration = -1;
    /// <summary>
    /// Generation whose opened probe is queued or running, guarded by the probe lock so concurrent
    /// events start at most one probe.
    /// </summary>
    private int _openedProbeGeneration = -1;
    private long _clockProgressStartedTimestamp;
    private long _clockProgressStartMediaMs;
    private double _playbackRate = 1;
    private double _volume;
    private bool _isMuted = true;
    /// <summary>
    /// Volatile because the end and error handlers clear it from LibVLC callbacks while the UI
    /// thread reads it for the position clock.
    /// </summary>
    private volatile bool _playRequested;
    private double _viewportZoom = 1;
    private double _viewportPanX;
    private double _viewportPanY;
    private double _viewportWidth;
    private double _viewportHeight;
    private IReadOnlyList<AudioTrackOption> _audioTracks = Array.Empty<AudioTrackOption>();
    private bool _disposed;

    /// <summary>
    /// Converts raw Stopwatch ticks to fractional milliseconds so the position clock shares one
    /// monotonic time base.
    /// </summary>
    static double ClockTimestampMs => Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency);

    public event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;
    public event EventHandler? AudioTracksChanged;
    public string? SourcePath => _sourcePath;
    public bool HasSource => _media is not null;
    public double PositionMs
    {
        // The clock is told to advance only when playback was requested and LibVLC reports
        // Playing, so a pause or a stalled start does not drift the reported position.
        get => _positionClock.Read(_mediaPlayer.Time, ClockTimestampMs, _playRequested && _mediaPlayer.State == VLCState.Playing, DurationMs);
        set
        {
            ThrowIfDisposed();
            if (_media is not null)
            {
                // Clamp examples: NaN becomes 0, -5 becomes 0, and 90000 becomes 60000 for a 60000
                // ms file; an unknown duration of 0 leaves the upper end unclamped.
                var target = double.IsFinite(value) ? Math.Max(0, value) : 0;
                var duration = DurationMs;
                if (duration > 0) target = Math.Min(target, duration);
                _mediaPlayer.Time = (long)target;
                // The clock is reseeded at the target so reads right after a seek do not wait for
                // LibVLC to report the new time.
                _positionClock.Seek(target, ClockTimestampMs);
            }
        }
    }
    /// <summary>
    /// LibVLC reports -1 for an unknown length, which is shown as 0.
    /// </summary>
    public double DurationMs => Math.Max(0, _mediaPlayer.Length);
    public int VideoWidth => GetVideoSize().Width;
    public int VideoHeight => GetVideoSize().Height;
    internal long PresentedFrameCount => _framePresenter.PresentedFrameCount;
    public double PlaybackRate
    {
        get => _playbackRate;
        set
        {
            ThrowIfDisposed();
            // The rate is held between 0.25x and 6x; a request of 10 plays at 6.
            var next = Math.Clamp(value, 0.25, 6);
            // Differences under 0.0025 update the stored value but reach neither the clock nor the
            // player, which avoids resetting playback for tiny slider jitter.
            var changed = Math.Abs(next - _playbackRate) >= 0.0025;
            if (changed) _positionClock.SetRate(next, ClockTimestampMs);
            _playbackRate = next;
            if (_media is not null && changed)
                _mediaPlayer.SetRate((float)_playbackRate);
        }
    }
    public double Volume
    {
        get => _volume;
        set
        {
            ThrowIfDisposed();
            _volume = Math.Clamp(value, 0, 1);
            // LibVLC volume is an integer percentage, so 0.5 becomes 50 and 0.333 becomes 33.
            _mediaPlayer.Volume = (int)Math.Round(_volume * 100);
        }
    }
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            ThrowIfDisposed();
            _isMuted = value;
            _mediaPlayer.Mute = _isMuted;
        }
    }
    public bool ScrubbingEnabled { get; set; }
    public bool SupportsPausedFrameSeeking => true;
    public IReadOnlyList<AudioTrackOption> AudioTracks => _audioTracks;
    public int CurrentAudioTrackId
    {
        // Reading the track can throw while no media is attached; callers then see -1.
        get
        {
            try { return _mediaPlayer.AudioTrack; }
            catch { return -1; }
        }
    }

    public LibVlcMediaEngine(VideoFrameSurface surface, int maximumPresentationEdge = 0)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _maximumPresentationEdge = Math.Max(0, maximumPresentationEdge);
        _dispatcher = surface.Dispatcher;
        var startup = Stopwatch.StartNew();
        PlaybackDiagnostics.Info("libvlc", "engine.initializing");
        // Loads the native LibVLC libraries; it has to run before the shared instance is acquired
        // below.
        Core.Initialize();
        PlaybackDiagnostics.Info("libvlc", "core.initialized", ("elapsedMs", startup.Elapsed.TotalMilliseconds));
        // Quiet logging, no title overlay on the video, any hardware decoder, and dropping late
        // frames rather than falling behind.
        var options = new List<string>
        {
            "--quiet",
            "--no-video-title-show",
            "--avcodec-hw=any",
            "--drop-late-frames"
        };
        _libVlcLease = SharedLibVlcRuntime.Acquire(options.ToArray());
        _libVlc = _libVlcLease.Instance;
        PlaybackDiagnostics.Info("libvlc", "instance.created", ("elapsedMs", startup.Elapsed.TotalMilliseconds), ("output", "wpf-memory"), ("sharedRuntime", true));
        // The player starts muted at zero volume; Play later applies the stored volume and mute
        // values.
        _mediaPlayer = new MediaPlayer(_libVlc)
        {
            EnableHardwareDecoding = true,
            Mute = true,
            Volume = 0
        };
        // The presenter is created before the event subscriptions so its FramePresented signal can
        // join the opened probe.
        _framePresenter = new LibVlcWpfFramePresenter(_mediaPlayer, _surface);
        _framePresenter.FramePresented += FramePresenter_FramePresented;
        _mediaPlayer.Playing += MediaPlayer_Playing;
        _mediaPlayer.Vout += MediaPlayer_Vout;
        _mediaPlayer.LengthChanged += MediaPlayer_LengthChanged;
        _mediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
        _mediaPlayer.EndReached += MediaPlayer_EndReached;
        _mediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
        PlaybackDiagnostics.Info("libvlc", "engine.initialized", ("elapsedMs", startup.Elapsed.TotalMilliseconds));
    }

    public void Open(string file)
    {
        ThrowIfDisposed();
        var fullPath = Path.GetFullPath(file);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("Видеофайл не найден.", fullPath);
        // Advancing the generation and clearing every milestone makes callbacks from the previous
        // file fail their generation checks.
        _generation++;
        _openedGeneration = -1;
        _voutGeneration = -1;
        _framePresentedGeneration = -1;
        _clockProgressGeneration = -1;
        _clockSampleGeneration = -1;
        _positionClock.Reset(ClockTimestampMs);
        _playRequested = false;
        _sourcePath = fullPath;
        ReplaceAudioTracks(Array.Empty<AudioTrackOption>());
        // Stop can throw when nothing is playing; that failure is ignored because the player is
        // about to be reset anyway.
        try { _mediaPlayer.Stop(); } catch { }
        // The old media is detached from the player before it is disposed, and the field is
        // cleared first so a failure in CreateConfiguredMedia leaves no disposed object behind.
        _mediaPlayer.Media = null;
        _media?.Dispose();
        _media = null;
        _media = CreateConfiguredMedia(fullPath);
        _mediaPlayer.Media = _media;
        // Each open starts muted, even if the user unmuted earlier, until Play reapplies the
        // stored settings.
        _mediaPlayer.Mute = true;
        _mediaPlayer.Volume = 0;
        _mediaPlayer.SetRate((float)_playbackRate);
        PlaybackDiagnostics.Info("libvlc", "open.started", ("generation", _generation), ("media", PlaybackDiagnostics.DescribeMedia(fullPath)), ("hardwareDecoding", _mediaPlayer.EnableHardwareDecoding));
        // Set before Play so the position clock and event handlers already treat the start as
        // requested; a refused start rolls it back and throws.
        _playRequested = true;
        if (!_mediaPlayer.Play())
        {
            _playRequested = false;
            throw new InvalidOperationException("LibVLC отклонил запуск media graph.");
        }
    }

    public void Play()
    {
        ThrowIfDisposed();
        // Without media this returns silently rather than throwing.
        if (_media is null) return;
        _playRequested = true;
        ApplyPlaybackSettings();
        // A paused player resumes in place; from any other state Play restarts the media graph.
        if (_mediaPlayer.State == VLCState.Paused) _mediaPlayer.SetPause(false);
        else _mediaPlayer.Play();
    }

    public void Pause()
    {
        ThrowIfDisposed();
        if (_media is not null)
        {
            _playRequested = false;
            // Freezing the clock here keeps the reported position still at once, before LibVLC
            // confirms the pause.
            _positionClock.Freeze(ClockTimestampMs);
            _mediaPlayer.SetPause(true);
        }
    }

    public void Stop()
    {
        ThrowIfDisposed();
        _playRequested = false;
        // The clock is reset even when no media is loaded, so position reads start from zero.
        if (_media is not null) _mediaPlayer.Stop();
        _positionClock.Reset(ClockTimestampMs);
    }

    public void Restart(double positionMs, bool autoplay)
    {
        ThrowIfDisposed();
        // Always throws once the disposal check passes; callers must Open the file again to play
        // it after it ends.
        throw new NotSupportedException("LibVLC нельзя безопасно перезапустить после EndReached на том же MediaPlayer. Создайте новый media graph.");
    }

    private Media CreateMedia(string sourcePath)
    {
        // Per-media options: 200 ms file caching, the dav1d decoder tried before all others, and
        // subtitles and external subtitle files disabled.
        var media = new Media(_libVlc, new Uri(sourcePath), Array.Empty<string>());
        media.AddOption(":file-caching=200");
        media.AddOption(":codec=dav1d,all");
        media.AddOption(":no-spu");
        media.AddOption(":no-sub-autodetect-file");
        return media;
    }

    private Media CreateConfiguredMedia(string sourcePath)
    {
        // First attempt uses LibVLC's own parse only; the second also lets VideoDimensionsProbe
        // read the file when LibVLC reports no size.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var media = CreateMedia(sourcePath);
            try
            {
                ConfigureVideoOutput(media, attempt == 2 ? sourcePath : null);
                if (attempt > 1) PlaybackDiagnostics.Info("libvlc", "media.configure.retry-succeeded", ("generation", _generation), ("attempt", attempt), ("media", PlaybackDiagnostics.DescribeMedia(sourcePath)));
                return media;
            }
            catch (InvalidOperationException error) when (attempt < 2)
            {
                PlaybackDiagnostics.Warning("libvlc", "media.configure.retrying", ("generation", _generation), ("attempt", attempt), ("reason", error.Message), ("media", PlaybackDiagnostics.DescribeMedia(sourcePath)));
                media.Dispose();
                Thread.Sleep(120);
            }
            catch
            {
                media.Dispose();
                throw;
            }
        }
        throw new InvalidOperationException("LibVLC не смог подготовить видеопоток.");
    }

    private void ConfigureVideoOutput(Media media, string? fallbackSourcePath)
    {
        var started = Stopwatch.StartNew();
        // Parse is awaited synchronously with a 1000 ms timeout, so Open blocks the calling thread
        // for up to that long.
        var parsed = media.Parse(default, timeout: 1000).GetAwaiter().GetResult();
        var video = media.Tracks.FirstOrDefault(track => track.TrackType == TrackType.Video);
        var sourceWidth = checked((int)video.Data.Video.Width);
        var sourceHeight = checked((int)video.Data.Video.Height);
        if ((sourceWidth <= 0 || sourceHeight <= 0) && fallbackSourcePath is not null && VideoDimensionsProbe.TryRead(fallbackSourcePath) is { } probed)
        {
            sourceWidth = probed.Width;
            sourceHeight = probed.Height;
            PlaybackDiagnostics.Info("libvlc", "media.dimensions-fallback", ("width", sourceWidth), ("height", sourceHeight));
        }
        // Without positive dimensions the frame buffer cannot be sized, so this throws the
        // exception type that CreateConfiguredMedia retries once.
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new InvalidOperationException("LibVLC не смог определить размер видеопотока до запуска.");
        // The frame buffer has square pixels: widen non-square (anamorphic) samples to their display shape.
        if (video.Data.Video.SarNum > 0 && video.Data.Video.SarDen > 0 && video.Data.Video.SarNum != video.Data.Video.SarDen)
            sourceWidth = checked((int)Math.Round(sourceWidth * (double)video.Data.Video.SarNum / video.Data.Video.SarDen));
        var output = VideoPresentationSizing.FitWithinMaximumEdge(sourceWidth, sourceHeight, _maximumPresentationEdge, video.Data.Video.Orientation);
        // The presenter is sized before the media reaches the player, so the first decoded frame
        // already fits the buffer.
        _framePresenter.Configure(output.Width, output.Height);
        // Fills the track list from the parsed media, because the player has no track descriptions
        // before playback starts.
        RefreshAudioTracksFromMedia(media);
        PlaybackDiagnostics.Info("libvlc", "media.parsed", ("status", parsed), ("elapsedMs", started.Elapsed.TotalMilliseconds),
            ("sourceWidth", sourceWidth), ("sourceHeight", sourceHeight), ("orientation", video.Data.Video.Orientation),
            ("outputWidth", output.Width), ("outputHeight", output.Height), ("maximumEdge", _maximumPresentationEdge));
    }

    public void Close()
    {
        ThrowIfDisposed();
        // Same invalidation as Open, but with nothing loaded afterwards; the clock progress
        // markers are left as they are.
        _generation++;
        _openedGeneration = -1;
        _voutGeneration = -1;
        _framePresentedGeneration = -1;
        _playRequested = false;
        _positionClock.Reset(ClockTimestampMs);
        _sourcePath = null;
        ReplaceAudioTracks(Array.Empty<AudioTrackOption>());
        try { _mediaPlayer.Stop(); } catch { }
        // Queued frames are dropped after stopping, so a stale frame from the closed file is not
        // presented.
        _framePresenter.ClearPendingFrames();
        _mediaPlayer.Media = null;
        _media?.Dispose();
        _media = null;
    }

    public bool SelectAudioTrack(int trackId)
    {
        ThrowIfDisposed();
        try
        {
            // The list is refreshed only on success so labels track the player's view; any
            // exception is logged and reported as false.
            var selected = _mediaPlayer.SetAudioTrack(trackId);
            if (selected)
            {
                RefreshAudioTracks();
                PlaybackDiagnostics.Info("libvlc", "audio-track.selected", ("generation", _generation), ("trackId", trackId));
            }
            return selected;
        }
        catch (Exception error)
        {
            PlaybackDiagnostics.Error("libvlc", "audio-track.failed", error, ("generation", _generation), ("trackId", trackId));
            return false;
        }
    }

    public void ApplyViewport(double zoom, double panX, double panY, double viewportWidth, double viewportHeight)
    {
        ThrowIfDisposed();
        // Zoom is limited to 1x through 4x, and viewport sizes below 1 become 1, before the crop
        // is computed.
        _viewportZoom = Math.Clamp(zoom, 1, 4);
        _viewportPanX = panX;
        _viewportPanY = panY;
        _viewportWidth = Math.Max(1, viewportWidth);
        _viewportHeight = Math.Max(1, viewportHeight);
        ApplyNativeCrop();
    }

    /// <summary>
    /// This and the following handlers may run on LibVLC threads; they only read the generation and
    /// queue dispatcher work.
    /// </summary>
    private void MediaPlayer_Playing(object? sender, EventArgs e)
    {
        var generation = _generation;
        PlaybackDiagnostics.Info("libvlc", "playing", ("generation", generation), ("timeMs", Math.Max(0, _mediaPlayer.Time)), ("lengthMs", Math.Max(0, _mediaPlayer.Length)));
        QueueOpenedProbe(generation);
    }

    private void MediaPlayer_Vout(object? sender, MediaPlayerVoutEventArgs e)
    {
        var generation = _generation;
        _voutGeneration = generation;
        PlaybackDiagnostics.Info("libvlc", "vout.ready", ("generation", generation), ("outputs", e.Count));
        QueueOpenedProbe(generation);
    }

    private void FramePresenter_FramePresented(object? sender, VideoFramePresentedEventArgs e)
    {
        var generation = _generation;
        // Logs only the first presented frame of each generation, but every frame still nudges the
        // opened probe.
        if (_framePresentedGeneration != generation)
        {
            _framePresentedGeneration = generation;
            PlaybackDiagnostics.Info("libvlc", "frame.presented", ("generation", generation), ("width", e.Width), ("height", e.Height));
        }
        QueueOpenedProbe(generation);
    }

    private void MediaPlayer_LengthChanged(object? sender, MediaPlayerLengthChangedEventArgs e)
    {
        QueueOpenedProbe(_generation);
    }

    private void MediaPlayer_TimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
    {
        var generation = _generation;
        // Nonpositive times are ignored so the initial 0 report does not start the rate
        // measurement.
        if (e.Time <= 0) return;
        // The first positive time of a generation records the wall-clock and media-time origin and
        // logs nothing else.
        if (_clockProgressGeneration != generation)
        {
            _clockProgressGeneration = generation;
            _clockProgressStartedTimestamp = Stopwatch.GetTimestamp();
            _clockProgressStartMediaMs = e.Time;
            PlaybackDiagnostics.Info("libvlc", "clock.progressing", ("generation", generation), ("timeMs", e.Time));
            return;
        }
        if (_clockSampleGeneration == generation) return;
        var wallMs = Stopwatch.GetElapsedTime(_clockProgressStartedTimestamp).TotalMilliseconds;
        // One diagnostic sample is logged after at least 2.5 s of wall time; for example 5000 ms
        // of media over 2500 ms gives an effective rate of 2.0.
        if (wallMs < 2_500) return;
        _clockSampleGeneration = generation;
        var mediaDelta = Math.Max(0, e.Time - _clockProgressStartMediaMs);
        PlaybackDiagnostics.Info("libvlc", "clock.sample", ("generation", generation), ("wallMs", wallMs), ("mediaDeltaMs", mediaDelta), ("effectiveRate", wallMs > 0 ? mediaDelta / wallMs : 0), ("requestedRate", _playbackRate));
    }

    private void QueueOpenedProbe(int generation)
    {
        // An unlocked fast check skips the lock for stale or already-opened generations; the
        // locked check stops two events racing to start probes.
        if (_disposed || generation != _generation || generation == _openedGeneration) return;
        lock (_openedProbeGate)
        {
            if (_disposed || generation != _generation || generation == _openedProbeGeneration) return;
            _openedProbeGeneration = generation;
        }

        // The probe runs on the dispatcher, so MediaOpened and its handlers see UI-thread state.
        Dispatch(() => _ = ProbeOpenedAsync(generation));
    }

    private async Task ProbeOpenedAsync(int generation)
    {
        try
        {
            await RaiseOpenedWhenReadyAsync(generation);
        }
        finally
        {
            lock (_openedProbeGate)
            {
                // The marker is cleared only if it still names this generation, so a later event
                // can start a new probe when this one ended without raising.
                if (_openedProbeGeneration == generation) _openedProbeGeneration = -1;
            }
        }
    }

    private async Task RaiseOpenedWhenReadyAsync(int generation)
    {
        // Polls up to 80 times at 25 ms intervals, about 2 s, until a frame has been presented and
        // both duration and size are positive.
        for (var attempt = 0; attempt < 80; attempt++)
        {
            if (_disposed || generation != _generation || generation == _openedGeneration) return;
            var duration = DurationMs;
            var size = GetVideoSize();
            if (_framePresentedGeneration == generation && duration > 0 && size.Width > 0 && size.Height > 0)
            {
                RaiseOpened(generation, duration, size.Width, size.Height);
                return;
            }

            await Task.Delay(25);
        }

        // After the polling window MediaOpened is raised anyway with whatever duration and size
        // are known, which may be 0.
        if (_disposed || generation != _generation || generation == _openedGeneration) return;
        var fallbackSize = GetVideoSize();
        RaiseOpened(generation, DurationMs, fallbackSize.Width, fallbackSize.Height);
    }

    private void RaiseOpened(int generation, double duration, int width, int height)
    {
        if (_disposed || generation != _generation || generation == _openedGeneration) return;
        // Marked opened before the crop, the track refresh and the event, so re-entrant probes
        // return at once.
        _openedGeneration = generation;
        ApplyNativeCrop();
        RefreshAudioTracks();
        PlaybackDiagnostics.Info("libvlc", "presentation.ready", ("generation", generation), ("timeMs", Math.Max(0, _mediaPlayer.Time)),
            ("durationMs", duration), ("width", width), ("height", height), ("audioTracks", _audioTracks.Count));
        MediaOpened?.Invoke(this, new MediaEngineOpenedEventArgs(_sourcePath!, duration, width, height));
    }

    private void MediaPlayer_EndReached(object? sender, EventArgs e)
    {
        // Cleared immediately so the position clock stops advancing, even though MediaEnded is
        // raised later on the dispatcher.
        _playRequested = false;
        var generation = _generation;
        Dispatch(() =>
        {
            if (!_disposed && generation == _generation)
                MediaEnded?.Invoke(this, EventArgs.Empty);
        });
    }

    private void MediaPlayer_EncounteredError(object? sender, EventArgs e)
    {
        _playRequested = false;
        var generation = _generation;
        // The path is captured now because a later Open or Close changes the field before the
        // dispatched callback runs.
        var source = _sourcePath;
        PlaybackDiagnostics.Warning("libvlc", "encountered-error", ("generation", generation), ("media", PlaybackDiagnostics.DescribeMedia(source)));
        Dispatch(() =>
        {
            if (!_disposed && generation == _generation)
                MediaFailed?.Invoke(this, new MediaEngineFailedEventArgs(source, new InvalidOperationException("LibVLC не смог декодировать видео.")));
        });
    }

    private (int Width, int Height) GetVideoSize()
    {
        // The presenter's configured frame size is used first; the player's size for output 0 is
        // tried next, and the presenter's values, possibly 0, are the last resort.
        var framePresenterWidth = _framePresenter.VideoWidth;
        var framePresenterHeight = _framePresenter.VideoHeight;
        if (framePresenterWidth > 0 && framePresenterHeight > 0)
            return (framePresenterWidth, framePresenterHeight);

        try
        {
            uint width = 0, height = 0;
            if (_mediaPlayer.Size(0, ref width, ref height) && width > 0 && height > 0)
                return ((int)width, (int)height);
            return (_framePresenter.VideoWidth, _framePresenter.VideoHeight);
        }
        catch { return (_framePresenter.VideoWidth, _framePresenter.VideoHeight); }
    }

    private void ApplyNativeCrop()
    {
        if (_media is null) return;
        try
        {
            // At 1x zoom the crop is cleared so the full frame shows.
            if (_viewportZoom <= 1.0001) { _mediaPlayer.CropGeometry = null; return; }
            var size = GetVideoSize();
            // With an unknown size the previous crop stays in place until a later call.
            if (size.Width <= 0 || size.Height <= 0) return;
            var cropW = Math.Clamp((int)Math.Round(size.Width / _viewportZoom), 1, size.Width);
            var cropH = Math.Clamp((int)Math.Round(size.Height / _viewportZoom), 1, size.Height);
            // Pan is normalised against the largest on-screen offset, half the extra width or
            // height the zoom adds.
            var maximumPanX = Math.Max(1, _viewportWidth * (_viewportZoom - 1) / 2);
            var maximumPanY = Math.Max(1, _viewportHeight * (_viewportZoom - 1) / 2);
            var normalizedPanX = Math.Clamp(_viewportPanX / maximumPanX, -1, 1);
            var normalizedPanY = Math.Clamp(_viewportPanY / maximumPanY, -1, 1);
            // Example: a 1920x1080 frame at 2x zoom crops 960x540; with a 1000-wide viewport the
            // maximum pan is 500, so panX 250 gives 0.5 and x = round(960 * 0.5 / 2) = 240, while
            // panY 0 centres y at 270.
            var x = Math.Clamp((int)Math.Round((size.Width - cropW) * (1 - normalizedPanX) / 2), 0, size.Width - cropW);
            var y = Math.Clamp((int)Math.Round((size.Height - cropH) * (1 - normalizedPanY) / 2), 0, size.Height - cropH);
            _mediaPlayer.CropGeometry = $"{cropW}x{cropH}+{x}+{y}";
        }
        catch (Exception error)
        {
            PlaybackDiagnostics.Error("libvlc", "viewport.failed", error, ("generation", _generation), ("zoom", _viewportZoom));
        }
    }

    private void RefreshAudioTracks()
    {
        try
        {
            // Entries with negative ids are dropped, and unnamed ones get an ordinal label among
            // the kept entries.
            var tracks = (_mediaPlayer.AudioTrackDescription ?? Array.Empty<LibVLCSharp.Shared.Structures.TrackDescription>())
                .Where(track => track.Id >= 0)
                .Select((track, index) => new AudioTrackOption(track.Id, string.IsNullOrWhiteSpace(track.Name) ? $"Дорожка {index + 1}" : track.Name.Trim()))
                .ToArray();
            // An empty player list, which happens before the streams are known, falls back to the
            // tracks of the parsed media.
            if (tracks.Length == 0 && _media is not null)
            {
                RefreshAudioTracksFromMedia(_media);
                return;
            }

            ReplaceAudioTracks(tracks);
        }
        catch { ReplaceAudioTracks(Array.Empty<AudioTrackOption>()); }
    }

    private void RefreshAudioTracksFromMedia(Media media)
    {
        var tracks = media.Tracks
            .Where(track => track.TrackType == TrackType.Audio && track.Id >= 0)
            .Select((track, index) =>
            {
                var description = string.IsNullOrWhiteSpace(track.Description) ? null : track.Description.Trim();
                // An undetermined language code is treated as missing and the others are shown in
                // upper case, so a Commentary track in eng is labelled Commentary · ENG.
                var language = string.IsNullOrWhiteSpace(track.Language) || string.Equals(track.Language, "und", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : track.Language.Trim().ToUpperInvariant();
                // With neither description nor language the label is Track followed by the
                // position among audio tracks, starting at 1.
                var label = description is not null && language is not null ? $"{description} · {language}" : description ?? language ?? $"Track {index + 1}";
                return new AudioTrackOption(track.Id, label);
            }).ToArray();
        ReplaceAudioTracks(tracks);
    }

    private void ReplaceAudioTracks(IReadOnlyList<AudioTrackOption> tracks)
    {
        // An identical list is neither stored nor announced, so repeated refreshes do not raise
        // AudioTracksChanged.
        if (_audioTracks.SequenceEqual(tracks)) return;
        _audioTracks = tracks;
        Dispatch(() => AudioTracksChanged?.Invoke(this, EventArgs.Empty));
    }

    private void ApplyPlaybackSettings()
    {
        // Reapplies state that Open overrode with a muted start at zero volume.
        _mediaPlayer.SetRate((float)_playbackRate);
        _mediaPlayer.Volume = (int)Math.Round(_volume * 100);
        _mediaPlayer.Mute = _isMuted;
    }

    private void Dispatch(Action action)
    {
        // After disposal or once the dispatcher begins shutting down, actions are dropped rather
        // than queued.
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        // On the UI thread the action runs inline; otherwise it is posted at Send priority, the
        // highest normal priority.
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(DispatcherPriority.Send, action);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        if (_disposed) return;
        // The disposed flag and a generation bump are set first so queued dispatcher work and
        // probes return without acting.
        _disposed = true;
        _generation++;
        // Handlers are detached before Stop so stopping cannot raise events into a half-disposed
        // engine.
        _mediaPlayer.Playing -= MediaPlayer_Playing;
        _mediaPlayer.Vout -= MediaPlayer_Vout;
        _mediaPlayer.LengthChanged -= MediaPlayer_LengthChanged;
        _mediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
        _mediaPlayer.EndReached -= MediaPlayer_EndReached;
        _mediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
        _framePresenter.FramePresented -= FramePresenter_FramePresented;
        try { _mediaPlayer.Stop(); } catch { }
        // Teardown runs in dependency order: media detached and disposed, then player, then
        // presenter, then the shared LibVLC lease last.
        _mediaPlayer.Media = null;
        _media?.Dispose();
        _mediaPlayer.Dispose();
        _framePresenter.Dispose();
        _libVlcLease.Dispose();
        _media = null;
        _sourcePath = null;
    }
}
