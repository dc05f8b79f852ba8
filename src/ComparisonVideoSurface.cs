/*
 * Grid that shows one video in a comparison pane by drawing frames from a lazily created player
 * into a child frame surface. Speed, volume, mute and scrubbing settings are held in fields until
 * the first non-null Source creates the player and pushes them into it. From then on the getters
 * read the player's values. Player events are re-raised with this control as the sender. After
 * Dispose, the setters other than Stretch, and the Play, Pause and Stop methods, throw
 * ObjectDisposedException.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GlassVideoPlayer;

/// <summary>
/// Hosts one lightweight decoder in a comparison pane.
/// </summary>
internal sealed class ComparisonVideoSurface : Grid, IDisposable
{
    private readonly VideoFrameSurface _frameSurface;
    private IPlayerController? _player;
    private Uri? _source;
    private bool _disposed;
    private double _volume;
    private bool _scrubbingEnabled;
    private double _speedRatio = 1;
    /// <summary>
    /// Panes start muted until IsMuted is set.
    /// </summary>
    private bool _isMuted = true;

    public ComparisonVideoSurface()
    {
        // The frame surface is neither focusable nor hit-testable, so it takes no focus or mouse
        // hits itself.
        _frameSurface = new VideoFrameSurface
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Stretch = Stretch.Uniform,
            Focusable = false,
            IsHitTestVisible = false
        };
        Children.Add(_frameSurface);
    }

    public event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;

    public Uri? Source
    {
        get => _source;
        // Null closes the current media and blanks the frame but keeps the player for reuse. A
        // non-file URI throws. A file URI is stored as a new absolute-path Uri, so the getter need
        // not return the instance that was assigned.
        set
        {
            ThrowIfDisposed();
            if (value is null)
            {
                _player?.Close();
                _frameSurface.ClearFrame();
                _source = null;
                return;
            }

            if (!value.IsFile)
            {
                throw new ArgumentException("Only local video files are supported.", nameof(value));
            }

            var fullPath = System.IO.Path.GetFullPath(value.LocalPath);
            _source = new Uri(fullPath, UriKind.Absolute);
            // The first assignment creates the player, which receives the cached settings before
            // Open runs.
            EnsurePlayer().Open(fullPath);
        }
    }

    public TimeSpan Position
    {
        // Without a player the position reads as zero, and setting it does nothing because the
        // value is not cached.
        get => TimeSpan.FromMilliseconds(Math.Max(0, _player?.PositionMs ?? 0));
        set
        {
            ThrowIfDisposed();
            if (_player is not null)
            {
                _player.PositionMs = Math.Max(0, value.TotalMilliseconds);
            }
        }
    }

    public double DurationMs => Math.Max(0, _player?.DurationMs ?? 0);

    public int NaturalVideoWidth => _player?.VideoWidth ?? 0;

    public int NaturalVideoHeight => _player?.VideoHeight ?? 0;

    public double SpeedRatio
    {
        get => _player?.PlaybackRate ?? _speedRatio;
        set
        {
            ThrowIfDisposed();
            // Rates are clamped to 0.25–6, so 10 becomes 6; the clamped value is also kept for a
            // player created later.
            _speedRatio = Math.Clamp(value, 0.25d, 6d);
            if (_player is not null)
            {
                _player.PlaybackRate = _speedRatio;
            }
        }
    }

    public double Volume
    {
        get => _player?.Volume ?? _volume;
        set
        {
            ThrowIfDisposed();
            // Volume is clamped to the 0–1 range.
            _volume = Math.Clamp(value, 0, 1);
            if (_player is not null)
            {
                _player.Volume = _volume;
            }
        }
    }

    public bool IsMuted
    {
        get => _player?.IsMuted ?? _isMuted;
        set
        {
            ThrowIfDisposed();
            _isMuted = value;
            if (_player is not null)
            {
                _player.IsMuted = value;
            }
        }
    }

    public bool ScrubbingEnabled
    {
        get => _player?.ScrubbingEnabled ?? _scrubbingEnabled;
        set
        {
            ThrowIfDisposed();
            _scrubbingEnabled = value;
            if (_player is not null)
            {
                _player.ScrubbingEnabled = value;
            }
        }
    }

    public Stretch Stretch
    {
        get => _frameSurface.Stretch;
        set => _frameSurface.Stretch = value;
    }

    /// <summary>
    /// Play, Pause and Stop do nothing until a source has created the player.
    /// </summary>
    public void Play()
    {
        ThrowIfDisposed();
        _player?.Play();
    }

    public void Pause()
    {
        ThrowIfDisposed();
        _player?.Pause();
    }

    public void Stop()
    {
        ThrowIfDisposed();
        _player?.Stop();
    }

    public void Dispose()
    {
        // A second call returns at once. The handlers are detached before the player is disposed,
        // so its events no longer reach this control's subscribers.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_player is not null)
        {
            _player.MediaOpened -= Player_MediaOpened;
            _player.MediaEnded -= Player_MediaEnded;
            _player.MediaFailed -= Player_MediaFailed;
            _player.Dispose();
            _player = null;
        }

        _frameSurface.ClearFrame();
    }

    /// <summary>
    /// Wires the handlers first and then applies the fields, so a player created after the settings
    /// changed starts with those settings rather than its own.
    /// </summary>
    private IPlayerController EnsurePlayer()
    {
        if (_player is not null)
        {
            return _player;
        }

        _player = new PlayerController(new LibVlcMediaEngine(_frameSurface, VideoPresentationSizing.ComparisonMaximumEdge));
        _player.MediaOpened += Player_MediaOpened;
        _player.MediaEnded += Player_MediaEnded;
        _player.MediaFailed += Player_MediaFailed;
        _player.PlaybackRate = _speedRatio;
        _player.Volume = _volume;
        _player.IsMuted = _isMuted;
        _player.ScrubbingEnabled = _scrubbingEnabled;
        return _player;
    }

    private void Player_MediaOpened(object? sender, MediaEngineOpenedEventArgs e)
        => MediaOpened?.Invoke(this, e);

    /// <summary>
    /// The forwarders replace the player with this surface as the sender; MediaEnded sends empty
    /// arguments rather than the player's.
    /// </summary>
    private void Player_MediaEnded(object? sender, EventArgs e)
        => MediaEnded?.Invoke(this, EventArgs.Empty);

    private void Player_MediaFailed(object? sender, MediaEngineFailedEventArgs e)
        => MediaFailed?.Invoke(this, e);

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
