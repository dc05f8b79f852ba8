/*
 * Maps the stored account state and an optional offline-license verification result to one account
 * status. The checks run in a fixed priority order: a stored revoked status wins, then the
 * verification outcome, then whether the access token is still usable.
 */
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Security;

namespace GlassVideoPlayer.Platform.Licensing;

internal static class AldavelLicenseStateMachine
{
    public static AldavelAccountStatus ResolveLocalStatus(
        AldavelStoredState state,
        LicenseVerificationResult? verification,
        DateTimeOffset now)
    {
        if (string.Equals(
                state.LicenseStatus,
                "revoked",
                StringComparison.OrdinalIgnoreCase))
        {
            return AldavelAccountStatus.Revoked;
        }
        // A denied verification gives Error even when the token is still valid. A null
        // verification falls through to the token check.
        if (verification is { IsAllowed: false }) return AldavelAccountStatus.Error;
        if (verification?.IsAllowed == true) return AldavelAccountStatus.ActiveOffline;
        if (!HasUsableToken(state, now)) return AldavelAccountStatus.SignedOut;
        return AldavelAccountStatus.SignedInNoLicense;
    }

    public static AldavelAccountStatus ResolveNetworkFailure(bool hasValidOfflineLicense)
    {
        return hasValidOfflineLicense ? AldavelAccountStatus.ActiveOffline : AldavelAccountStatus.Error;
    }

    public static bool HasUsableToken(AldavelStoredState state, DateTimeOffset now)
    {
        // The 30-second margin treats a token that is about to expire as unusable. For example, a
        // token expiring at 12:00:20, checked at 12:00:00, already fails.
        return !string.IsNullOrWhiteSpace(state.AccessToken)
               && state.AccessTokenExpiresAt is { } expiresAt
               && expiresAt > now.AddSeconds(30);
    }
}
