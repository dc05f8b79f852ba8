/*
 * Shared test plumbing for the platform tests. PlatformStubServer starts AldavelApiServer on a
 * loopback port the system picks, acts as the user's browser on sign-in and consent pages, and
 * obtains tokens through the server's own device sign-in flow. PlatformStubCollection gives one
 * such server to every class that names the collection. MemorySecureStore keeps state as JSON
 * bytes, and ScriptedHttpHandler returns canned responses while recording requests.
 * PlatformTestFactory builds services, clients and states with an empty licence keyring and short
 * polling delays.
 */
using Xunit;
using System.Net;
using System.Text;
using System.Text.Json;
using AldavelApi;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Auth;
using GlassVideoPlayer.Platform.Devices;
using GlassVideoPlayer.Platform.Diagnostics;
using GlassVideoPlayer.Platform.Licensing;
using GlassVideoPlayer.Platform.Security;
using GlassVideoPlayer.Platform.Updates;
using Microsoft.AspNetCore.Builder;

namespace ObdeBex.Tests;

/// <summary>The stand-in Aldavel API (stubs/AldavelApi), hosted on 127.0.0.1 with a free port.</summary>
public sealed class PlatformStubServer : IAsyncLifetime
{
    private WebApplication? _app;
    /// <summary>
    /// A separate HttpClient with a 20-second timeout plays the browser, and it is disposed
    /// together with the fixture.
    /// </summary>
    private readonly HttpClient _browser = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Set only after the app has started and reported the address it bound.
    /// </summary>
    public Uri BaseUri { get; private set; } = null!;

    /// <summary>
    /// Each fixture gets its own temp folder for the bundles the server keeps; the folder is passed
    /// to the server and deleted on dispose.
    /// </summary>
    public string BundleDirectory { get; } = Path.Combine(Path.GetTempPath(), "obdebex-stub-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and the address actually bound is read from
        // Urls after StartAsync.
        _app = AldavelApiServer.Build(["--urls", "http://127.0.0.1:0", "--BundleDirectory", BundleDirectory]);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _app.StartAsync(timeout.Token);
        // Exactly one URL is expected, and its trailing slash is normalised to a single one so
        // relative paths resolve under the base.
        BaseUri = new Uri(_app.Urls.Single().TrimEnd('/') + "/");
    }

    public async Task DisposeAsync()
    {
        _browser.Dispose();
        if (_app is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _app.StopAsync(timeout.Token);
            await _app.DisposeAsync();
        }
        if (Directory.Exists(BundleDirectory)) Directory.Delete(BundleDirectory, true);
    }

    /// <summary>
    /// Built anew from BaseUri on each read, so it is usable only after InitializeAsync has run.
    /// </summary>
    internal AldavelPlatformOptions Options => new(BaseUri, "obdebex", 1, true);

    /// <summary>What the user does on the review page the app opened (sign-in or diagnostics consent).</summary>
    internal async Task ReviewAsync(Uri reviewUri, string decision, CancellationToken cancellationToken)
    {
        var fields = new Dictionary<string, string> { ["decision"] = decision };
        // The code query value, when present, is sent back as a form field, and the form is posted
        // to the page path with the query removed.
        var code = System.Web.HttpUtility.ParseQueryString(reviewUri.Query)["code"];
        if (code is not null) fields["code"] = code;
        using var response = await _browser.PostAsync(
            new Uri(reviewUri.GetLeftPart(UriPartial.Path)),
            new FormUrlEncodedContent(fields),
            cancellationToken);
        // A non-success answer throws here, so a test fails at the browser step rather than later
        // while polling.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>An access token the stand-in issued, through its own sign-in flow.</summary>
    internal async Task<string> IssueTokenAsync()
    {
        using var api = new AldavelApiClient(Options);
        // Creates the authorization request, approves it as the browser, then polls with the
        // device code for the issued token.
        var request = await api.CreateAuthorizationRequestAsync("en", CancellationToken.None);
        await ReviewAsync(request.VerificationUriComplete!, "approve", CancellationToken.None);
        return (await api.PollAuthorizationTokenAsync(request.DeviceCode, CancellationToken.None)).AccessToken;
    }
}

[CollectionDefinition(Name)]
public sealed class PlatformStubCollection : ICollectionFixture<PlatformStubServer>
{
    /// <summary>
    /// The name used by the Collection attributes of the platform test classes.
    /// </summary>
    public const string Name = "Aldavel API stand-in";
}

/// <summary>Keeps the stored state as JSON, as DpapiSecureStore does (without DPAPI, which is Windows only).</summary>
internal sealed class MemorySecureStore(AldavelStoredState? initial = null) : IAldavelSecureStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The initial state is serialised at construction, so later changes to that object do not
    /// reach the store.
    /// </summary>
    private byte[]? _saved = initial is null ? null : JsonSerializer.SerializeToUtf8Bytes(initial, JsonOptions);

