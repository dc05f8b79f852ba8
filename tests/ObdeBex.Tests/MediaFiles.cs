/*
 * Generates test media with ffmpeg on first request and caches it in one temporary folder shared
 * by the "Media" collection. Each media property calls Make, which returns an existing file or
 * runs ffmpeg to create it and fails the test on a non-zero exit code. One lock serializes both
 * file generation and the tool-folder setup, so concurrent tests never build the same file twice.
 * Tools links the fixed system ffmpeg and ffprobe, plus the executable found under stubs/ffmpeg,
 * into one folder. Dispose removes the whole folder and ignores IO errors.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Xunit;

namespace ObdeBex.Tests;

/// <summary>
/// Binds the fixture to the "Media" collection: every class marked [Collection("Media")] receives
/// the same MediaFiles instance, and tests in that collection do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("Media")]
public class MediaCollection : ICollectionFixture<MediaFiles>
{
}

/// <summary>Test media made by ffmpeg during the run, in a temporary folder that is removed afterwards.</summary>
public sealed class MediaFiles : IDisposable
{
    /// <summary>
    /// Absolute paths, so the tests expect ffmpeg and ffprobe to be installed there.
    /// </summary>
    public const string Ffmpeg = "/usr/bin/ffmpeg";
    public const string Ffprobe = "/usr/bin/ffprobe";
    /// <summary>
    /// Guards both Make and Tools and is held for the whole ffmpeg run.
    /// </summary>
    private readonly object _gate = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("obdebex-media-").FullName;

    /// <summary>4 s, 320×240, 25 fps H.264 with a single keyframe, AAC sine.</summary>
    public string Plain => Make("plain.mp4",
        "-f lavfi -i testsrc=duration=4:size=320x240:rate=25 -f lavfi -i sine=duration=4 " +
        "-c:v libx264 -g 250 -pix_fmt yuv420p -c:a aac");

    /// <summary>320×240 stored with a 4:3 sample aspect ratio (shown 427×240).</summary>
    public string Anamorphic => Make("sar.mp4",
        "-f lavfi -i testsrc=duration=2:size=320x240:rate=25 -vf setsar=4/3 -c:v libx264 -pix_fmt yuv420p");

    /// <summary>PQ (SMPTE 2084) BT.2020 HEVC.</summary>
    public string Hdr => Make("pq.mkv",
        "-f lavfi -i testsrc=duration=1:size=320x240:rate=25 -c:v libx265 -pix_fmt yuv420p10le " +
        "-x265-params transfer=smpte2084:colorprim=bt2020:colormatrix=bt2020nc:log-level=error");

    /// <summary>
    /// 3840×2160 at 10 fps for 1 s, encoded with the ultrafast preset to keep generation short.
    /// </summary>
    public string Uhd => Make("uhd.mp4",
        "-f lavfi -i testsrc2=duration=1:size=3840x2160:rate=10 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");

    /// <summary>Video, audio and an SRT stream (index 2) with "Hello" from 0.5 to 1.5 s.</summary>
    public string WithSubtitles
    {
        get
        {
            // The SRT file is rewritten on every access, but once subs.mkv exists Make returns it
            // without rebuilding.
            var srt = Path.Combine(Folder, "embedded.srt");
            File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:01,500\nHello\n\n2\n00:00:02,000 --> 00:00:03,000\n<i>World</i>\n");
            return Make("subs.mkv",
                "-f lavfi -i testsrc=duration=4:size=320x240:rate=25 -f lavfi -i sine=duration=4 " +
                $"-i \"{srt}\" -map 0 -map 1 -map 2 -c:v libx264 -pix_fmt yuv420p -c:a aac -c:s srt " +
                "-metadata:s:s:0 language=eng");
        }
    }

    /// <summary>
    /// One file per flag value; the two differ only in the full-range flag set by the bitstream
    /// filter.
    /// </summary>
    public string FullRange(bool full) => Make(full ? "pc.mp4" : "tv.mp4",
        "-f lavfi -i testsrc=duration=1:size=320x240:rate=25 -c:v libx264 -pix_fmt yuv420p " +
        $"-bsf:v h264_metadata=video_full_range_flag={(full ? 1 : 0)}");

    /// <summary>
    /// A folder with <c>ffmpeg</c> (Debian's), <c>ffmpeg-openh264</c> (the stubs/ffmpeg stand-in) and
    /// <c>ffprobe.exe</c>, the name under which <c>FfmpegLocator</c> finds ffprobe beside a given ffmpeg.
    /// </summary>
    public string Tools
    {
        get
        {
            lock (_gate)
            {
                var tools = Path.Combine(Folder, "tools");
                // The links are created only when the folder is missing, so later calls just
                // return the path.
                if (!Directory.Exists(tools))
                {
                    Directory.CreateDirectory(tools);
                    File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg"), Ffmpeg);
                    File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg-openh264"), FindStandIn());
                    File.CreateSymbolicLink(Path.Combine(tools, "ffprobe.exe"), Ffprobe);
                }
                return tools;
            }
        }
    }

    public string Make(string name, string arguments)
    {
        lock (_gate)
        {
            var path = Path.Combine(Folder, name);
            // An existing output is reused, so each media file is generated at most once per run.
            if (File.Exists(path)) return path;
            using var process = Process.Start(new ProcessStartInfo(Ffmpeg,
                $"-hide_banner -loglevel error -nostdin -y {arguments} \"{path}\"")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            })!;
            // Reads stderr to the end before waiting, so ffmpeg cannot block on a full pipe while
            // the test waits for it to exit.
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, error);
            return path;
        }
    }

    /// <summary>
    /// Reads width and height from the PNG IHDR chunk, stored big-endian at byte offsets 16 and 20
    /// (after the 8-byte signature and the chunk's length and type).
    /// </summary>
    public static (int Width, int Height) PngSize(byte[] png) =>
        (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    public void Dispose()
    {
        // Removal errors are swallowed so that cleanup cannot fail the run; any leftover files
        // stay behind.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private static string FindStandIn()
    {
        // Climbs from the test binaries folder toward the root and returns the first
        // stubs/ffmpeg/ffmpeg it finds.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "stubs", "ffmpeg", "ffmpeg");
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("stubs/ffmpeg/ffmpeg was not found above the test folder.");
    }
}
