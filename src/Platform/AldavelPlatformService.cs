/*
 * Manages the player's signed-in account, device license, update install and diagnostic upload,
 * all around one persisted state object that the account operations read, change and save.
 * InitializeAsync is meant to run first: it loads that state from the secure store, fills in
 * missing install identifiers, checks any stored license certificate offline, and may then refresh
 * the license over the network. Sign-in, retry, deactivation and sign-out each change the state,
 * save it, and report the outcome as an immutable account snapshot through Publish, which sets
 * Snapshot and raises SnapshotChanged. Update and diagnostic calls need a usable access token and
 * turn API and network errors into their own exception types.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Auth;
using GlassVideoPlayer.Platform.Devices;
using GlassVideoPlayer.Platform.Diagnostics;
using GlassVideoPlayer.Platform.Licensing;
using GlassVideoPlayer.Platform.Security;
using GlassVideoPlayer.Platform.Updates;

namespace GlassVideoPlayer.Platform;

internal sealed class AldavelPlatformService : IDisposable
{
    /// <summary>
    /// Combined with the settings directory in TryCreate to give the secure store its file path.
    /// </summary>
    private const string SecureStateFileName = "account.dat";
    /// <summary>
    /// Downloads go under this subdirectory of the settings directory, each one in its own
    /// GUID-named folder.
    /// </summary>
    private const string UpdatesDirectoryName = "Updates";
    private readonly AldavelPlatformOptions _options;
    private readonly IAldavelApiClient _apiClient;
    private readonly IAldavelReleaseApiClient _releaseClient;
    private readonly BrowserSignInService _signIn;
    private readonly ILicenseVerifier _licenseVerifier;
    private readonly IAldavelSecureStore _store;
    private readonly IDeviceIdentity _deviceIdentity;
    private readonly ConsentDiagnosticService _diagnostics;
    /// <summary>
    /// Null when the build carries no release keys: UpdatesConfigured then reports false and both
    /// update methods throw "release_keys_not_configured".
    /// </summary>
    private readonly ReleaseManifestVerifier? _releaseVerifier;
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly string _downloadDirectory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Starts empty, so any call made before InitializeAsync finds no token. InitializeAsync
    /// replaces it with the loaded state.
    /// </summary>
    private AldavelStoredState _state = new();
    /// <summary>
    /// Computed lazily by GetIdentity and cleared on every load, so it always matches the loaded
    /// installation id.
    /// </summary>
    private AldavelDeviceIdentity? _identity;
    /// <summary>
    /// Result of the last certificate check. It is null when there is no certificate or after
    /// deactivation. CreateSnapshot uses it to decide whether the stored license fields may be
    /// shown.
    /// </summary>
    private LicenseVerificationResult? _verification;

    internal AldavelPlatformService(
        AldavelPlatformOptions options,
        IAldavelApiClient apiClient,
        IAldavelReleaseApiClient releaseClient,
        BrowserSignInService signIn,
        ILicenseVerifier licenseVerifier,
        IAldavelSecureStore store,
        IDeviceIdentity deviceIdentity,
        ConsentDiagnosticService diagnostics,
        ReleaseManifestVerifier? releaseVerifier,
        IAuthenticodeVerifier authenticode,
        string downloadDirectory,
        TimeProvider timeProvider)
    {
        _options = options;
        _apiClient = apiClient;
        _releaseClient = releaseClient;
        _signIn = signIn;
        _licenseVerifier = licenseVerifier;
        _store = store;
        _deviceIdentity = deviceIdentity;
        _diagnostics = diagnostics;
        _releaseVerifier = releaseVerifier;
        _authenticode = authenticode;
        _downloadDirectory = downloadDirectory;
        _timeProvider = timeProvider;
        // The first snapshot has the signed-out shape with Refreshing status, so the UI shows
        // pending work until InitializeAsync publishes.
        Snapshot = AldavelAccountSnapshot.SignedOut(options.ApiBaseUri) with { Status = AldavelAccountStatus.Refreshing };
    }

    /// <summary>
    /// Raised from Publish on whichever thread runs the operation, which can be a thread-pool
    /// thread when InitializeAsync starts its background refresh.
    /// </summary>
    public event Action<AldavelAccountSnapshot>? SnapshotChanged;

    public AldavelAccountSnapshot Snapshot { get; private set; }

    public bool UpdatesConfigured => _releaseVerifier is not null;

    public bool DiagnosticsConfigured => true;

    /// <summary>
    /// Fails with a reason code and a null service when API options or license keys are missing.
    /// Missing release keys do not fail creation; they only disable updates.
    /// </summary>
    public static bool TryCreate(
        string settingsDirectory,
        out AldavelPlatformService? service,
        out string unavailableReason)
    {
        service = null;
        if (!AldavelPlatformOptions.TryCreate(out var options))
        {
            unavailableReason = "api_not_configured";
            return false;
        }
        if (!LicenseKeyring.TryCreateFromBuild(out var licenseKeyring) || licenseKeyring is null)
        {
            unavailableReason = "license_keys_not_configured";
            return false;
        }

        var releaseVerifier = ReleaseKeyring.TryCreateFromBuild(out var releaseKeyring)
            ? new ReleaseManifestVerifier(releaseKeyring, options.AllowLocalTestArtifacts)
            : null;
        // A single client serves as both the API client and the release client and is also passed
        // to sign-in and diagnostics. Dispose therefore disposes it once, through _apiClient.
        var apiClient = new AldavelApiClient(options);
        service = new AldavelPlatformService(
            options,
            apiClient,
            apiClient,
            new BrowserSignInService(apiClient),
            new LicenseCertificateVerifier(licenseKeyring),
            new DpapiSecureStore(Path.Combine(settingsDirectory, SecureStateFileName)),
            new DeviceIdentityService(),
            new ConsentDiagnosticService(apiClient, new DiagnosticBundleBuilder()),
            releaseVerifier,
            new WindowsAuthenticodeVerifier(),
            Path.Combine(settingsDirectory, UpdatesDirectoryName),
            TimeProvider.System);
        unavailableReason = "";
        return true;
    }

    /// <summary>
    /// When hasCompletedInitialVisibleLicenseCheck is true, the refresh runs in the background
    /// without cancellation and is not awaited. Otherwise it is awaited with the caller's token.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken, bool hasCompletedInitialVisibleLicenseCheck)
    {
        try
        {
            // A null load result is treated as a fresh, empty state.
            _state = await _store.LoadAsync(cancellationToken) ?? new AldavelStoredState();
            // Cleared so that GetIdentity recomputes the identity from the installation id just
            // loaded.
            _identity = null;
            // The original values are captured so the state is saved only if either id changes.
            var installationId = _state.InstallationId;
            var rolloutInstallId = _state.RolloutInstallId;
            if (string.IsNullOrWhiteSpace(rolloutInstallId))
            {
                _state.RolloutInstallId = Guid.NewGuid().ToString("N");
            }
            // Called for its side effect: it may write a new InstallationId into the state.
            GetIdentity();
            // On a first run, both ids start null, both get set, and the state is saved once.
            if (_state.InstallationId != installationId || _state.RolloutInstallId != rolloutInstallId)
            {
                await _store.SaveAsync(_state, cancellationToken);
            }
        }
        catch (AldavelSecureStoreException exception)
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, exception.ErrorCode));
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // The check runs offline against the current device fingerprint and the time of the last
        // successful sync. With no stored certificate there is nothing to verify, so the result is
        // null.
        _verification = _state.LicenseCertificate is { } certificate
            ? _licenseVerifier.Verify(
                certificate,
                GetIdentity().Fingerprint,
                _options.ProductCode,
                _options.ProductGeneration,
                _state.LastSuccessfulSyncAt,
                now)
            : null;
        Publish(CreateSnapshot(ResolveLocalStatus(), MapVerificationFailure(_verification)));

        // No network call happens without a usable token, without a device id (the device was
        // never activated), or when the certificate is allowed and no sync is recommended. A
        // recently synced, valid certificate therefore stops here after the local status is
        // published.
        if (!AldavelLicenseStateMachine.HasUsableToken(_state, now)
            || string.IsNullOrWhiteSpace(_state.DeviceId)
            || _verification is { IsAllowed: true, SyncRecommended: false })
        {
            return;
        }
        if (hasCompletedInitialVisibleLicenseCheck)
        {
            _ = Task.Run(() => RequestLicenseAsync(activate: false, CancellationToken.None), CancellationToken.None);
            return;
        }
        await RequestLicenseAsync(activate: false, cancellationToken);
    }

    /// <summary>
    /// Runs the browser sign-in. Once the server creates an authorization, it publishes it before
    /// calling authorizationCreated. On success it stores the token and always activates this
    /// device.
    /// </summary>
    public async Task SignInAndActivateAsync(
        string locale,
        Func<AldavelAppAuthorizationRequest, CancellationToken, Task> authorizationCreated,
        CancellationToken cancellationToken)
    {
        var previous = Snapshot;
        CompletedBrowserSignIn completed;
        try
        {
            completed = await _signIn.SignInAsync(
                locale,
                async (authorization, token) =>
                {
                    // The expiry is now plus ExpiresIn seconds, so 600 gives ten minutes.
                    // VerificationUri is preferred, and the complete URI is used only when it is
                    // null.
                    Publish(CreateSnapshot(AldavelAccountStatus.Authorizing, null) with
                    {
                        UserCode = authorization.UserCode,
                        AuthorizationExpiresAt = _timeProvider.GetUtcNow().AddSeconds(authorization.ExpiresIn),
                        VerificationUri = authorization.VerificationUri ?? authorization.VerificationUriComplete,
                    });
                    await authorizationCreated(authorization, token);
                },
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the snapshot from before sign-in is restored without the
            // authorization fields, and the exception is rethrown.
            Publish(previous with { UserCode = null, AuthorizationExpiresAt = null, VerificationUri = null });
            throw;
        }
        catch (BrowserSignInException exception)
        {
            Publish(CreateSnapshot(ResolveLocalStatus(), exception.ErrorCode));
            return;
        }
        catch (AldavelApiException exception)
        {
            Publish(CreateSnapshot(ResolveLocalStatus(), exception.ErrorCode));
            return;
        }
        catch (AldavelNetworkException exception)
        {
            // The status after a network failure depends only on whether the current certificate
            // check allowed the license.
            Publish(CreateSnapshot(ResolveNetworkFailure(), exception.ErrorCode));
            return;
        }

        _state.AccessToken = completed.Token.AccessToken;
        _state.AccessTokenExpiresAt = completed.ExpiresAt;
        _state.Email = completed.Token.Email;
        // If the token cannot be saved, activation is skipped and the store error is shown.
        if (await TrySaveAsync(cancellationToken) is { } storeError)
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, storeError));
            return;
        }
        await RequestLicenseAsync(activate: true, cancellationToken);
    }

    /// <summary>
    /// Activates when no DeviceId is stored yet; otherwise it refreshes the existing device.
    /// </summary>
    public Task RetryAsync(CancellationToken cancellationToken)
    {
        if (!AldavelLicenseStateMachine.HasUsableToken(_state, _timeProvider.GetUtcNow()))
        {
            Publish(CreateSnapshot(ResolveLocalStatus(), "sign_in_required"));
            return Task.CompletedTask;
        }
        return RequestLicenseAsync(string.IsNullOrWhiteSpace(_state.DeviceId), cancellationToken);
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken)
    {
        // Deactivation needs both a usable token and a device id to name on the server.
        if (!AldavelLicenseStateMachine.HasUsableToken(_state, _timeProvider.GetUtcNow())
            || string.IsNullOrWhiteSpace(_state.DeviceId))
        {
            Publish(CreateSnapshot(ResolveLocalStatus(), "sign_in_required"));
            return;
        }

        var previous = Snapshot;
        // On API or network errors, the snapshot from before the call is restored with the error
        // code added, so the license fields stay visible.
        Publish(previous with { Status = AldavelAccountStatus.Deactivating, ErrorCode = null });
        try
        {
            await _apiClient.DeactivateAsync(_state.AccessToken!, _state.DeviceId, GetIdentity().Fingerprint, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            Publish(previous);
            throw;
        }
        catch (AldavelApiException exception)
        {
            Publish(previous with { ErrorCode = exception.ErrorCode });
            return;
        }
        catch (AldavelNetworkException exception)
        {
            Publish(previous with { ErrorCode = exception.ErrorCode });
            return;
        }

        // Only after the server confirms are the local license fields cleared. Token and email are
        // kept, which is why success reports SignedInNoLicense.
        _state.LicenseCertificate = null;
        _state.DeviceId = null;
        _state.LicenseNumber = null;
        _state.MaxDevices = 0;
        _state.LicenseStatus = "unknown";
        _verification = null;
        var storeError = await TrySaveAsync(cancellationToken);
        // A failed save is reported as Error even though the in-memory state is already cleared.
        Publish(CreateSnapshot(
            storeError is null ? AldavelAccountStatus.SignedInNoLicense : AldavelAccountStatus.Error,
            storeError));
    }

    /// <summary>
    /// Clears only the token and email. The certificate and device id remain, so the local status
    /// is resolved from what is left.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        _state.AccessToken = null;
        _state.AccessTokenExpiresAt = null;
        _state.Email = null;
        var storeError = await TrySaveAsync(cancellationToken);
        Publish(CreateSnapshot(storeError is null ? ResolveLocalStatus() : AldavelAccountStatus.Error, storeError));
    }

    public Uri GetAccountPortalUri(string locale)
    {
        // "ru" maps to the relative path "account" and any other locale to "en/account". The
        // result is resolved against ApiBaseUri by standard relative-URI rules, which depend on
        // its trailing slash.
        return new Uri(_options.ApiBaseUri, locale == "ru" ? "account" : "en/account");
    }

    public async Task<AldavelUpdateCheck> CheckForUpdatesAsync(
        string channel,
        bool betaOptIn,
        CancellationToken cancellationToken)
    {
        if (_releaseVerifier is null) throw new AldavelUpdateException("release_keys_not_configured");
        if (!AldavelLicenseStateMachine.HasUsableToken(_state, _timeProvider.GetUtcNow()))
        {
            throw new AldavelUpdateException("sign_in_required");
        }

        AldavelLatestReleaseResult result;
        try
        {
            // Sends the token, the running version, the rollout install id (empty if missing), the
            // channel and the beta opt-in.
            result = await _releaseClient.GetLatestReleaseAsync(
                _state.AccessToken!,
                AldavelAppVersion.Current,
                _state.RolloutInstallId ?? "",
                channel,
                betaOptIn,
                cancellationToken);
        }
        catch (AldavelApiException exception)
        {
            throw new AldavelUpdateException(exception.ErrorCode, exception);
        }
        catch (AldavelNetworkException exception)
        {
            throw new AldavelUpdateException(exception.ErrorCode, exception);
        }

        // Every architecture other than Arm64 is treated as "x64".
        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        var verification = _releaseVerifier.VerifyManifest(
            result,
            _options.ProductCode,
            _options.ProductGeneration,
            architecture,
            AldavelAppVersion.Current);
        // Availability is checked before IsAllowed, so a manifest offering no update returns null
        // claims without raising an error.
        if (!verification.UpdateAvailable) return new AldavelUpdateCheck(result, null);
        if (!verification.IsAllowed) throw new AldavelUpdateException(verification.ErrorCode ?? "manifest_invalid");
        // The verified claims go on to DownloadAndVerifyUpdateAsync.
        return new AldavelUpdateCheck(result, verification.Claims);
    }

    public async Task<AldavelVerifiedUpdate> DownloadAndVerifyUpdateAsync(
        AldavelUpdateCheck check,
        CancellationToken cancellationToken)
    {
        if (_releaseVerifier is null) throw new AldavelUpdateException("release_keys_not_configured");
        // A check without claims means there is no update to download.
        var claims = check.Claims ?? throw new AldavelUpdateException("no_update");
        // A fresh GUID folder keeps each download apart. GetFileName keeps only the last segment
        // of ArtifactPath, so its directory parts do not shape the local path.
        var path = Path.Combine(
            _downloadDirectory,
            Guid.NewGuid().ToString("N"),
            Path.GetFileName(claims.ArtifactPath));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The claimed file size is passed along with the server path and the local target.
            await _releaseClient.DownloadReleaseArtifactAsync(claims.ArtifactPath, path, claims.FileSize, cancellationToken);
        }
        catch (AldavelApiException exception)
        {
            throw new AldavelUpdateException(exception.ErrorCode, exception);
        }
        catch (AldavelNetworkException exception)
        {
            throw new AldavelUpdateException(exception.ErrorCode, exception);
        }

        // Checks the downloaded file against the claims and its Authenticode signature. On failure
        // the file is deleted before the error is thrown.
        var verification = await _releaseVerifier.VerifyArtifactAsync(path, claims, _authenticode, cancellationToken);
        if (!verification.IsAllowed)
        {
            File.Delete(path);
            throw new AldavelUpdateException(verification.ErrorCode ?? "update_failed");
        }
        return new AldavelVerifiedUpdate(path, claims);
    }

    public Task LaunchVerifiedUpdateAsync(AldavelVerifiedUpdate update, CancellationToken cancellationToken)
    {
        // Starts the Windows installer with the path as a separate argument and without the shell.
        // The method returns without waiting for the installer.
        Process.Start(new ProcessStartInfo("msiexec.exe")
        {
            ArgumentList = { "/i", update.FilePath },
            UseShellExecute = false,
        });
        return Task.CompletedTask;
    }

    public async Task<AldavelDiagnosticSessionStatus> SendDiagnosticsAsync(
        string locale,
        Func<AldavelDiagnosticSession, CancellationToken, Task> reviewRequired,
        Action<string> statusChanged,
        CancellationToken cancellationToken)
    {
        if (!AldavelLicenseStateMachine.HasUsableToken(_state, _timeProvider.GetUtcNow()))
        {
            throw new AldavelDiagnosticException("sign_in_required");
        }

        try
        {
            // The review callback is wrapped so that a session with no id or no review URI fails
            // with "invalid_response" before the caller's review step runs.
            return await _diagnostics.SendAsync(
                _state.AccessToken!,
                locale,
                (session, token) => string.IsNullOrWhiteSpace(session.SessionId) || session.ReviewUri is null
                    ? throw new AldavelDiagnosticException("invalid_response")
                    : reviewRequired(session, token),
                statusChanged,
                cancellationToken);
        }
        catch (AldavelApiException exception)
        {
            throw new AldavelDiagnosticException(exception.ErrorCode, exception);
        }
        catch (AldavelNetworkException exception)
        {
            throw new AldavelDiagnosticException(exception.ErrorCode, exception);
        }
    }

    /// <summary>
    /// The API client is disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        (_apiClient as IDisposable)?.Dispose();
    }

    /// <summary>
    /// localStatus is captured before Activating or Refreshing is published, so cancellation and
    /// refresh errors can restore the earlier status.
    /// </summary>
    private async Task RequestLicenseAsync(bool activate, CancellationToken cancellationToken)
    {
        var localStatus = ResolveLocalStatus();
        Publish(CreateSnapshot(activate ? AldavelAccountStatus.Activating : AldavelAccountStatus.Refreshing, null));
        try
        {
            var fingerprint = GetIdentity().Fingerprint;
            if (activate)
            {
                // Activation sends the fingerprint and machine name. Refresh instead sends the
                // stored DeviceId, which every caller has checked or has chosen activation for
                // when it is missing.
                var result = await _apiClient.ActivateAsync(
                    _state.AccessToken!,
                    fingerprint,
                    Environment.MachineName,
                    cancellationToken);
                await ApplyLicenseAsync(result.ProductCode, result.Certificate, result.License, fingerprint, cancellationToken);
            }
            else
            {
                var result = await _apiClient.RefreshAsync(
                    _state.AccessToken!,
                    _state.DeviceId!,
                    fingerprint,
                    cancellationToken);
                await ApplyLicenseAsync(result.ProductCode, result.Certificate, result.License, fingerprint, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            Publish(CreateSnapshot(localStatus, null));
            throw;
        }
        catch (AldavelApiException exception) when (exception.ErrorCode == "invalid_app_token")
        {
            _state.AccessToken = null;
            _state.AccessTokenExpiresAt = null;
            var storeError = await TrySaveAsync(CancellationToken.None);
            Publish(CreateSnapshot(
                storeError is null ? ResolveLocalStatus() : AldavelAccountStatus.Error,
                storeError ?? exception.ErrorCode));
        }
        catch (AldavelApiException exception)
        {
            // For example, device_limit_reached during activation gives DeviceLimit. Any error
            // during refresh keeps localStatus, so a failed refresh does not demote a license that
            // still verifies offline.
            var status = exception.ErrorCode switch
            {
                "license_not_found" when activate => AldavelAccountStatus.SignedInNoLicense,
                "device_limit_reached" when activate => AldavelAccountStatus.DeviceLimit,
                _ when activate => AldavelAccountStatus.Error,
                _ => localStatus,
            };
            Publish(CreateSnapshot(status, exception.ErrorCode));
        }
        catch (AldavelNetworkException exception)
        {
            Publish(CreateSnapshot(ResolveNetworkFailure(), exception.ErrorCode));
        }
        catch (AldavelSecureStoreException exception)
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, exception.ErrorCode));
        }
    }

    private async Task ApplyLicenseAsync(
        string productCode,
        AldavelLicenseCertificate? certificate,
        AldavelLicenseState? license,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        // Revocation is checked before product and certificate, so it is recorded and saved even
        // when the response has no certificate. The status is then resolved locally.
        if (string.Equals(license?.Status, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            _state.LicenseStatus = "revoked";
            await _store.SaveAsync(_state, cancellationToken);
            Publish(CreateSnapshot(ResolveLocalStatus(), null));
            return;
        }
        // A response for another product changes nothing in the state.
        if (!string.Equals(productCode, _options.ProductCode, StringComparison.Ordinal))
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, "license_product_mismatch"));
            return;
        }
        if (certificate is null)
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, "invalid_response"));
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // The sync time passed in is now, because the certificate arrives in a fresh server
        // response.
        var verification = _licenseVerifier.Verify(
            certificate,
            fingerprint,
            _options.ProductCode,
            _options.ProductGeneration,
            now,
            now);
        // On failure, the stored state and _verification are left unchanged.
        if (!verification.IsAllowed || verification.Claims is not { } claims)
        {
            Publish(CreateSnapshot(AldavelAccountStatus.Error, MapVerificationFailure(verification)));
            return;
        }

        _state.DeviceId = claims.DeviceId;
        _state.LicenseNumber = claims.LicenseNumber;
        _state.MaxDevices = claims.MaxDevices;
        // The server's license status is preferred; the certificate claim is used only when the
        // server status is blank.
        _state.LicenseStatus = string.IsNullOrWhiteSpace(license?.Status) ? claims.LicenseStatus : license.Status;
        _state.LicenseCertificate = certificate;
        _state.LastSuccessfulSyncAt = now;
        await _store.SaveAsync(_state, cancellationToken);
        // Set only after the save completes, so the snapshot reflects the new certificate only
        // once it is saved.
        _verification = verification;
        Publish(CreateSnapshot(AldavelAccountStatus.ActiveOnline, null));
    }

    /// <summary>
    /// Passes the stored installation id, or an empty string, and copies back any id the identity
    /// reports. The caller saves it later.
    /// </summary>
    private AldavelDeviceIdentity GetIdentity()
    {
        if (_identity is null)
        {
            _identity = _deviceIdentity.GetIdentity(_state.InstallationId ?? "");
            if (_identity.InstallationId is { } installationId)
            {
                _state.InstallationId = installationId;
            }
        }
        return _identity;
    }

    private AldavelAccountStatus ResolveLocalStatus()
    {
        return AldavelLicenseStateMachine.ResolveLocalStatus(_state, _verification, _timeProvider.GetUtcNow());
    }

    private AldavelAccountStatus ResolveNetworkFailure()
    {
        // The only input is whether the current certificate check allowed the license.
        return AldavelLicenseStateMachine.ResolveNetworkFailure(_verification?.IsAllowed == true);
    }

    /// <summary>
    /// Returns the store's error code instead of throwing; null means the save succeeded.
    /// </summary>
    private async Task<string?> TrySaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _store.SaveAsync(_state, cancellationToken);
            return null;
        }
        catch (AldavelSecureStoreException exception)
        {
            return exception.ErrorCode;
        }
    }

    private AldavelAccountSnapshot CreateSnapshot(AldavelAccountStatus status, string? errorCode)
    {
        // Certificate claims take priority. When the check failed, the stored license fields are
        // hidden (null, or 0 devices). When no check exists, the stored fields are shown. A
        // DeviceMismatch result, for example, shows no license number and 0 devices.
        var claims = _verification?.Claims;
        var failed = _verification is { IsAllowed: false };
        return new AldavelAccountSnapshot(
            status,
            string.IsNullOrWhiteSpace(_state.Email) ? null : _state.Email,
            claims?.LicenseNumber ?? (failed ? null : _state.LicenseNumber),
            claims?.MaxDevices ?? (failed ? 0 : _state.MaxDevices),
            claims?.DeviceId ?? (failed ? null : _state.DeviceId),
            _state.LastSuccessfulSyncAt,
            null,
            null,
            null,
            errorCode,
            _identity?.HardwareBound == true,
            _options.ApiBaseUri);
    }

    /// <summary>
    /// Any other failure value, or no verification at all, gives a null error code.
    /// </summary>
    private static string? MapVerificationFailure(LicenseVerificationResult? verification)
    {
        return verification?.Failure switch
        {
            LicenseVerificationFailure.CertificateInvalid => "license_certificate_invalid",
            LicenseVerificationFailure.DeviceMismatch => "license_device_mismatch",
            LicenseVerificationFailure.GenerationMismatch => "license_generation_mismatch",
            LicenseVerificationFailure.ProductMismatch => "license_product_mismatch",
            _ => null,
        };
    }

    private void Publish(AldavelAccountSnapshot snapshot)
    {
        // Snapshot is set before handlers run, so a handler reading Snapshot sees the new value.
        Snapshot = snapshot;
        SnapshotChanged?.Invoke(snapshot);
    }
}
