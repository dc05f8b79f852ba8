using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

/// <summary>Job 16 through the real libvlc (Debian's libvlc.so, loaded by LibVLCSharp).</summary>
[Collection("Media")]
public class AudioTrackTests(MediaFiles media)
{
    [Fact]
    public async Task BothTracksAreListedTheRememberedOneStartsAndASwitchTakes()
    {
        // Two audio streams: English, then Russian titled Commentary, which the track labels below
        // are built from.
        var file = media.Make("two-audio.mkv",
            "-f lavfi -i testsrc=duration=3:size=320x240:rate=25 -f lavfi -i sine=frequency=440:duration=3 " +
            "-f lavfi -i sine=frequency=880:duration=3 -map 0 -map 1 -map 2 -c:v libx264 -pix_fmt yuv420p -c:a aac " +
            "-metadata:s:a:0 language=eng -metadata:s:a:1 language=rus -metadata:s:a:1 title=Commentary");
        using var audio = new AudioTrackController();
        var failures = new List<string>();
        audio.Failed += failures.Add;

        // The window passes the track saved for this file in AudioTrackSelections.
        Assert.True(audio.Prepare(file, 50, 1f, preferredTrackId: 2));
        // Ids start at 1, and a titled track shows its title before the upper-cased language.
        Assert.Equal(new[] { new AudioTrackOption(1, "ENG"), new AudioTrackOption(2, "Commentary · RUS") }, audio.Tracks);
        Assert.Equal(2, audio.CurrentTrackId);

        audio.Start(0, shouldPlay: true);
        // Polls up to 200 times at 50 ms, about 10 seconds, until playback is ready and time has
        // moved.
        for (var wait = 0; wait < 200 && !(audio.IsStartReady && audio.Time > 0); wait++)
            await Task.Delay(50);

        Assert.True(audio.IsStartReady);
        // Playing, the id comes from libvlc itself, which would be on track 1 had the preference not been applied.
        Assert.Equal(2, audio.CurrentTrackId);
        Assert.True(audio.SelectTrack(1));
        Assert.Equal(1, audio.CurrentTrackId);
        // An unknown id is refused, and the track list stays as it was.
        Assert.False(audio.SelectTrack(9));
        Assert.Equal(new[] { 1, 2 }, audio.Tracks.Select(track => track.Id));
        Assert.Empty(failures);

        // After release there are no tracks, and -1 means no current track.
        audio.ReleaseMedia();
        Assert.Empty(audio.Tracks);
        Assert.Equal(-1, audio.CurrentTrackId);
    }
}
