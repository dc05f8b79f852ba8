/*
 * Declares the account states used by the platform layer and the three service contracts that
 * AldavelApiClient implements in one class: sign-in and licensing, release lookup with artifact
 * download, and diagnostic session upload. Splitting them lets each concern be implemented or
 * substituted on its own.
 */
namespace GlassVideoPlayer.Platform
{
    /// <summary>
    /// Covers the path from no configuration, through sign-in, activation and online or offline
    /// use, to deactivation, the device limit, revocation and error.
    /// </summary>
    internal enum AldavelAccountStatus
    {
        Unconfigured,
        SignedOut,
        Authorizing,
        Activating,
        SignedInNoLicense,
        ActiveOnline,
        ActiveOffline,
        Refreshing,
        Deactivating,
        DeviceLimit,
        Revoked,
        Error
    }
}

namespace GlassVideoPlayer.Platform.Api
{
    /// <summary>
    /// The data sets the call order: CreateAuthorizationRequestAsync yields the DeviceCode that
    /// PollAuthorizationTokenAsync takes. The token it returns feeds ActivateAsync, and the device
    /// id from activation feeds RefreshAsync and DeactivateAsync.
    /// </summary>
    internal interface IAldavelApiClient
    {
        Task<AldavelAppAuthorizationRequest> CreateAuthorizationRequestAsync(string locale, CancellationToken cancellationToken);
        Task<AldavelAppToken> PollAuthorizationTokenAsync(string deviceCode, CancellationToken cancellationToken);
        Task<AldavelActivationResult> ActivateAsync(
            string accessToken,
            string fingerprint,
            string deviceName,
            CancellationToken cancellationToken);

        Task<AldavelRefreshResult> RefreshAsync(
            string accessToken,
            string deviceId,
            string fingerprint,
            CancellationToken cancellationToken);

        Task DeactivateAsync(string accessToken, string deviceId, string fingerprint, CancellationToken cancellationToken);
    }

    internal interface IAldavelReleaseApiClient
    {
        Task<AldavelLatestReleaseResult> GetLatestReleaseAsync(
            string accessToken,
            string currentVersion,
            string installId,
            string channel,
            bool betaOptIn,
            CancellationToken cancellationToken);

        /// <summary>
        /// maximumBytes bounds how many bytes may be written to destinationPath.
        /// </summary>
        Task DownloadReleaseArtifactAsync(
            string artifactPath,
            string destinationPath,
            long maximumBytes,
            CancellationToken cancellationToken);
    }

    internal interface IAldavelDiagnosticsApiClient
    {
        Task<AldavelDiagnosticSession> CreateDiagnosticSessionAsync(
            string accessToken,
            string locale,
            AldavelDiagnosticManifest manifest,
            CancellationToken cancellationToken);

        Task<AldavelDiagnosticSessionStatus> GetDiagnosticSessionAsync(
            string accessToken,
            string sessionId,
            CancellationToken cancellationToken);

        /// <summary>
        /// sha256 is the hex digest sent along with bundle.
        /// </summary>
        Task<AldavelDiagnosticSessionStatus> UploadDiagnosticBundleAsync(
            string accessToken,
            string sessionId,
            byte[] bundle,
            string sha256,
            CancellationToken cancellationToken);
    }
}
