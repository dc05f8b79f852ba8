/*
 * Carries update-check results, verified downloaded files with their manifest claims, and update
 * failures identified by an error code.
 */
namespace GlassVideoPlayer.Platform;

using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Updates;
using System.Security.Cryptography;

internal sealed record AldavelUpdateCheck(
    AldavelLatestReleaseResult Result,
    AldavelReleaseManifestClaims? Claims)
{
    /// <summary>
    /// Counts as available only when the server reports an update and manifest claims were
    /// obtained; null Claims hides a reported release.
    /// </summary>
    public bool UpdateAvailable => Result.UpdateAvailable && Claims is not null;
}

internal sealed record AldavelVerifiedUpdate(
    string FilePath,
    AldavelReleaseManifestClaims Claims);

internal sealed class AldavelUpdateException : Exception
{
    public AldavelUpdateException(
        string errorCode,
        Exception? innerException = null)
        : base(errorCode, innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
