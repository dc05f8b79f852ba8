/*
 * Checks that PlayerController passes open, play, pause, seek and restart calls to its
 * IMediaEngine in the expected order and re-raises the engine's events with itself as sender. It
 * also checks that audio tracks are offered only when the engine implements IAudioTrackSource, and
 * that disposal releases the engine once and stops forwarding events. FakeEngine records each call
 * as a string in Calls, and RaiseAll fires all three engine events at once, so each test sees
 * exactly what the controller forwarded.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

/// <summary>Jobs 2 and 3: the window plays through PlayerController; a fake engine stands in for the WPF-bound LibVlcMediaEngine.</summary>
public class PlayerControllerTests
{
    /// <summary>
    /// Reports a fixed 4000 ms duration and a 320x240 size; only Open and the PositionMs setter
    /// change state, and every control call appends its name to Calls.
    /// </summary>
    private class FakeEngine : IMediaEngine
    {
        private double _positionMs;

        public List<string> Calls { get; } = new();
        public event EventHandler<MediaEngineOpenedEventArgs>? MediaOpened;
        public event EventHandler? MediaEnded;
        public event EventHandler<MediaEngineFailedEventArgs>? MediaFailed;
        public string? SourcePath { get; private set; }
        public bool HasSource => SourcePath != null;
        /// <summary>
        /// The setter logs the value it receives, so the call log shows the position the controller
        /// actually sent; in the first test Restart(-200, true) shows up as "Position 0".
        /// </summary>
        public double PositionMs { get => _positionMs; set { _positionMs = value; Calls.Add($"Position {value}"); } }
        public double DurationMs => 4000;
        public int VideoWidth => 320;
        public int VideoHeight => 240;
        public double PlaybackRate { get; set; } = 1;
        public double Volume { get; set; }
        public bool IsMuted { get; set; }
        public bool ScrubbingEnabled { get; set; }
        public void Open(string file) { SourcePath = file; Calls.Add("Open"); }
        public void Play() => Calls.Add("Play");
        public void Pause() => Calls.Add("Pause");
        public void Stop() => Calls.Add("Stop");
        public void Close() => Calls.Add("Close");
        public void Dispose() => Calls.Add("Dispose");

        /// <summary>
        /// Uses SourcePath!, so it must run after Open; the events fire in the order opened, ended,
        /// failed.
        /// </summary>
        public void RaiseAll()
        {
            MediaOpened?.Invoke(this, new MediaEngineOpenedEventArgs(SourcePath!, 4000, 320, 240));
            MediaEnded?.Invoke(this, EventArgs.Empty);
            MediaFailed?.Invoke(this, new MediaEngineFailedEventArgs(SourcePath!, new IOException("broken")));
        }
    }

    /// <summary>
    /// Offers two tracks with ids 1 and 2 and starts on id 1.
    /// </summary>
    private sealed class FakeEngineWithTracks : FakeEngine, IAudioTrackSource
    {
        public event EventHandler? AudioTracksChanged;
        public IReadOnlyList<AudioTrackOption> AudioTracks { get; } = [new(1, "ENG"), new(2, "Commentary · RUS")];
        public int CurrentAudioTrackId { get; private set; } = 1;

        public bool SelectAudioTrack(int trackId)
        {
            // An id that is not in the list returns false before the current id changes or the
            // event is raised.
            if (AudioTracks.All(track => track.Id != trackId)) return false;
            CurrentAudioTrackId = trackId;
            AudioTracksChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    [Fact]
    public void OpenPlaySeekAndRestartReachTheEngineAndItsEventsComeFromTheController()
    {
        var engine = new FakeEngine();
        using var player = new PlayerController(engine);
        var senders = new List<object?>();
        player.MediaOpened += (sender, _) => senders.Add(sender);
        player.MediaEnded += (sender, _) => senders.Add(sender);
        player.MediaFailed += (sender, _) => senders.Add(sender);

        // The open dialog, a drop and the start argument accept only video files.
        Assert.True(MediaFileSupport.IsVideoPath("/videos/Clip.MKV"));
        Assert.False(MediaFileSupport.IsVideoPath("/videos/clip.srt"));
        // A whitespace-only path throws before it reaches the engine, so Calls gets no "Open"
        // entry for it.
        Assert.Throws<ArgumentException>(() => player.Open(" "));
        player.Open("/videos/clip.mkv");
        player.Play();
        player.Pause();
        player.PositionMs = 1500;
        // Traced through the expected log: the controller stops, seeks to 0 instead of -200, and
        // then plays because the second argument is true.
        player.Restart(-200, true);
        engine.RaiseAll();

        // The first entry is the single "Open" from the valid path; Pause and the seek follow in
        // call order.
        Assert.Equal(new[] { "Open", "Play", "Pause", "Position 1500", "Stop", "Position 0", "Play" }, engine.Calls);
        Assert.True(player.HasSource);
        // The window drops events whose sender is not its current player.
        Assert.Equal(new object?[] { player, player, player }, senders);
    }

    [Fact]
    public void AudioTracksAreIntegratedOnlyWhenTheEngineHasThem()
    {
        // Without IAudioTrackSource the controller reports no tracks and id -1, and it refuses any
        // selection.
        using var plain = new PlayerController(new FakeEngine());
        Assert.False(plain.SupportsIntegratedAudioTracks);
        Assert.Empty(plain.AudioTracks);
        Assert.Equal(-1, plain.CurrentAudioTrackId);
        Assert.False(plain.SelectAudioTrack(1));

        using var player = new PlayerController(new FakeEngineWithTracks());
        var changedBy = new List<object?>();
        player.AudioTracksChanged += (sender, _) => changedBy.Add(sender);

        Assert.True(player.SupportsIntegratedAudioTracks);
        Assert.Equal(2, player.AudioTracks.Count);
        Assert.True(player.SelectAudioTrack(2));
        // Id 9 is unknown, so the call returns false, the current id stays 2 and no second change
        // event is raised; changedBy therefore holds one sender.
        Assert.False(player.SelectAudioTrack(9));
        Assert.Equal(2, player.CurrentAudioTrackId);
        Assert.Equal(new object?[] { player }, changedBy);
    }

    [Fact]
    public void DisposedControllerReleasesTheEngineOnceAndGoesQuiet()
    {
        var engine = new FakeEngine();
        var player = new PlayerController(engine);
        player.Open("/videos/clip.mkv");
        var events = 0;
        player.MediaOpened += (_, _) => events++;
        player.MediaEnded += (_, _) => events++;
        player.MediaFailed += (_, _) => events++;

        // The second Dispose must do nothing, so the engine logs "Dispose" only once.
        player.Dispose();
        player.Dispose();
        // After disposal, events raised by the engine no longer reach the controller's
        // subscribers, and the counter stays at 0.
        engine.RaiseAll();

        Assert.Equal(1, engine.Calls.Count(call => call == "Dispose"));
        Assert.Equal(0, events);
        // Calls after disposal throw ObjectDisposedException instead of reaching the engine.
        Assert.Throws<ObjectDisposedException>(player.Play);
    }
}
