/*
 * Drives AldavelPlatformService through sign-in, start-up, retry, deactivation and sign-out
 * against the AldavelApiServer hosted by the PlatformStubServer fixture. A MemorySecureStore holds
 * the persisted state. Each test builds a fresh service with PlatformTestFactory, whose licence
 * keyring is empty, so no stored certificate can verify; several tests check that such a
 * certificate never grants Pro access. Every test that builds a service calls InitializeAsync
 * before anything else. Snapshot gives the current account state, and SnapshotChanged reports each
 * intermediate one.
 */
using Xunit;
using System.Net;
using AldavelApi;
using GlassVideoPlayer;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Security;

namespace ObdeBex.Tests;

/// <summary>
/// All classes in this collection share one PlatformStubServer, which xUnit starts before the first
/// test and disposes after the last.
/// </summary>
[Collection(PlatformStubCollection.Name)]
public sealed class PlatformAccountTests(PlatformStubServer server)
{
    /// <summary>
    /// Each call makes a source that cancels after 30 seconds, so a stuck request or poll ends the
    /// test with a cancellation instead of hanging it.
    /// </summary>
    private static CancellationToken Bounded() => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// Every service built here talks to the fixture server through a real AldavelApiClient and
    /// saves into the given store.
    /// </summary>
    private AldavelPlatformService CreateService(MemorySecureStore store) =>
        PlatformTestFactory.CreateService(server.Options, new AldavelApiClient(server.Options), store);

    [Fact]
    public void TryCreate_ThisBuildHasNoLicenceKeys_ServiceIsUnavailable()
    {
        // Called with only a folder, TryCreate must fail with a null service, and either of the
        // two reason codes is accepted.
        Assert.False(AldavelPlatformService.TryCreate(Path.GetTempPath(), out var service, out var reason));
        Assert.Null(service);
        Assert.Contains(reason, new[] { "api_not_configured", "license_keys_not_configured" });
    }

    [Fact]
    public async Task SignIn_ApprovedInBrowser_ActivationRefused_SignedInWithoutLicenceAndNoProAccess()
    {
        var store = new MemorySecureStore();
        using var service = CreateService(store);
        var snapshots = new List<AldavelAccountSnapshot>();
        // Every snapshot raised during sign-in is recorded, so the intermediate Authorizing and
        // Activating states can be checked after the call returns.
        service.SnapshotChanged += snapshots.Add;
        await service.InitializeAsync(Bounded(), false);

        await service.SignInAndActivateAsync(
            "en",
            (authorization, token) => server.ReviewAsync(authorization.VerificationUriComplete!, "approve", token),
            Bounded());

        // Exactly one Authorizing snapshot is raised, and it must carry a user code, an expiry in
        // the future and a loopback verification address.
        var authorizing = Assert.Single(snapshots, snapshot => snapshot.Status == AldavelAccountStatus.Authorizing);
        Assert.False(string.IsNullOrWhiteSpace(authorizing.UserCode));
        Assert.True(authorizing.AuthorizationExpiresAt > DateTimeOffset.UtcNow);
        Assert.True(authorizing.VerificationUri!.IsLoopback);
        Assert.Contains(snapshots, snapshot => snapshot.Status == AldavelAccountStatus.Activating);
        var final = service.Snapshot;
        // After approval the server refuses activation with license_not_found. The account
        // therefore ends signed in without a licence: email and token are kept, licence and device
        // fields are empty, and the user code is cleared.
        Assert.Equal(AldavelAccountStatus.SignedInNoLicense, final.Status);
        Assert.Equal("license_not_found", final.ErrorCode);
        Assert.Equal(AldavelApiServer.Email, final.Email);
        Assert.Null(final.LicenseNumber);
        Assert.Null(final.DeviceId);
        Assert.Null(final.UserCode);
        Assert.StartsWith("baro_app_", store.State!.AccessToken);
        // Retry stays available, and Pro access is refused whether the first argument is true or
        // AldavelEdition.HasProFeatures.
        Assert.True(AccountActionAvailability.Resolve(final).Retry);
        Assert.False(ProAccessPolicy.HasAccess(true, final));
        Assert.False(ProAccessPolicy.HasAccess(AldavelEdition.HasProFeatures, final));
    }

    [Fact]
    public async Task SignIn_DeniedInBrowser_StaysSignedOutWithTheReason()
    {
        var store = new MemorySecureStore();
        using var service = CreateService(store);
        await service.InitializeAsync(Bounded(), false);

        await service.SignInAndActivateAsync(
            "ru",
            (authorization, token) => server.ReviewAsync(authorization.VerificationUriComplete!, "deny", token),
            Bounded());

        // A denied request leaves the account signed out with authorization_denied, and no access
        // token is saved.
        Assert.Equal(AldavelAccountStatus.SignedOut, service.Snapshot.Status);
        Assert.Equal("authorization_denied", service.Snapshot.ErrorCode);
        Assert.Null(store.State!.AccessToken);
    }

