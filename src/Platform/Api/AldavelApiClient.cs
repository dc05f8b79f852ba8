/*
 * Talks JSON over HTTP to the licensing, release and diagnostics service behind the three
 * interfaces it implements. All calls but two go through SendAsync. It adds the Accept header and
 * an optional bearer token, serializes an anonymous body with web JSON settings, and turns
 * failures into AldavelNetworkException for transport problems and timeouts, or
 * AldavelApiException for HTTP or server-reported errors. The artifact download and the bundle
 * upload build their own requests, one streaming to disk and one posting raw zip bytes, but they
 * map transport failures the same way. The sealed classes after the client are the request and
 * response shapes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Api;

internal sealed class AldavelApiClient : IAldavelApiClient, IAldavelReleaseApiClient, IAldavelDiagnosticsApiClient, IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and match properties case-insensitively on input, so a
    /// JSON field "deviceId" fills DeviceId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly AldavelPlatformOptions _options;
    /// <summary>
    /// True only when the public constructor built the client; Dispose then disposes it, while an
    /// injected client is left to whoever passed it in.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public AldavelApiClient(AldavelPlatformOptions options)
        : this(CreateHttpClient(options), options, true)
    {
    }

    internal AldavelApiClient(HttpClient httpClient, AldavelPlatformOptions options)
        : this(httpClient, options, false)
    {
    }

    private AldavelApiClient(HttpClient httpClient, AldavelPlatformOptions options, bool ownsHttpClient)
    {
        _httpClient = httpClient;
        _options = options;
        _ownsHttpClient = ownsHttpClient;
        // Fills BaseAddress only when the client has none, so an injected client's own base
        // address wins; the relative paths used below need one of the two to be set.
        _httpClient.BaseAddress ??= options.ApiBaseUri;
    }

    public Task<AldavelAppAuthorizationRequest> CreateAuthorizationRequestAsync(
        string locale,
        CancellationToken cancellationToken)
    {
        // Only "ru" in any case survives; every other value, null included, becomes "en".
        var normalizedLocale = string.Equals(locale, "ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
        // No access token is passed, because this call and the token poll come before the user has
        // one, so SendAsync sends no Authorization header.
        return SendAsync<AldavelAppAuthorizationRequest>(
            HttpMethod.Post,
            "api/app-auth/requests",
            new { app = "ObdeBex", locale = normalizedLocale, productCode = _options.ProductCode },
            null,
            cancellationToken);
    }

    public Task<AldavelAppToken> PollAuthorizationTokenAsync(string deviceCode, CancellationToken cancellationToken)
    {
        // The device code goes out as a JSON object with a single "deviceCode" property.
        return SendAsync<AldavelAppToken>(
            HttpMethod.Post,
            "api/app-auth/token",
            new { deviceCode },
            null,
            cancellationToken);
    }

    public Task<AldavelActivationResult> ActivateAsync(
        string accessToken,
        string fingerprint,
        string deviceName,
        CancellationToken cancellationToken)
    {
        // The platform is fixed to "windows" and is sent alongside the caller's fingerprint and
        // device name.
        return SendAsync<AldavelActivationResult>(
            HttpMethod.Post,
            "api/v1/licensing/activate",
            new
            {
                fingerprint,
                deviceName,
                platform = "windows"
            },
            accessToken,
            cancellationToken);
    }

    public Task<AldavelRefreshResult> RefreshAsync(
        string accessToken,
        string deviceId,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        return SendAsync<AldavelRefreshResult>(
            HttpMethod.Post,
            "api/v1/licensing/refresh",
            new { deviceId, fingerprint },
            accessToken,
            cancellationToken);
    }

    public async Task DeactivateAsync(
        string accessToken,
        string deviceId,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        // The body is parsed as a JsonElement and thrown away; going through SendAsync still
        // applies its status and "error" checks, so a rejected deactivation throws.
        _ = await SendAsync<JsonElement>(
            HttpMethod.Post,
            "api/v1/licensing/deactivate",
            new { deviceId, fingerprint },
            accessToken,
            cancellationToken);
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    public Task<AldavelLatestReleaseResult> GetLatestReleaseAsync(
        string accessToken,
        string currentVersion,
        string installId,
        string channel,
        bool betaOptIn,
        CancellationToken cancellationToken)
    {
        // Arm64 processes report "arm64"; every other architecture, x86 included, is sent as
        // "x64".
        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "arm64"
            : "x64";
        // Only "beta" in any case is kept and anything else asks for "stable"; betaOptIn is sent
        // as its own flag and is not derived from the channel.
        var normalizedChannel = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase)
            ? "beta"
            : "stable";
        // Each key and value is percent-encoded, e.g. a currentVersion of "1.2.3+build" becomes
        // "1.2.3%2Bbuild", so reserved characters in a version or install id cannot split the
        // query string.
        var query = string.Join("&", new Dictionary<string, string>
        {
            ["platform"] = "windows",
            ["architecture"] = architecture,
            ["channel"] = normalizedChannel,
            ["betaOptIn"] = betaOptIn ? "true" : "false",
            ["generation"] = _options.ProductGeneration.ToString(CultureInfo.InvariantCulture),
            ["currentVersion"] = currentVersion,
            ["installId"] = installId,
        }.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        // A GET with no body; the access token is still attached when one is given.
        return SendAsync<AldavelLatestReleaseResult>(
            HttpMethod.Get,
            "api/v1/releases/latest?" + query,
            null,
            accessToken,
            cancellationToken);
    }

    public async Task DownloadReleaseArtifactAsync(
        string artifactPath,
        string destinationPath,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        // Uri.TryCreate resolves artifactPath against ApiBaseUri, so a relative path like
        // "/files/a.zip" lands on the API host. An absolute URI keeps its own host and is rejected
        // unless scheme, host and port all match the API base. A maximumBytes of zero or less also
        // fails here, before any request is made.
        if (maximumBytes < 1
            || !Uri.TryCreate(_options.ApiBaseUri, artifactPath, out var artifactUri)
            || artifactUri.Scheme != _options.ApiBaseUri.Scheme
            || artifactUri.Host != _options.ApiBaseUri.Host
            || artifactUri.Port != _options.ApiBaseUri.Port)
        {
            throw new AldavelApiException("invalid_artifact_uri", HttpStatusCode.BadRequest);
        }

        // The URI is already absolute, so the client's BaseAddress plays no part in this request.
        using var request = new HttpRequestMessage(HttpMethod.Get, artifactUri);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed to disk below instead of being buffered in memory first.
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for comes from the HttpClient timeout and is
            // reported as request_timeout; the caller's own cancellation propagates unchanged.
            throw new AldavelNetworkException("request_timeout");
        }
        catch (HttpRequestException)
        {
            throw new AldavelNetworkException("network_unavailable");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new AldavelApiException("artifact_download_failed", response.StatusCode);
            }
            // Early rejection when the server declares a Content-Length above the cap; when no
            // length is given the check passes and the running count below enforces the limit.
            if (response.Content.Headers.ContentLength is { } expectedLength && expectedLength > maximumBytes)
            {
                throw new AldavelApiException("artifact_size_mismatch", HttpStatusCode.BadRequest);
            }

            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // CreateNew throws if destinationPath already exists, so an existing file is never
            // overwritten, and FileShare.None keeps other openers out during the write.
            await using FileStream destination = new(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[64 * 1024];
            long totalRead = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                // The total is checked before each write. With maximumBytes 100 and reads of 64
                // then 40, totalRead reaches 104 on the second read and the call throws before
                // that chunk is written.
                totalRead += read;
                if (totalRead > maximumBytes)
                {
                    throw new AldavelApiException("artifact_size_mismatch", HttpStatusCode.BadRequest);
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
    }

    public Task<AldavelDiagnosticSession> CreateDiagnosticSessionAsync(
        string accessToken,
        string locale,
        AldavelDiagnosticManifest manifest,
        CancellationToken cancellationToken)
    {
        // Uses the same locale rule as CreateAuthorizationRequestAsync.
        var normalizedLocale = string.Equals(locale, "ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
        return SendAsync<AldavelDiagnosticSession>(
            HttpMethod.Post,
            "api/v1/diagnostics/sessions",
            new
            {
                locale = normalizedLocale,
                manifest = new
                {
                    entries = manifest.Entries,
                    notes = manifest.Notes
                }
            },
            accessToken,
            cancellationToken);
    }

    public Task<AldavelDiagnosticSessionStatus> GetDiagnosticSessionAsync(
        string accessToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var normalizedId = NormalizeSessionId(sessionId);
        return SendAsync<AldavelDiagnosticSessionStatus>(
            HttpMethod.Get,
            "api/v1/diagnostics/sessions/" + normalizedId,
            null,
            accessToken,
            cancellationToken);
    }

    public async Task<AldavelDiagnosticSessionStatus> UploadDiagnosticBundleAsync(
        string accessToken,
        string sessionId,
        byte[] bundle,
        string sha256,
        CancellationToken cancellationToken)
    {
        // Checked before any network work: the bundle must hold 1 byte to 10 MiB (10,485,760
        // bytes), and sha256 must be exactly 64 hex digits in either case. Anything else throws
        // invalid_diagnostic_bundle with a locally chosen 400.
        if (bundle.Length is < 1 or > 10 * 1024 * 1024 ||
            sha256.Length != 64 ||
            !sha256.All(Uri.IsHexDigit))
        {
            throw new AldavelApiException("invalid_diagnostic_bundle", HttpStatusCode.BadRequest);
        }

        var normalizedId = NormalizeSessionId(sessionId);
        // A relative URI, resolved against the client's BaseAddress just like SendAsync's
        // requests.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "api/v1/diagnostics/sessions/" + normalizedId + "/bundle");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // The digest is lowercased for the header, so upper-case and lower-case input send the
        // same value.
        request.Headers.Add("X-Aldavel-Bundle-SHA256", sha256.ToLowerInvariant());
        // SendAsync only sends JSON bodies, so this call builds its own request to post raw zip
        // bytes.
        request.Content = new ByteArrayContent(bundle);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AldavelNetworkException("request_timeout");
        }
        catch (HttpRequestException)
        {
            throw new AldavelNetworkException("network_unavailable");
        }

        using (response)
        {
            // The body is read before the status check so that an error response can supply the
            // server's "error" code.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateApiException(response.StatusCode, responseBody);
            }

            try
            {
                // A literal JSON null deserializes to null and is reported as invalid_response,
                // the same as malformed JSON.
                return JsonSerializer.Deserialize<AldavelDiagnosticSessionStatus>(
                    responseBody,
                    JsonOptions) ?? throw new AldavelApiException(
                        "invalid_response",
                        response.StatusCode);
            }
            catch (JsonException)
            {
                throw new AldavelApiException("invalid_response", response.StatusCode);
            }
        }
    }

    /// <summary>
    /// Shared request path for the JSON endpoints: it builds the request, sends it and returns the
    /// deserialized T, or throws one of the two exception types. relativeUri is resolved against
    /// the client's BaseAddress.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string relativeUri,
        object? body,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, relativeUri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A null or blank token sends no Authorization header, which the two sign-in calls rely
        // on.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        // A null body means no content at all, as for the GET calls.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Same mapping as in the other two senders: timeout cancellations become
            // request_timeout, the caller's cancellation passes through, and connection failures
            // become network_unavailable.
            throw new AldavelNetworkException("request_timeout");
        }
        catch (HttpRequestException)
        {
            throw new AldavelNetworkException("network_unavailable");
        }

        using (response)
        {
            string responseBody;
            try
            {
                // Reading the body can still fail after the headers arrived, so it gets the same
                // network_unavailable mapping.
                responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (HttpRequestException)
            {
                throw new AldavelNetworkException("network_unavailable");
            }

            if (!response.IsSuccessStatusCode)
            {
                // For a non-2xx status, the server's "error" string becomes ErrorCode, or
                // "request_failed" when there is none; StatusCode keeps the HTTP status.
                throw CreateApiException(response.StatusCode, responseBody);
            }

            // A 2xx body with a non-empty top-level "error" string is still a failure: a 200
            // carrying {"error":"some_code"} throws with ErrorCode "some_code".
            if (TryReadApiError(responseBody, out var errorCode))
            {
                throw new AldavelApiException(errorCode, response.StatusCode);
            }

            try
            {
                // A JSON null body becomes invalid_response, as does any JsonException from a body
                // that does not fit T.
                return JsonSerializer.Deserialize<T>(responseBody, JsonOptions)
                    ?? throw new AldavelApiException("invalid_response", response.StatusCode);
            }
            catch (JsonException)
            {
                throw new AldavelApiException("invalid_response", response.StatusCode);
            }
        }

    }

    /// <summary>
    /// Accepts any form Guid.TryParse reads, such as braced or hyphen-less, and rewrites it as the
    /// 36-character hyphenated "D" form, so only GUID text enters the request path. A non-GUID
    /// fails locally as diagnostic_not_found with 404 and sends nothing.
    /// </summary>
    private static string NormalizeSessionId(string sessionId)
    {
        if (!Guid.TryParse(sessionId, out var parsed))
        {
            throw new AldavelApiException("diagnostic_not_found", HttpStatusCode.NotFound);
        }

        return parsed.ToString("D");
    }

    /// <summary>
    /// Pulls a non-empty string "error" from the body when there is one; a body that is not JSON
    /// has its JsonException swallowed and falls back to "request_failed".
    /// </summary>
    private static AldavelApiException CreateApiException(
        HttpStatusCode statusCode,
        string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(error.GetString()))
            {
                return new AldavelApiException(error.GetString()!, statusCode);
            }
        }
        catch (JsonException)
        {
        }

        return new AldavelApiException("request_failed", statusCode);
    }

    /// <summary>
    /// Uses the same "error" lookup as CreateApiException but reports absence as false with
    /// errorCode left empty, so a successful body without the field goes on to deserialization.
    /// </summary>
    private static bool TryReadApiError(string responseBody, out string errorCode)
    {
        errorCode = "";
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(error.GetString()))
            {
                errorCode = error.GetString()!;
                return true;
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    private static HttpClient CreateHttpClient(AldavelPlatformOptions options)
    {
        // Connection attempts give up after 5 seconds, and pooled connections are retired after 5
        // minutes, so new connections re-resolve the host.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // Timeout bounds each request at 20 seconds; when it fires, the resulting cancellation is
        // what the catch blocks report as request_timeout.
        var client = new HttpClient(handler)
        {
            BaseAddress = options.ApiBaseUri,
            Timeout = TimeSpan.FromSeconds(20),
        };
        // The User-Agent carries the running app version from AldavelAppVersion.Current.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObdeBex/" + AldavelAppVersion.Current);
        return client;
    }
}

/// <summary>
/// ErrorCode is either a server-supplied "error" string or a local code such as invalid_response.
/// StatusCode is the HTTP status, or a locally chosen 400 or 404 for checks that fail before any
/// request.
/// </summary>
internal sealed class AldavelApiException(string errorCode, HttpStatusCode statusCode)
    : Exception(errorCode)
{
    public string ErrorCode { get; } = errorCode;
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>
/// A transport failure with no HTTP status; the codes raised here are request_timeout and
/// network_unavailable.
/// </summary>
internal sealed class AldavelNetworkException(string errorCode) : Exception(errorCode)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// String properties in these shapes default to empty, so a field missing from the JSON reads as ""
/// rather than null.
/// </summary>
internal sealed class AldavelAppToken
{
    public string AccessToken { get; init; } = "";
    public string Email { get; init; } = "";
    public int ExpiresIn { get; init; }
    public string TokenType { get; init; } = "";
    public string ProductCode { get; init; } = "";
}

internal sealed class AldavelOfflinePolicy
{
    public string Entitlement { get; init; } = "";
    public int SyncAfterSeconds { get; init; }
    public bool NetworkFailureBlocksLaunch { get; init; }
}

internal sealed class AldavelActivationResult
{
    public AldavelLicenseCertificate? Certificate { get; init; }
    public AldavelDeviceState? Device { get; init; }
    public string ProductCode { get; init; } = "";
    public AldavelLicenseState? License { get; init; }
    public AldavelOfflinePolicy? OfflinePolicy { get; init; }
}

internal sealed class AldavelRefreshResult
{
    public AldavelLicenseCertificate? Certificate { get; init; }
    public AldavelDeviceState? Device { get; init; }
    public AldavelLicenseState? License { get; init; }
    public AldavelOfflinePolicy? OfflinePolicy { get; init; }
    public string ProductCode { get; init; } = "";
    public int SyncAfterSeconds { get; init; }
}

internal sealed class AldavelReleaseRollback
{
    public DateTimeOffset? WithdrawnAt { get; init; }
    public string FromVersion { get; init; } = "";
    public string Reason { get; init; } = "";
    public string TargetVersion { get; init; } = "";
}

/// <summary>
/// BlockedVersions defaults to an empty array, so a missing field enumerates as nothing instead of
/// being null.
/// </summary>
internal sealed class AldavelLatestReleaseResult
{
    public string Action { get; init; } = "";
    public string[] BlockedVersions { get; init; } = [];
    public AldavelRelease? Release { get; init; }
    public AldavelReleaseRollback? Rollback { get; init; }
    public string ProductCode { get; init; } = "";
    public bool UpdateAvailable { get; init; }
}

internal sealed class AldavelDiagnosticEntry
{
    public string Category { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Redacted { get; init; }
    public long Size { get; init; }
}

internal sealed class AldavelDiagnosticManifest
{
    public AldavelDiagnosticEntry[] Entries { get; init; } = [];
    public string Notes { get; init; } = "";
    public long TotalSize { get; init; }
}

internal sealed class AldavelDiagnosticSessionStatus
{
    public string Status { get; init; } = "";
    public string? Sha256 { get; init; }
    public long? Size { get; init; }
    public DateTimeOffset? UploadedAt { get; init; }
}

internal sealed class AldavelAppAuthorizationRequest
{
    public string DeviceCode { get; init; } = "";
    public string UserCode { get; init; } = "";
    public Uri? VerificationUri { get; init; }
    public Uri? VerificationUriComplete { get; init; }
    public int ExpiresIn { get; init; }
    public int Interval { get; init; }
}

/// <summary>
/// A signed blob: Payload and Signature, plus the Format, Algorithm and KeyId that describe how to
/// check it. ILicenseVerifier.Verify takes it as input; this client only carries it.
/// </summary>
internal sealed class AldavelLicenseCertificate
{
    public string Format { get; init; } = "";
    public string Algorithm { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Payload { get; init; } = "";
    public string Signature { get; init; } = "";
}

internal sealed class AldavelLicenseState
{
    public string LicenseNumber { get; init; } = "";
    public string Status { get; init; } = "";
    public int MaxDevices { get; init; }
    public string Entitlement { get; init; } = "";
}

internal sealed class AldavelDeviceState
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public DateTimeOffset? ActivatedAt { get; init; }
}

/// <summary>
/// CodeSigning and Manifest start as fresh instances, so they are non-null even when the JSON
/// leaves them out; Manifest reuses the certificate shape.
/// </summary>
internal sealed class AldavelRelease
{
    public string Id { get; init; } = "";
    public string Version { get; init; } = "";
    public int Generation { get; init; }
    public string Channel { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Architecture { get; init; } = "";
    public long FileSize { get; init; }
    public string Sha256 { get; init; } = "";
    public string ArtifactPath { get; init; } = "";
    public string MinimumWindows { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; }
    public bool Critical { get; init; }
    public GlassVideoPlayer.Platform.Updates.AldavelReleaseManifestCodeSigning CodeSigning { get; init; } = new();
    public AldavelLicenseCertificate Manifest { get; init; } = new();
}

internal sealed class AldavelDiagnosticSession
{
    public string SessionId { get; init; } = "";
    public int ExpiresIn { get; init; }
    public Uri? ReviewUri { get; init; }
}
