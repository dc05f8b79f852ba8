/*
 * Checks the licensing and sign-in rules without the platform server. It covers licence
 * certificate refusals and how the state machine ranks revocation, a failed certificate and token
 * lifetime. It also covers which account statuses open Pro features, the browser device-code flow,
 * API error mapping and base-URI normalization. The sign-in helper pairs a scripted HTTP handler
 * with a manual clock that it advances by each requested delay instead of waiting. Timing
 * assertions therefore read the recorded delays and the simulated time, not the wall clock.
 */
using Xunit;
using System.Net;
using GlassVideoPlayer;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Auth;
using GlassVideoPlayer.Platform.Licensing;
using GlassVideoPlayer.Platform.Security;

namespace ObdeBex.Tests;

public sealed class PlatformVerificationTests
{
    /// <summary>
    /// A fixed instant shared by the certificate check, the state machine cases and the manual
    /// clock's starting time.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Time stands still until something moves Now; the sign-in helper moves it by each requested
    /// delay.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = PlatformVerificationTests.Now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Theory]
    [InlineData("format")]
    [InlineData("algorithm")]
    [InlineData("unknown_key")]
    [InlineData("revoked_key")]
    [InlineData("not_a_key")]
    public void LicenseVerifier_RefusesEveryCertificateItCannotCheck(string fault)
    {
        // Each row changes at most one field of a certificate that already cannot be verified, and
        // every row must end with the same CertificateInvalid failure.
        var certificate = PlatformTestFactory.UnverifiableCertificate();
        certificate = new AldavelLicenseCertificate
        {
            Format = fault == "format" ? "aldavel-license-v0" : certificate.Format,
            Algorithm = fault == "algorithm" ? "RS256" : certificate.Algorithm,
            KeyId = fault == "unknown_key" ? "license-key-2" : certificate.KeyId,
            Payload = certificate.Payload,
            Signature = certificate.Signature,
        };
        // Holds one key under license-key-1. The revoked_key row also lists that id as revoked,
        // and the unknown_key row points the certificate at license-key-2, which is absent.
        var keyring = new LicenseKeyring(
            new Dictionary<string, string> { ["license-key-1"] = "bm90LWEta2V5" },
            fault == "revoked_key" ? ["license-key-1"] : null);

        var result = new LicenseCertificateVerifier(keyring).Verify(
            certificate, new string('a', 64), "obdebex", 1, null, Now);

        Assert.False(result.IsAllowed);
        Assert.Equal(LicenseVerificationFailure.CertificateInvalid, result.Failure);
        Assert.Null(result.Claims);
        // In the test build, no license keyring can be created from the build's own configuration.
        Assert.False(LicenseKeyring.TryCreateFromBuild(out _));
    }

    [Fact]
    public void StateMachine_RevocationFirst_ThenFailedCertificate_ThenTokenWithThirtySecondMargin()
    {
        var denied = LicenseVerificationResult.Denied(LicenseVerificationFailure.DeviceMismatch);
        // Revoked status outranks both the denied certificate and a token still valid for an hour.
        var revoked = new AldavelStoredState { LicenseStatus = "revoked", AccessToken = "t", AccessTokenExpiresAt = Now.AddHours(1) };
        Assert.Equal(AldavelAccountStatus.Revoked, AldavelLicenseStateMachine.ResolveLocalStatus(revoked, denied, Now));

        // Thirty-one seconds left is just past the 30-second margin, so the token still counts as
        // usable.
        var state = new AldavelStoredState { AccessToken = "t", AccessTokenExpiresAt = Now.AddSeconds(31) };
        // With a usable token, a denied certificate gives Error, while no verification result at
        // all gives SignedInNoLicense.
        Assert.Equal(AldavelAccountStatus.Error, AldavelLicenseStateMachine.ResolveLocalStatus(state, denied, Now));
        Assert.Equal(AldavelAccountStatus.SignedInNoLicense, AldavelLicenseStateMachine.ResolveLocalStatus(state, null, Now));

        // At exactly 30 seconds left the token is no longer usable, and with no verification
        // result the account reads as signed out.
        state.AccessTokenExpiresAt = Now.AddSeconds(30);
        Assert.False(AldavelLicenseStateMachine.HasUsableToken(state, Now));
        Assert.Equal(AldavelAccountStatus.SignedOut, AldavelLicenseStateMachine.ResolveLocalStatus(state, null, Now));
        // A network failure gives ActiveOffline only when the flag is true, and Error otherwise.
        Assert.Equal(AldavelAccountStatus.Error, AldavelLicenseStateMachine.ResolveNetworkFailure(false));
        Assert.Equal(AldavelAccountStatus.ActiveOffline, AldavelLicenseStateMachine.ResolveNetworkFailure(true));
    }

