/*
 * Covers SubtitleService: finding .srt files next to a video, listing and extracting an embedded
 * subtitle stream with ffprobe and ffmpeg, and parsing SRT into a document. The document's
 * GetTextAt takes a time in milliseconds and returns the cue text shown at that time, or null. The
 * embedded test chains the calls in the order they depend on each other: discover the track,
 * extract it to a temporary file, load that file, then delete it.
 */
using System.Text;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

[Collection("Media")]
public class MediaSubtitleTests(MediaFiles media)
{
    [Fact]
    public void FindSidecarFilesFindsTheSrtWithTheVideoName()
    {
        var folder = Directory.CreateDirectory(Path.Combine(media.Folder, "sidecar")).FullName;
        // Only a.srt shares both the base name a and the .srt extension. b.srt and a.txt show that
        // a different name or a different extension is left out.
        foreach (var name in new[] { "a.mp4", "a.srt", "b.srt", "a.txt" })
            File.WriteAllText(Path.Combine(folder, name), string.Empty);

        Assert.Equal([Path.Combine(folder, "a.srt")], SubtitleService.FindSidecarFiles(Path.Combine(folder, "a.mp4")));
    }

    [Fact]
    public async Task EmbeddedTrackIsDiscoveredExtractedAndShownAtItsTime()
    {
        var track = Assert.Single(await SubtitleService.DiscoverEmbeddedTracksAsync(
            MediaFiles.Ffprobe, media.WithSubtitles, CancellationToken.None));
        Assert.Equal(SubtitleSourceKind.Embedded, track.SourceKind);
        // The index asserted here is passed unchanged to ExtractEmbeddedTrackAsync below.
        Assert.Equal(2, track.StreamIndex);
        Assert.True(track.IsSupported);
        // The name must start with the fixed Russian prefix and carry the stream's language code
        // eng.
        Assert.StartsWith("Встроенные ", track.Name);
        Assert.Contains("eng", track.Name);

        var extracted = await SubtitleService.ExtractEmbeddedTrackAsync(
            MediaFiles.Ffmpeg, media.WithSubtitles, track.StreamIndex!.Value, CancellationToken.None);
        var document = await SubtitleService.LoadSrtAsync(extracted, CancellationToken.None);
        // The temporary file is deleted right after loading, and the next assertion checks that
        // the deletion took place.
        SubtitleService.TryDeleteTemporarySubtitle(extracted);

        Assert.False(File.Exists(extracted));
        Assert.Equal(2, document.Count);
        Assert.Equal("Hello", document.GetTextAt(1000));
        // 1600 ms falls in the gap between the Hello cue and the World cue, so nothing is shown
        // there.
        Assert.Null(document.GetTextAt(1600));
        Assert.Equal("World", document.GetTextAt(2500));
        // The window asks for the position less the subtitle delay: 1.8 s with +500 ms shows the 1.3 s cue.
        Assert.Equal("Hello", document.GetTextAt(1800 - 500));
    }

    [Fact]
    public async Task LoadSrtReadsCyrillicWindows1251WithoutBom()
    {
        // .NET does not provide code page 1251 until CodePagesEncodingProvider is registered, so
        // the registration must come before GetEncoding(1251).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = Path.Combine(media.Folder, "cp1251.srt");
        // The bytes are written without a byte order mark, so LoadSrtAsync has to recognise
        // Windows-1251 by itself to read the Cyrillic text.
        File.WriteAllBytes(path, Encoding.GetEncoding(1251).GetBytes("1\r\n00:00:01,000 --> 00:00:02,000\r\nПривет\r\nмир\r\n"));

        var document = await SubtitleService.LoadSrtAsync(path, CancellationToken.None);

        // The cue's two text lines come back joined by a single \n, not by the file's \r\n.
        Assert.Equal("Привет\nмир", document.GetTextAt(1500));
    }

    [Fact]
    public async Task LoadSrtRejectsAFileWithoutCues()
    {
        var path = Path.Combine(media.Folder, "broken.srt");
        File.WriteAllText(path, "not a subtitle file");

        // Text with no cues must make LoadSrtAsync throw InvalidDataException rather than return
        // an empty document.
        await Assert.ThrowsAsync<InvalidDataException>(() => SubtitleService.LoadSrtAsync(path, CancellationToken.None));
    }
}