    [Fact]
    public async Task SignIn_CancelledWhileWaiting_RestoresThePreviousSnapshotWithoutTheCode()
    {
        using var service = CreateService(new MemorySecureStore());
        await service.InitializeAsync(Bounded(), false);
        var before = service.Snapshot;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The callback cancels the token itself, so cancellation lands while the service waits for
        // approval. The call must then throw, restore the earlier status, and clear the code and
        // its expiry.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.SignInAndActivateAsync(
            "en",
            (_, _) =>
            {
                cancellation.Cancel();
                return Task.CompletedTask;
            },
            cancellation.Token));

        Assert.Equal(before.Status, service.Snapshot.Status);
        Assert.Null(service.Snapshot.UserCode);
        Assert.Null(service.Snapshot.AuthorizationExpiresAt);
    }

    [Fact]
    public async Task Initialize_FirstRun_SignedOutAndKeepsItsInstallationIdentity()
    {
        var store = new MemorySecureStore();
        // The first service is disposed before the second is built, so the second sees only what
        // the first saved in the store.
        using (var service = CreateService(store))
        {
            await service.InitializeAsync(Bounded(), false);
            Assert.Equal(AldavelAccountStatus.SignedOut, service.Snapshot.Status);
            Assert.Null(service.Snapshot.ErrorCode);
        }
        var first = store.State!;
        // The first start-up must create and save both an installation id and a rollout install
        // id.
        Assert.False(string.IsNullOrWhiteSpace(first.InstallationId));
        Assert.False(string.IsNullOrWhiteSpace(first.RolloutInstallId));

        using (var service = CreateService(store))
        {
            await service.InitializeAsync(Bounded(), false);
        }
        // A second start-up on the same store must reuse both ids rather than generate new ones.
        Assert.Equal(first.InstallationId, store.State!.InstallationId);
        Assert.Equal(first.RolloutInstallId, store.State.RolloutInstallId);
    }

    /// <summary>
    /// Rows: an unverifiable certificate with an active status gives Error, the same certificate
    /// with a revoked status gives Revoked, and both share license_certificate_invalid. A store
    /// that throws on load gives Error with secure_state_unavailable.
    /// </summary>
    [Theory]
    [InlineData("certificate", "Error", "license_certificate_invalid")]
    [InlineData("revoked", "Revoked", "license_certificate_invalid")]
    [InlineData("unreadable", "Error", "secure_state_unavailable")]
    public async Task Initialize_StoredState_NeverGrantsAccessWithoutAVerifiedCertificate(
        string stored,
        string expectedStatus,
        string expectedCode)
    {
        var state = new AldavelStoredState
        {
            LicenseCertificate = PlatformTestFactory.UnverifiableCertificate(),
            LicenseNumber = "OBX-0001",
            MaxDevices = 2,
            DeviceId = "device-1",
            LicenseStatus = stored == "revoked" ? "revoked" : "active",
        };
        // In the unreadable case every LoadAsync returns a faulted task carrying
        // AldavelSecureStoreException.
        var store = stored == "unreadable"
            ? new MemorySecureStore { LoadFailure = new AldavelSecureStoreException("secure_state_unavailable") }
            : new MemorySecureStore(state);
        using var service = CreateService(store);

        await service.InitializeAsync(Bounded(), true);

        Assert.Equal(Enum.Parse<AldavelAccountStatus>(expectedStatus), service.Snapshot.Status);
        Assert.Equal(expectedCode, service.Snapshot.ErrorCode);
        // In all three rows no licence number is exposed, no offline licence is reported and Pro
        // access is refused.
        Assert.Null(service.Snapshot.LicenseNumber);
        Assert.False(service.Snapshot.HasValidOfflineLicense);
        Assert.False(ProAccessPolicy.HasAccess(true, service.Snapshot));
    }

    [Theory]
    [InlineData("unknown_token", "invalid_app_token")]
    [InlineData("server_down", "network_unavailable")]
    public async Task Initialize_RefreshFails_KeepsTheCertificateAndShowsTheCode(string failure, string expectedCode)
    {
        // unknown_token uses a token the server never issued. server_down uses a real token but
        // options aimed at port 1 on the loopback host, where the test expects the connection to
        // fail.
        var state = PlatformTestFactory.SignedInState(
            failure == "unknown_token" ? "baro_app_unknownunknownunknown" : await server.IssueTokenAsync());
        state.DeviceId = "device-1";
        state.LicenseCertificate = PlatformTestFactory.UnverifiableCertificate();
        var store = new MemorySecureStore(state);
        var options = failure == "server_down"
            ? new AldavelPlatformOptions(new Uri("http://127.0.0.1:1/"), "obdebex", 1, true)
            : server.Options;
        using var service = PlatformTestFactory.CreateService(options, new AldavelApiClient(options), store);

        await service.InitializeAsync(Bounded(), false);

        Assert.Equal(AldavelAccountStatus.Error, service.Snapshot.Status);
        Assert.Equal(expectedCode, service.Snapshot.ErrorCode);
        Assert.NotNull(store.State!.LicenseCertificate);
        // The stored token is dropped only when the server rejects it with invalid_app_token and
        // is kept after a network failure. The certificate is kept in both cases.
        Assert.Equal(failure == "unknown_token", store.State.AccessToken is null);
    }

    [Fact]
    public async Task Retry_WithoutToken_AsksToSignIn_WithTokenAndNoDevice_ActivatesAndIsRefused()
    {
        // On a signed-out account, Retry reports sign_in_required.
        using (var signedOut = CreateService(new MemorySecureStore()))
        {
            await signedOut.InitializeAsync(Bounded(), false);
            await signedOut.RetryAsync(Bounded());
            Assert.Equal("sign_in_required", signedOut.Snapshot.ErrorCode);
        }

        // With a valid token and no device id, start-up ends in SignedInNoLicense. Retry then
        // tries activation again, which the server refuses with license_not_found.
        using var service = CreateService(new MemorySecureStore(PlatformTestFactory.SignedInState(await server.IssueTokenAsync())));
        await service.InitializeAsync(Bounded(), false);
        Assert.Equal(AldavelAccountStatus.SignedInNoLicense, service.Snapshot.Status);

        await service.RetryAsync(Bounded());

        Assert.Equal(AldavelAccountStatus.SignedInNoLicense, service.Snapshot.Status);
        Assert.Equal("license_not_found", service.Snapshot.ErrorCode);
    }

    [Fact]
    public async Task Deactivate_RefusedByServer_KeepsCertificate_ConfirmedByServer_ClearsIt()
    {
        var state = PlatformTestFactory.SignedInState(await server.IssueTokenAsync());
        state.DeviceId = "device-1";
        state.LicenseNumber = "OBX-0001";
        state.LicenseCertificate = PlatformTestFactory.UnverifiableCertificate();
        var refusedStore = new MemorySecureStore(state);
        // The fixture server refuses deactivation, so the service must report license_not_found,
        // leave the Deactivating status, and keep the certificate and device id in the store.
        using (var service = CreateService(refusedStore))
        {
            await service.InitializeAsync(Bounded(), true);
            await service.DeactivateAsync(Bounded());
            Assert.Equal("license_not_found", service.Snapshot.ErrorCode);
            Assert.NotEqual(AldavelAccountStatus.Deactivating, service.Snapshot.Status);
        }
        Assert.NotNull(refusedStore.State!.LicenseCertificate);
        Assert.Equal("device-1", refusedStore.State.DeviceId);

        // Any path ending in /deactivate gets 200 with an empty JSON object, and every other
        // request gets 403 with license_not_found, so only the deactivation succeeds.
        var handler = new ScriptedHttpHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/deactivate")
            ? ScriptedHttpHandler.Json(HttpStatusCode.OK, "{}")
            : ScriptedHttpHandler.Json(HttpStatusCode.Forbidden, "{\"error\":\"license_not_found\"}"));
        // A second store is built from the same state object, so this run starts from the same
        // data as the refused one.
        var confirmedStore = new MemorySecureStore(state);
        using (var service = PlatformTestFactory.CreateService(
                   server.Options, PlatformTestFactory.ScriptedClient(handler), confirmedStore))
        {
            await service.InitializeAsync(Bounded(), true);
            await service.DeactivateAsync(Bounded());
            Assert.Equal(AldavelAccountStatus.SignedInNoLicense, service.Snapshot.Status);
            Assert.Null(service.Snapshot.ErrorCode);
        }
        // A confirmed deactivation clears the certificate, device id and licence number but keeps
        // the access token, leaving the account signed in without a licence.
        Assert.Null(confirmedStore.State!.LicenseCertificate);
        Assert.Null(confirmedStore.State.DeviceId);
        Assert.Null(confirmedStore.State.LicenseNumber);
        Assert.NotNull(confirmedStore.State.AccessToken);
    }

    [Fact]
    public async Task SignOut_ClearsTokenAndEmail_KeepsTheOfflineCertificate()
    {
        var state = PlatformTestFactory.SignedInState(await server.IssueTokenAsync());
        state.LicenseCertificate = PlatformTestFactory.UnverifiableCertificate();
        var store = new MemorySecureStore(state);
        using var service = CreateService(store);
        await service.InitializeAsync(Bounded(), true);

        // Sign-out must clear the token, its expiry and the email and hide the sign-out action,
        // while the offline certificate and the installation id stay in the store.
        await service.SignOutAsync(Bounded());

        Assert.Null(service.Snapshot.Email);
        Assert.False(AccountActionAvailability.Resolve(service.Snapshot).SignOut);
        Assert.Null(store.State!.AccessToken);
        Assert.Null(store.State.AccessTokenExpiresAt);
        Assert.Null(store.State.Email);
        Assert.NotNull(store.State.LicenseCertificate);
        Assert.Equal(state.InstallationId, store.State.InstallationId);
    }
}