    [Theory]
    [InlineData("ActiveOnline", true, false, false)]
    [InlineData("ActiveOffline", true, true, false)]
    [InlineData("Refreshing", true, false, false)]
    [InlineData("SignedInNoLicense", false, false, true)]
    public void ProAccess_JoinedStatusNames_GrantOnlyInAProBuildWithALicence(
        string statusName,
        bool accessInProBuild,
        bool validOffline,
        bool retry)
    {
        // Status names in the data rows are parsed into the enum, so renaming a member breaks its
        // row at parse time.
        var status = Enum.Parse<AldavelAccountStatus>(statusName);
        // Starts from a signed-out snapshot and fills in status, email, licence number and device
        // id.
        var snapshot = AldavelAccountSnapshot.SignedOut(new Uri("https://api.example.test/")) with
        {
            Status = status,
            Email = "user@example.test",
            LicenseNumber = "OBX-0001",
            DeviceId = "device-1",
        };

        Assert.Equal(accessInProBuild, ProAccessPolicy.HasAccess(true, snapshot));
        // With all three flags true, the startup gate appears exactly when access is refused.
        Assert.Equal(!accessInProBuild, ProAccessPolicy.ShouldShowStartupGate(true, true, true, snapshot));
        Assert.Equal(validOffline, snapshot.HasValidOfflineLicense);
        Assert.Equal(retry, AccountActionAvailability.Resolve(snapshot).Retry);
        // The same snapshot that is granted with true is refused with the build's own flag, so
        // these rows expect a build without Pro features.
        Assert.False(ProAccessPolicy.HasAccess(AldavelEdition.HasProFeatures, snapshot));
        Assert.False(ProAccessPolicy.ShouldShowStartupGate(AldavelEdition.HasProFeatures, true, false, snapshot));
        // Removing only the licence number removes access.
        Assert.False(ProAccessPolicy.HasAccess(true, snapshot with { LicenseNumber = null }));
        // Only Refreshing hides both sign-in and sign-out.
        Assert.Equal(status == AldavelAccountStatus.Refreshing, AccountActionAvailability.Resolve(snapshot) is { SignIn: false, SignOut: false });
    }

