/*
 * Wraps one media engine behind the player API. Commands and properties pass straight through to
 * the engine. The engine's opened, ended, failed and audio-track events are raised again with the
 * controller as sender. Audio-track and viewport features are optional: the controller tests
 * whether the engine also implements those interfaces, and without them it returns empty or no-op
 * results. The controller owns the engine, so Dispose detaches every handler and then disposes it;
 * after that the command methods throw ObjectDisposedException.
 */
using System.Windows.Threading;

namespace GlassVideoPlayer;

internal sealed class MediaEngineOpenedEventArgs : EventArgs
{
    public MediaEngineOpenedEventArgs(string sourcePath, double durationMs, int videoWidth, int videoHeight)
    {
        SourcePath = sourcePath;
        // Negative values from an engine are clamped to 0, so subscribers can rely on a
        // non-negative duration and size; a duration of -1, for example, is stored as 0.
        DurationMs = Math.Max(0, durationMs);
        VideoWidth = Math.Max(0, videoWidth);
        VideoHeight = Math.Max(0, videoHeight);
    }

    public string SourcePath { get; }
    public double DurationMs { get; }
    public int VideoWidth { get; }
    public int VideoHeight { get; }
}

internal sealed class MediaEngineFailedEventArgs : EventArgs
{
    public MediaEngineFailedEventArgs(string sourcePath, Exception error)
    {
        SourcePath = sourcePath;
        Error = error;
    }

    public string SourcePath { get; }
    public Exception Error { get; }
}

internal sealed record AudioTrackOption(int Id, string Name);

internal interface IMediaEngine : IDisposable
{
    event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    event EventHandler? MediaEnded;
    event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;

    string? SourcePath { get; }
    bool HasSource { get; }
    double PositionMs { get; set; }
    double DurationMs { get; }
    int VideoWidth { get; }
    int VideoHeight { get; }
    double PlaybackRate { get; set; }
    double Volume { get; set; }
    bool IsMuted { get; set; }
    bool ScrubbingEnabled { get; set; }

    void Open(string file);
    void Play();
    void Pause();
    void Stop();
    void Close();

    /// <summary>
    /// This is a default interface member: engines that don't supply their own value report false,
    /// and a call through an IMediaEngine reference still reaches an engine's override.
    /// </summary>
    bool SupportsPausedFrameSeeking => false;

    /// <summary>
    /// The default restart stops first and then writes the position with negatives raised to 0, so
    /// a request of -250 ms becomes 0; playback starts only when autoplay is set.
    /// </summary>
    void Restart(double positionMs, bool autoplay)
    {
        Stop();
        PositionMs = Math.Max(0, positionMs);
        if (autoplay)
            Play();
    }
}

internal interface IPlayerController : IDisposable
{
    event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    event EventHandler? MediaEnded;
    event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;

    string? SourcePath { get; }
    bool HasSource { get; }
    double PositionMs { get; set; }
    double DurationMs { get; }
    int VideoWidth { get; }
    int VideoHeight { get; }
    double PlaybackRate { get; set; }
    double Volume { get; set; }
    bool IsMuted { get; set; }
    bool ScrubbingEnabled { get; set; }
    bool SupportsIntegratedAudioTracks { get; }

    void Open(string file);
    void Play();
    void Pause();
    void Stop();
    void Restart(double positionMs, bool autoplay);
    void Close();

    bool SupportsPausedFrameSeeking => false;
}

internal sealed class PlayerController : IPlayerController, IAudioTrackSource, IVideoViewportSource
{
    private readonly IMediaEngine _engine;
    private readonly IAudioTrackSource? _audioTrackSource;
    private bool _disposed;

    public PlayerController(IMediaEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _engine.MediaOpened += Engine_MediaOpened;
        _engine.MediaEnded += Engine_MediaEnded;
        _engine.MediaFailed += Engine_MediaFailed;
        // The check runs once here: audio track support depends on whether this particular engine
        // implements IAudioTrackSource, and SupportsIntegratedAudioTracks reports exactly that.
        _audioTrackSource = engine as IAudioTrackSource;
        if (_audioTrackSource != null)
            _audioTrackSource.AudioTracksChanged += Engine_AudioTracksChanged;
    }

