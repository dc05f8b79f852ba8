/*
 * Holds a prepared diagnostic bundle, with its manifest kept for session creation and its entries
 * packed on demand into an in-memory zip, one archive entry per prepared entry.
 */
using System.IO.Compression;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Diagnostics;

internal sealed record PreparedDiagnosticEntry(
    AldavelDiagnosticEntry ManifestEntry,
    string ArchiveName,
    byte[] Content);

internal sealed record PreparedDiagnosticBundle(
    AldavelDiagnosticManifest Manifest,
    IReadOnlyList<PreparedDiagnosticEntry> Entries)
{
    public byte[] CreateZip()
    {
        using var stream = new MemoryStream();
        // The stream is left open and the archive disposed before ToArray, because the zip's
        // central directory is only written on disposal.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var entry in Entries)
            {
                using var destination = archive.CreateEntry(
                    entry.ArchiveName,
                    CompressionLevel.SmallestSize).Open();
                destination.Write(entry.Content);
            }
        }
        return stream.ToArray();
    }
}
