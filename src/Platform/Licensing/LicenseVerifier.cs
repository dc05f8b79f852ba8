/*
 * Contract for checking a license certificate against the device fingerprint, product code and
 * generation. The caller passes in the last sync time and the current time, so the check reads no
 * clock itself.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Licensing;

internal enum LicenseVerificationFailure
{
    CertificateInvalid,
    DeviceMismatch,
    GenerationMismatch,
    ProductMismatch
}

internal interface ILicenseVerifier
{
    LicenseVerificationResult Verify(
        AldavelLicenseCertificate certificate,
        string fingerprint,
        string productCode,
        int generation,
        DateTimeOffset? lastSuccessfulSyncAt,
        DateTimeOffset now);
}
