// Stand-in for the Aldavel API (see Program.cs): the endpoints AldavelApiClient calls, answering at
// the root, and the two browser review pages (sign-in and diagnostics consent) a user approves.
// Activation, refresh and deactivation always refuse with license_not_found; releases/latest
// always answers that no update is available; uploaded diagnostics bundles are kept in
// BundleDirectory (--BundleDirectory DIR, default: a folder under the temp directory).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace AldavelApi;

public static class AldavelApiServer
{
    public const string ProductCode = "obdebex";
    public const string Email = "user@example.test";
    private const int SignInSeconds = 600;
    private const int PollIntervalSeconds = 5;
    private const int TokenSeconds = 3600;
    private const int DiagnosticSessionSeconds = 600;
    private const int MaximumBundleBytes = 10 * 1024 * 1024;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var bundleDirectory = app.Configuration["BundleDirectory"]
            ?? Path.Combine(Path.GetTempPath(), "AldavelApi", "bundles");
        var signIns = new ConcurrentDictionary<string, SignIn>(StringComparer.Ordinal);
        var tokens = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var sessions = new ConcurrentDictionary<Guid, DiagnosticSession>();

        bool IsAuthorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                && tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var expiresAt)
                && expiresAt > DateTimeOffset.UtcNow;
        }

        app.MapPost("/api/app-auth/requests", (AuthorizationRequestBody body, HttpRequest request) =>
        {
            if (body.ProductCode != ProductCode) return Error(HttpStatusCode.NotFound, "product_unavailable");
            var signIn = new SignIn(
                RandomToken(32),
                RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4) + "-" +
                RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4),
                DateTimeOffset.UtcNow.AddSeconds(SignInSeconds));
            signIns[signIn.DeviceCode] = signIn;
            return Results.Json(new
            {
                deviceCode = signIn.DeviceCode,
                userCode = signIn.UserCode,
                verificationUri = BaseUri(request) + "app-auth/review",
                verificationUriComplete = BaseUri(request) + "app-auth/review?code=" + signIn.UserCode,
                expiresIn = SignInSeconds,
                interval = PollIntervalSeconds,
            });
        });

        app.MapGet("/app-auth/review", (string? code) => ReviewPage(
            "Sign in to ObdeBex",
            "Approve the sign-in of ObdeBex with the code shown in the app.",
            "/app-auth/review",
            code ?? ""));

        app.MapPost("/app-auth/review", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var signIn = signIns.Values.FirstOrDefault(item =>
                string.Equals(item.UserCode, form["code"].ToString().Trim(), StringComparison.OrdinalIgnoreCase));
            if (signIn is null || signIn.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return Page(HttpStatusCode.NotFound, "Unknown or expired code", "Create a new code in ObdeBex.");
            }
            lock (signIn)
            {
                if (signIn.Status == "pending") signIn.Status = form["decision"] == "approve" ? "approved" : "denied";
            }
            return signIn.Status == "approved"
                ? Page(HttpStatusCode.OK, "Sign-in approved", "You can return to ObdeBex.")
                : Page(HttpStatusCode.OK, "Sign-in declined", "ObdeBex was not signed in.");
        });

        app.MapPost("/api/app-auth/token", (TokenRequestBody body) =>
        {
            if (body.DeviceCode is null || !signIns.TryGetValue(body.DeviceCode, out var signIn))
            {
                return Error(HttpStatusCode.BadRequest, "invalid_device_code");
            }
            lock (signIn)
            {
                if (signIn.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    signIns.TryRemove(signIn.DeviceCode, out _);
                    return Error(HttpStatusCode.BadRequest, "authorization_expired");
                }
                switch (signIn.Status)
                {
                    case "pending":
                        return Error(HttpStatusCode.BadRequest, "authorization_pending");
                    case "denied":
                        signIns.TryRemove(signIn.DeviceCode, out _);
                        return Error(HttpStatusCode.BadRequest, "authorization_denied");
                }
                signIns.TryRemove(signIn.DeviceCode, out _);
            }
            var accessToken = "baro_app_" + RandomToken(32);
            tokens[accessToken] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds);
            return Results.Json(new
            {
                accessToken,
                tokenType = "Bearer",
                email = Email,
                expiresIn = TokenSeconds,
                productCode = ProductCode,
            });
        });

        foreach (var path in new[] { "activate", "refresh", "deactivate" })
        {
            app.MapPost("/api/v1/licensing/" + path, (HttpRequest request) => IsAuthorized(request)
                ? Error(HttpStatusCode.Forbidden, "license_not_found")
                : Error(HttpStatusCode.Unauthorized, "invalid_app_token"));
        }

        app.MapGet("/api/v1/releases/latest", (HttpRequest request) => IsAuthorized(request)
            ? Results.Json(new
            {
                productCode = ProductCode,
                updateAvailable = false,
                action = "none",
                blockedVersions = Array.Empty<string>(),
            })
            : Error(HttpStatusCode.Unauthorized, "invalid_app_token"));

        app.MapPost("/api/v1/diagnostics/sessions", (DiagnosticSessionRequestBody body, HttpRequest request) =>
        {
            if (!IsAuthorized(request)) return Error(HttpStatusCode.Unauthorized, "invalid_app_token");
            if (body.Manifest?.Entries is not { Length: > 0 }) return Error(HttpStatusCode.BadRequest, "invalid_manifest");
            var session = new DiagnosticSession(
                Guid.NewGuid(),
                request.Headers.Authorization.ToString(),
                DateTimeOffset.UtcNow.AddSeconds(DiagnosticSessionSeconds));
            sessions[session.Id] = session;
            return Results.Json(new
            {
                sessionId = session.Id.ToString("D"),
                expiresIn = DiagnosticSessionSeconds,
                reviewUri = BaseUri(request) + "diagnostics/review/" + session.Id.ToString("D"),
            });
        });

        app.MapGet("/diagnostics/review/{id:guid}", (Guid id) => sessions.ContainsKey(id)
            ? ReviewPage(
                "Send ObdeBex diagnostics",
                "ObdeBex asks to upload a redacted diagnostics bundle (playback log and system summary).",
                "/diagnostics/review/" + id.ToString("D"),
                null)
            : Page(HttpStatusCode.NotFound, "Unknown request", "This diagnostics request does not exist."));

        app.MapPost("/diagnostics/review/{id:guid}", async (Guid id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!sessions.TryGetValue(id, out var session))
            {
                return Page(HttpStatusCode.NotFound, "Unknown request", "This diagnostics request does not exist.");
            }
            lock (session)
            {
                if (session.CurrentStatus() == "pending") session.Status = form["decision"] == "approve" ? "approved" : "denied";
                return Page(HttpStatusCode.OK, "Diagnostics request " + session.CurrentStatus(), "You can return to ObdeBex.");
            }
        });

        app.MapGet("/api/v1/diagnostics/sessions/{id:guid}", (Guid id, HttpRequest request) =>
        {
            if (!IsAuthorized(request)) return Error(HttpStatusCode.Unauthorized, "invalid_app_token");
            if (!sessions.TryGetValue(id, out var session) || session.Owner != request.Headers.Authorization.ToString())
            {
                return Error(HttpStatusCode.NotFound, "diagnostic_not_found");
            }
            lock (session) return Results.Json(session.ToStatus());
        });

        app.MapPost("/api/v1/diagnostics/sessions/{id:guid}/bundle", async (Guid id, HttpRequest request) =>
        {
            if (!IsAuthorized(request)) return Error(HttpStatusCode.Unauthorized, "invalid_app_token");
            if (!sessions.TryGetValue(id, out var session) || session.Owner != request.Headers.Authorization.ToString())
            {
                return Error(HttpStatusCode.NotFound, "diagnostic_not_found");
            }
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await request.Body.ReadAsync(chunk)) > 0 && buffer.Length <= MaximumBundleBytes)
            {
                buffer.Write(chunk, 0, read);
            }
            var bundle = buffer.ToArray();
            if (bundle.Length is < 1 or > MaximumBundleBytes)
            {
                return Error(HttpStatusCode.RequestEntityTooLarge, "invalid_diagnostic_bundle");
            }
            var sha256 = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
            if (request.Headers["X-Aldavel-Bundle-SHA256"].ToString() != sha256)
            {
                return Error(HttpStatusCode.BadRequest, "diagnostic_checksum_mismatch");
            }
            lock (session)
            {
                switch (session.CurrentStatus())
                {
                    case "expired":
                        return Error(HttpStatusCode.Gone, "diagnostic_expired");
                    case not "approved":
                        return Error(HttpStatusCode.Conflict, "diagnostic_not_approved");
                }
                Directory.CreateDirectory(bundleDirectory);
                File.WriteAllBytes(Path.Combine(bundleDirectory, id.ToString("D") + ".zip"), bundle);
                session.Status = "uploaded";
                session.Sha256 = sha256;
                session.Size = bundle.Length;
                session.UploadedAt = DateTimeOffset.UtcNow;
                return Results.Json(session.ToStatus());
            }
        });

        return app;
    }

    private static string BaseUri(HttpRequest request) => request.Scheme + "://" + request.Host + "/";

    private static string RandomToken(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);

    private static IResult Error(HttpStatusCode status, string code) =>
        Results.Json(new { error = code }, statusCode: (int)status);

    private static IResult Page(HttpStatusCode status, string title, string text) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
        "text/html; charset=utf-8",
        statusCode: (int)status);

    private static IResult ReviewPage(string title, string text, string action, string? code) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p>" +
        $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(action)}\">" +
        (code is null ? "" : $"<label>Code <input name=\"code\" value=\"{WebUtility.HtmlEncode(code)}\"></label> ") +
        "<button name=\"decision\" value=\"approve\">Approve</button> " +
        "<button name=\"decision\" value=\"deny\">Deny</button></form></body></html>",
        "text/html; charset=utf-8");

    private sealed record AuthorizationRequestBody(string? App, string? Locale, string? ProductCode);

    private sealed record TokenRequestBody(string? DeviceCode);

    private sealed record DiagnosticSessionRequestBody(string? Locale, DiagnosticManifestBody? Manifest);

    private sealed record DiagnosticManifestBody(JsonElement[]? Entries, string? Notes);

    private sealed class SignIn(string deviceCode, string userCode, DateTimeOffset expiresAt)
    {
        public string DeviceCode { get; } = deviceCode;
        public string UserCode { get; } = userCode;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public string Status { get; set; } = "pending";
    }

    private sealed class DiagnosticSession(Guid id, string owner, DateTimeOffset expiresAt)
    {
        public Guid Id { get; } = id;
        public string Owner { get; } = owner;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public string Status { get; set; } = "pending";
        public string? Sha256 { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? UploadedAt { get; set; }

        public string CurrentStatus() =>
            Status is "pending" or "approved" && ExpiresAt <= DateTimeOffset.UtcNow ? "expired" : Status;

        public object ToStatus() => new { status = CurrentStatus(), sha256 = Sha256, size = Size, uploadedAt = UploadedAt };
    }
}