    public Exception? LoadFailure { get; init; }

    /// <summary>
    /// Each read deserialises a fresh copy, so tests see exactly what was last saved rather than an
    /// object the service still holds.
    /// </summary>
    public AldavelStoredState? State => _saved is null ? null : JsonSerializer.Deserialize<AldavelStoredState>(_saved, JsonOptions);

    /// <summary>
    /// When LoadFailure is set, every load returns a faulted task with that exception, while saving
    /// keeps working.
    /// </summary>
    public Task<AldavelStoredState?> LoadAsync(CancellationToken cancellationToken) =>
        LoadFailure is { } failure ? Task.FromException<AldavelStoredState?>(failure) : Task.FromResult(State);

    public Task SaveAsync(AldavelStoredState state, CancellationToken cancellationToken)
    {
        _saved = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        return Task.CompletedTask;
    }
}

/// <summary>Answers the HTTP requests of an AldavelApiClient and records them.</summary>
internal sealed class ScriptedHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        // Requests are recorded in call order, each with its body read as text before the response
        // is produced.
        Requests.Add((request, body));
        return respond(request);
    }
}

internal static class PlatformTestFactory
{
    /// <summary>
    /// Ignores the requested wait and delays 20 ms, so polling loops run fast in tests while still
    /// honouring cancellation.
    /// </summary>
    public static readonly Func<TimeSpan, CancellationToken, Task> ShortDelay = (_, token) => Task.Delay(20, token);

    public static AldavelApiClient ScriptedClient(ScriptedHttpHandler handler) =>
        new(new HttpClient(handler), new AldavelPlatformOptions(new Uri("https://api.example.test/"), "obdebex", 1, true));

    /// <summary>
    /// A certificate with all fields filled that the empty keyring in CreateService cannot verify.
    /// </summary>
    public static AldavelLicenseCertificate UnverifiableCertificate() => new()
    {
        Format = "aldavel-license-v1",
        Algorithm = "Ed25519",
        KeyId = "license-key-1",
        Payload = "e30",
        Signature = "AAAA",
    };

    /// <summary>
    /// A signed-in state whose token expires in one hour, with the server's email and fixed
    /// installation and rollout ids.
    /// </summary>
    public static AldavelStoredState SignedInState(string token) => new()
    {
        AccessToken = token,
        AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        Email = AldavelApiServer.Email,
        InstallationId = "5c1b3c0e6bb04a6a9d8f0a1e2b3c4d5e",
        RolloutInstallId = "rollout-1",
    };

    /// <summary>The service as TryCreate builds it, with an empty licence keyring: no certificate can pass.</summary>
    public static AldavelPlatformService CreateService(
        AldavelPlatformOptions options,
        AldavelApiClient api,
        IAldavelSecureStore store,
        ReleaseManifestVerifier? releaseVerifier = null,
        Func<string>? logPath = null) =>
        new(
            options,
            api,
            api,
            new BrowserSignInService(api, TimeProvider.System, ShortDelay),
            new LicenseCertificateVerifier(new LicenseKeyring(new Dictionary<string, string>())),
            store,
            new DeviceIdentityService(() => null),
            new ConsentDiagnosticService(api, new DiagnosticBundleBuilder(logPath ?? (() => "")), ShortDelay),
            releaseVerifier,
            new WindowsAuthenticodeVerifier(),
            Path.Combine(Path.GetTempPath(), "obdebex-updates-" + Guid.NewGuid().ToString("N")),
            TimeProvider.System);
}
