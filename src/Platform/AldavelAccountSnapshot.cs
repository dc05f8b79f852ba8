/*
 * Immutable record of the account's licensing and device-authorization state; SignedOut builds an
 * empty state that keeps only the API base address.
 */
namespace GlassVideoPlayer.Platform;

internal sealed record AldavelAccountSnapshot(
    AldavelAccountStatus Status,
    string? Email,
    string? LicenseNumber,
    int MaxDevices,
    string? DeviceId,
    DateTimeOffset? LastSuccessfulSyncAt,
    string? UserCode,
    DateTimeOffset? AuthorizationExpiresAt,
    Uri? VerificationUri,
    string? ErrorCode,
    bool HardwareBound,
    Uri ApiBaseUri)
{
    /// <summary>
    /// True only when status is ActiveOffline and a non-blank license number is present; a
    /// whitespace-only number fails even while offline-active.
    /// </summary>
    public bool HasValidOfflineLicense =>
        Status is AldavelAccountStatus.ActiveOffline &&
        !string.IsNullOrWhiteSpace(LicenseNumber);

    public static AldavelAccountSnapshot SignedOut(Uri apiBaseUri)
        => new(
            AldavelAccountStatus.SignedOut,
            null,
            null,
            0,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            apiBaseUri);
}