    /// <summary>
    /// Returns the service together with the list of requested delays and the handler, whose
    /// recorded requests and bodies the tests inspect.
    /// </summary>
    private static (BrowserSignInService Service, List<TimeSpan> Delays, ScriptedHttpHandler Handler) SignIn(
        string authorizationJson,
        params string[] tokenAnswers)
    {
        var clock = new ManualClock();
        var delays = new List<TimeSpan>();
        var answers = new Queue<string>(tokenAnswers);
        // Paths ending in /requests get the authorization answer. Any other request takes the next
        // queued token answer, sent with 400 when it contains an error field and 200 otherwise.
        // The queue throws once it is empty, so each test must queue enough answers.
        var handler = new ScriptedHttpHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/requests")
            ? ScriptedHttpHandler.Json(HttpStatusCode.OK, authorizationJson)
            : answers.Dequeue() is var answer && answer.Contains("\"error\"")
                ? ScriptedHttpHandler.Json(HttpStatusCode.BadRequest, answer)
                : ScriptedHttpHandler.Json(HttpStatusCode.OK, answer));
        var service = new BrowserSignInService(
            PlatformTestFactory.ScriptedClient(handler),
            clock,
            (delay, _) =>
            {
                // Nothing really waits: the delay is recorded and the manual clock moves forward
                // by it, so deadlines and expiry times follow simulated time.
                delays.Add(delay);
                clock.Now += delay;
                return Task.CompletedTask;
            });
        return (service, delays, handler);
    }

    /// <summary>
    /// Expires in 60 seconds and asks for a 5-second polling interval.
    /// </summary>
    private const string Authorization =
        "{\"deviceCode\":\"dc\",\"userCode\":\"ABCD-EFGH\",\"verificationUriComplete\":\"https://api.example.test/app-auth/review?code=ABCD-EFGH\",\"expiresIn\":60,\"interval\":5}";

    /// <summary>
    /// expiresIn is sent as the string "3600", so the client must accept a numeric string.
    /// </summary>
    private const string Token =
        "{\"accessToken\":\"baro_app_abcdefghijklmnop\",\"tokenType\":\"Bearer\",\"email\":\"user@example.test\",\"expiresIn\":\"3600\",\"productCode\":\"obdebex\"}";

    [Fact]
    public async Task BrowserSignIn_WaitsWhilePending_SlowsDownWhenAsked_ThenReturnsTheToken()
    {
        var (service, delays, handler) = SignIn(
            Authorization,
            "{\"error\":\"authorization_pending\"}",
            "{\"error\":\"slow_down\"}",
            Token);

        var completed = await service.SignInAsync("en", (_, _) => Task.CompletedTask, CancellationToken.None);

        // Pending keeps the 5-second interval, and slow_down adds 5, so the third wait is 10
        // seconds.
        Assert.Equal(new double[] { 5, 5, 10 }, delays.Select(delay => delay.TotalSeconds));
        Assert.Equal("baro_app_abcdefghijklmnop", completed.Token.AccessToken);
        // Twenty seconds pass on the manual clock before the token arrives, so expiry is Now plus
        // 20 plus 3600 seconds.
        Assert.Equal(Now.AddSeconds(20 + 3600), completed.ExpiresAt);
        // The first body asks for authorization with app name, locale and product; the second is
        // the first poll and carries only the device code.
        Assert.Equal("{\"app\":\"ObdeBex\",\"locale\":\"en\",\"productCode\":\"obdebex\"}", handler.Requests[0].Body);
        Assert.Equal("{\"deviceCode\":\"dc\"}", handler.Requests[1].Body);
    }

    /// <summary>
    /// The first three rows vary the token answer. The last three vary only the authorization
    /// answer: an http link, a link with user info, and a zero interval.
    /// </summary>
    [Theory]
    [InlineData(Authorization, "{\"error\":\"expired\"}", "authorization_expired")]
    [InlineData(Authorization, "{\"error\":\"access_denied\"}", "authorization_denied")]
    [InlineData(Authorization, "{\"accessToken\":\"baro_app_abcdefghijklmnop\",\"tokenType\":\"mac\",\"email\":\"user@example.test\",\"expiresIn\":3600}", "invalid_response")]
    [InlineData("{\"deviceCode\":\"dc\",\"userCode\":\"U\",\"verificationUriComplete\":\"http://example.test/r\",\"expiresIn\":60,\"interval\":5}", "", "invalid_response")]
    [InlineData("{\"deviceCode\":\"dc\",\"userCode\":\"U\",\"verificationUriComplete\":\"https://me@example.test/r\",\"expiresIn\":60,\"interval\":5}", "", "invalid_response")]
    [InlineData("{\"deviceCode\":\"dc\",\"userCode\":\"U\",\"verificationUriComplete\":\"https://example.test/r\",\"expiresIn\":60,\"interval\":0}", "", "invalid_response")]
    public async Task BrowserSignIn_EndsWithTheCodeTheAccountCardShows(string authorization, string tokenAnswer, string expectedCode)
    {
        var (service, _, _) = SignIn(authorization, tokenAnswer);

        var error = await Assert.ThrowsAsync<BrowserSignInException>(
            () => service.SignInAsync("en", (_, _) => Task.CompletedTask, CancellationToken.None));

        Assert.Equal(expectedCode, error.ErrorCode);
    }

    [Fact]
    public async Task BrowserSignIn_NeverApproved_ExpiresAtTheDeadline()
    {
        // Twenty pending answers, more than the 60-second deadline lets the flow use.
        var pending = Enumerable.Repeat("{\"error\":\"authorization_pending\"}", 20).ToArray();
        var (service, delays, _) = SignIn(Authorization, pending);

        var error = await Assert.ThrowsAsync<BrowserSignInException>(
            () => service.SignInAsync("en", (_, _) => Task.CompletedTask, CancellationToken.None));

        Assert.Equal("authorization_expired", error.ErrorCode);
        // A 60-second lifetime at a 5-second interval allows 12 waits before the deadline is
        // reached.
        Assert.Equal(12, delays.Count);
    }

    /// <summary>
    /// An error body maps to its own code whatever the status, even with 200. A non-JSON 502 and an
    /// empty 200 fall back to generic codes.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"error\":\"license_not_found\"}", "license_not_found")]
    [InlineData(HttpStatusCode.OK, "{\"error\":\"device_limit_reached\"}", "device_limit_reached")]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "request_failed")]
    [InlineData(HttpStatusCode.OK, "", "invalid_response")]
    public async Task ApiClient_MapsServerAnswersToErrorCodes(HttpStatusCode status, string body, string expectedCode)
    {
        var handler = new ScriptedHttpHandler(_ => ScriptedHttpHandler.Json(status, body));
        using var client = PlatformTestFactory.ScriptedClient(handler);

        var error = await Assert.ThrowsAsync<AldavelApiException>(
            () => client.ActivateAsync("baro_app_token", "f1", "PC", CancellationToken.None));

        Assert.Equal(expectedCode, error.ErrorCode);
        // The HTTP status is kept on the exception beside the code.
        Assert.Equal(status, error.StatusCode);
        var request = handler.Requests.Single();
        Assert.Equal("https://api.example.test/api/v1/licensing/activate", request.Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer baro_app_token", request.Request.Headers.Authorization!.ToString());
        // The body adds platform windows to the fingerprint and device name passed in.
        Assert.Equal("{\"fingerprint\":\"f1\",\"deviceName\":\"PC\",\"platform\":\"windows\"}", request.Body);
    }

    [Fact]
    public async Task ApiClient_TransportFailuresAndUnsafeRequests_NeverReachTheServerAsSuch()
    {
        // A transport exception becomes network_unavailable, and a cancellation while the caller's
        // token is not cancelled becomes request_timeout.
        using var offline = PlatformTestFactory.ScriptedClient(new ScriptedHttpHandler(_ => throw new HttpRequestException("down")));
        Assert.Equal("network_unavailable", (await Assert.ThrowsAsync<AldavelNetworkException>(
            () => offline.RefreshAsync("t", "d", "f", CancellationToken.None))).ErrorCode);
        using var slow = PlatformTestFactory.ScriptedClient(new ScriptedHttpHandler(_ => throw new TaskCanceledException()));
        Assert.Equal("request_timeout", (await Assert.ThrowsAsync<AldavelNetworkException>(
            () => slow.DeactivateAsync("t", "d", "f", CancellationToken.None))).ErrorCode);

        // Serves 11 bytes to every request, one more than the expected size of 10 below.
        var handler = new ScriptedHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[11]) });
        using var client = PlatformTestFactory.ScriptedClient(handler);
        var path = Path.Combine(Path.GetTempPath(), "obdebex-download-" + Guid.NewGuid().ToString("N"));
        // An absolute URL to another host is refused as invalid_artifact_uri.
        Assert.Equal("invalid_artifact_uri", (await Assert.ThrowsAsync<AldavelApiException>(
            () => client.DownloadReleaseArtifactAsync("https://elsewhere.test/a.msi", path, 10, CancellationToken.None))).ErrorCode);
        // A relative path is downloaded, but 11 bytes against an expected 10 gives
        // artifact_size_mismatch.
        Assert.Equal("artifact_size_mismatch", (await Assert.ThrowsAsync<AldavelApiException>(
            () => client.DownloadReleaseArtifactAsync("/a.msi", path, 10, CancellationToken.None))).ErrorCode);
        Assert.Equal("invalid_diagnostic_bundle", (await Assert.ThrowsAsync<AldavelApiException>(
            () => client.UploadDiagnosticBundleAsync("t", Guid.NewGuid().ToString(), [1], "abc", CancellationToken.None))).ErrorCode);
        // Only the relative download reached the handler, because the other two calls were refused
        // before sending. The oversized download left no file behind.
        Assert.Single(handler.Requests);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// A path on an https base is cut to the root. Plain http passes only for loopback with the
    /// flag set, and user info or a query string is refused.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.test/some/path", false, "https://api.example.test/")]
    [InlineData("http://127.0.0.1:5080/", true, "http://127.0.0.1:5080/")]
    [InlineData("http://127.0.0.1:5080/", false, null)]
    [InlineData("http://api.example.test/", true, null)]
    [InlineData("https://user@api.example.test/", false, null)]
    [InlineData("https://api.example.test/?x=1", false, null)]
    public void ApiBaseUri_HttpsOrLocalTestLoopbackOnly_CutToTheRoot(string value, bool allowLoopbackHttp, string? expected)
    {
        var accepted = AldavelPlatformOptions.TryNormalizeApiBaseUri(value, allowLoopbackHttp, out var uri);

        Assert.Equal(expected is not null, accepted);
        // The normalized URI is compared as AbsoluteUri, which for a root ends in a slash.
        Assert.Equal(expected, accepted ? uri.AbsoluteUri : null);
    }
}
