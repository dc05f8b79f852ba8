/*
 * Opens the compiled WPF resources of the assembly that holds VideoColorRangeService and finds the
 * entry assets/shaders/videolevels.ps. It then checks the first and the last 32-bit little-endian
 * word of that entry's bytes against fixed values, so a missing, misnamed or differently built
 * shader fails here.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Resources;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class MediaShaderTests
{
    [Fact]
    public void LevelsShaderIsAPs20ResourceAtThePackUriPath()
    {
        // VideoLevelsEffect loads "/ObdeBex;component/Assets/Shaders/VideoLevels.ps" from the WPF resources.
        var assembly = typeof(VideoColorRangeService).Assembly;
        using var resources = new ResourceReader(assembly.GetManifestResourceStream("ObdeBex.g.resources")!);
        // WPF stores resource keys in lower case, so the lookup uses the lower-case form of the
        // path, and Single fails if the entry is absent or repeated.
        var entry = resources.Cast<DictionaryEntry>().Single(item => (string)item.Key == "assets/shaders/videolevels.ps");
        using var data = new MemoryStream();
        ((Stream)entry.Value!).CopyTo(data);
        var shader = data.ToArray();

        Assert.Equal(0xFFFF0200u, BinaryPrimitives.ReadUInt32LittleEndian(shader));
        Assert.Equal(0x0000FFFFu, BinaryPrimitives.ReadUInt32LittleEndian(shader.AsSpan(shader.Length - 4)));
    }
}