    public event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;
    public event EventHandler? AudioTracksChanged;

    /// <summary>
    /// Properties forward to the engine without the disposed check that the methods below perform.
    /// </summary>
    public string? SourcePath => _engine.SourcePath;
    public bool HasSource => _engine.HasSource;
    public double PositionMs { get => _engine.PositionMs; set => _engine.PositionMs = value; }
    public double DurationMs => _engine.DurationMs;
    public int VideoWidth => _engine.VideoWidth;
    public int VideoHeight => _engine.VideoHeight;
    public double PlaybackRate { get => _engine.PlaybackRate; set => _engine.PlaybackRate = value; }
    public double Volume { get => _engine.Volume; set => _engine.Volume = value; }
    public bool IsMuted { get => _engine.IsMuted; set => _engine.IsMuted = value; }
    public bool ScrubbingEnabled { get => _engine.ScrubbingEnabled; set => _engine.ScrubbingEnabled = value; }
    public bool SupportsIntegratedAudioTracks => _audioTrackSource != null;
    public bool SupportsPausedFrameSeeking => _engine.SupportsPausedFrameSeeking;
    /// <summary>
    /// Without a track source the list is empty and the current id is -1, so callers can read both
    /// without checking for support first.
    /// </summary>
    public IReadOnlyList<AudioTrackOption> AudioTracks => _audioTrackSource?.AudioTracks ?? Array.Empty<AudioTrackOption>();
    public int CurrentAudioTrackId => _audioTrackSource?.CurrentAudioTrackId ?? -1;

    public void Open(string file)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Blank or whitespace paths are rejected here, so the engine only receives a non-empty
        // path.
        if (string.IsNullOrWhiteSpace(file))
            throw new ArgumentException("Путь к медиафайлу не задан.", nameof(file));

        _engine.Open(file);
    }

    public void Play()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _engine.Play();
    }

    public void Pause()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _engine.Pause();
    }

    public void Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _engine.Stop();
    }

    public void Restart(double positionMs, bool autoplay)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _engine.Restart(positionMs, autoplay);
    }

    public void Close()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _engine.Close();
    }

    public bool SelectAudioTrack(int trackId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns false both when the engine has no audio track support and when the engine itself
        // declines the id.
        return _audioTrackSource?.SelectAudioTrack(trackId) ?? false;
    }

    public void ApplyViewport(double zoom, double panX, double panY, double viewportWidth, double viewportHeight)
    {
        // After the disposed check, an engine that doesn't implement IVideoViewportSource ignores
        // the viewport silently.
        ObjectDisposedException.ThrowIf(_disposed, this);
        (_engine as IVideoViewportSource)?.ApplyViewport(zoom, panX, panY, viewportWidth, viewportHeight);
    }

    public void Dispose()
    {
        // Repeated calls return here, so the engine is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        // Handlers are detached before the engine is disposed, so anything the engine raises while
        // shutting down doesn't reach this controller's subscribers.
        _engine.MediaOpened -= Engine_MediaOpened;
        _engine.MediaEnded -= Engine_MediaEnded;
        _engine.MediaFailed -= Engine_MediaFailed;
        if (_audioTrackSource != null)
            _audioTrackSource.AudioTracksChanged -= Engine_AudioTracksChanged;
        _engine.Dispose();
    }

    /// <summary>
    /// Subscribers always see the controller as sender; opened and failed arguments pass through
    /// unchanged, while ended and track-change events send EventArgs.Empty.
    /// </summary>
    private void Engine_MediaOpened(object? sender, MediaEngineOpenedEventArgs e) => MediaOpened?.Invoke(this, e);
    private void Engine_MediaEnded(object? sender, EventArgs e) => MediaEnded?.Invoke(this, EventArgs.Empty);
    private void Engine_MediaFailed(object? sender, MediaEngineFailedEventArgs e) => MediaFailed?.Invoke(this, e);
    private void Engine_AudioTracksChanged(object? sender, EventArgs e) => AudioTracksChanged?.Invoke(this, EventArgs.Empty);
}
