/*
 * Contract that inspects a file's Authenticode signature and returns the evidence it found.
 */
using System.Runtime.Versioning;

namespace GlassVideoPlayer.Platform.Updates;

internal interface IAuthenticodeVerifier
{
    AuthenticodeEvidence Verify(string filePath);
}
