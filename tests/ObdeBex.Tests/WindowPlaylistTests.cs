/*
 * Checks NaturalStringComparer: runs of digits compare by numeric value, letters compare without
 * regard to case, a name sorts before a longer name it starts, and very long digit runs still
 * compare by value.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class WindowPlaylistTests
{
    [Fact]
    public void NaturalOrderComparesNumbersByValueAndIgnoresCase()
    {
        var names = new List<string> { "Video 10.mp4", "video 2.mp4", "Video 1.mp4", "clip.mp4", "Video 02.mp4", "a10b.mkv", "a2b.mkv" };

        names.Sort(NaturalStringComparer.Instance);

        // "Video 02" and "video 2" hold the same number, and the expected list puts 02 first.
        Assert.Equal(new[] { "a2b.mkv", "a10b.mkv", "clip.mp4", "Video 1.mp4", "Video 02.mp4", "video 2.mp4", "Video 10.mp4" }, names);
        Assert.True(NaturalStringComparer.Instance.Compare("a2", "a10") < 0);
        Assert.True(NaturalStringComparer.Instance.Compare("take 9", "Take 10") < 0);
        Assert.True(NaturalStringComparer.Instance.Compare("part", "part 1") < 0);
        // Both digit runs are larger than a 64-bit integer can hold, yet the smaller value must
        // still sort first.
        Assert.True(NaturalStringComparer.Instance.Compare("x99999999999999999999", "x100000000000000000000") < 0);
    }
}
