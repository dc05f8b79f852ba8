/*
 * Adapts a WPF MediaElement to IMediaEngine. The constructor subscribes to the element's opened,
 * ended and failed events and re-raises them with engine arguments, while properties and commands
 * pass straight through with light clamping. Dispose detaches the handlers, stops and clears the
 * element, and sets a flag that makes later commands throw and silences late events. Close only
 * clears the source, so another file can be opened afterwards.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GlassVideoPlayer;

/// <summary>
/// Media backend that plays through a WPF MediaElement behind IMediaEngine.
/// </summary>
internal sealed class WpfMediaElementEngine : IMediaEngine
{
    private readonly MediaElement _surface;
    private bool _disposed;

    public WpfMediaElementEngine(MediaElement surface)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _surface.MediaOpened += Surface_MediaOpened;
        _surface.MediaEnded += Surface_MediaEnded;
        _surface.MediaFailed += Surface_MediaFailed;
    }

    public event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;

    /// <summary>
    /// A file URI reports its local path, any other source reports the string it was created from,
    /// and no source gives null.
    /// </summary>
    public string? SourcePath => _surface.Source?.IsFile == true
        ? _surface.Source.LocalPath
        : _surface.Source?.OriginalString;

    public bool HasSource => _surface.Source is not null;

    public double PositionMs
    {
        get => _surface.Position.TotalMilliseconds;
        // Negative positions are clamped to the start.
        set => _surface.Position = TimeSpan.FromMilliseconds(Math.Max(0, value));
    }

    /// <summary>
    /// Reports 0 until the element knows a time span, such as before the media has opened.
    /// </summary>
    public double DurationMs => _surface.NaturalDuration.HasTimeSpan
        ? Math.Max(0, _surface.NaturalDuration.TimeSpan.TotalMilliseconds)
        : 0;

    public int VideoWidth => Math.Max(0, _surface.NaturalVideoWidth);
    public int VideoHeight => Math.Max(0, _surface.NaturalVideoHeight);

    public double PlaybackRate
    {
        get => _surface.SpeedRatio;
        set => _surface.SpeedRatio = value;
    }

    public double Volume
    {
        get => _surface.Volume;
        set => _surface.Volume = Math.Clamp(value, 0, 1);
    }

    public bool IsMuted
    {
        get => _surface.IsMuted;
        set => _surface.IsMuted = value;
    }

    public bool ScrubbingEnabled
    {
        get => _surface.ScrubbingEnabled;
        set => _surface.ScrubbingEnabled = value;
    }

    public void Open(string file)
    {
        ThrowIfDisposed();
        // A relative path resolves against the process's current directory. Playback starts right
        // after the source is set.
        _surface.Source = new Uri(Path.GetFullPath(file), UriKind.Absolute);
        _surface.Play();
    }

    public void Play()
    {
        ThrowIfDisposed();
        _surface.Play();
    }

    public void Pause()
    {
        ThrowIfDisposed();
        _surface.Pause();
    }

    public void Stop()
    {
        ThrowIfDisposed();
        _surface.Stop();
    }

    public void Close()
    {
        ThrowIfDisposed();
        _surface.Source = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _surface.MediaOpened -= Surface_MediaOpened;
        _surface.MediaEnded -= Surface_MediaEnded;
        _surface.MediaFailed -= Surface_MediaFailed;

        // Stop and clearing the source are wrapped separately, so a failure in one still lets the
        // other run and the engine still ends up marked disposed.
        try
        {
            _surface.Stop();
        }
        catch
        {
        }

        try
        {
            _surface.Source = null;
        }
        catch
        {
        }

        _disposed = true;
    }

    private void Surface_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Duration and dimensions are read from the element at the moment it reports the media
        // opened.
        MediaOpened?.Invoke(
            this,
            new MediaEngineOpenedEventArgs(
                SourcePath,
                DurationMs,
                VideoWidth,
                VideoHeight));
    }

    private void Surface_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (!_disposed)
        {
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Surface_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (!_disposed)
        {
            MediaFailed?.Invoke(this, new MediaEngineFailedEventArgs(SourcePath, e.ErrorException));
        }
    }

    private void ThrowIfDisposed()
    {
        // Only the command methods call this; property getters and setters keep working after
        // disposal.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
