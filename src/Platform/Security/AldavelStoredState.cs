/*
 * Holds the account, device and license data kept between runs. DpapiSecureStore writes it as
 * encrypted JSON and loads it back only when Version is 1.
 */
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Security;

internal sealed class AldavelStoredState
{
    public int Version { get; init; } = 1;
    public string? AccessToken { get; set; }
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public string? Email { get; set; }
    public string? InstallationId { get; set; }
    public string? RolloutInstallId { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>
    /// Starts as "unknown". Locally, only the value "revoked", compared case-insensitively, changes
    /// the resolved status.
    /// </summary>
    public string LicenseStatus { get; set; } = "unknown";
    public AldavelLicenseCertificate? LicenseCertificate { get; set; }
    public string? LicenseNumber { get; set; }
    public int MaxDevices { get; set; }
    public DateTimeOffset? LastSuccessfulSyncAt { get; set; }
}
