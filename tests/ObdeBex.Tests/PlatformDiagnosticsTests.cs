/*
 * Tests the diagnostics upload. SendDiagnosticsAsync opens a consent session, hands its review
 * address to a browser callback, reports each session status through a second callback, and
 * uploads a zip bundle once the session is approved. The first test reads the zip the fixture
 * server stored and compares it with the returned hash and size. It also checks that a log
 * containing a token, an email and a path arrives with all three redacted. Other tests use
 * ScriptedHttpHandler answers, or a ConsentDiagnosticService built directly, to check each failure
 * code. Redact is also tested on its own.
 */
using Xunit;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Diagnostics;

namespace ObdeBex.Tests;

[Collection(PlatformStubCollection.Name)]
public sealed class PlatformDiagnosticsTests(PlatformStubServer server)
{
    private static CancellationToken Bounded() => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task SendDiagnostics_ApprovedInBrowser_UploadsTheRedactedBundleTheServerKeeps()
    {
        var token = await server.IssueTokenAsync();
        // The log file gets a unique temp name and holds the token, an email and a user path, all
        // of which must be absent from the uploaded copy. The finally block deletes it whatever
        // the outcome.
        var log = Path.Combine(Path.GetTempPath(), "obdebex-playback-" + Guid.NewGuid().ToString("N") + ".log");
        File.WriteAllText(log, $"signed in as user@example.test with {token}\nopened C:\\Users\\me\\clip.mp4\n");
        try
        {
            using var service = PlatformTestFactory.CreateService(
                server.Options,
                new AldavelApiClient(server.Options),
                new MemorySecureStore(PlatformTestFactory.SignedInState(token)),
                logPath: () => log);
            await service.InitializeAsync(Bounded(), false);
            var statuses = new List<string>();
            string? sessionId = null;

            var result = await service.SendDiagnosticsAsync(
                "en",
                (session, cancellationToken) =>
                {
                    // The session id is captured so the stored zip can be found under the name the
                    // server gives it: the id plus .zip.
                    sessionId = session.SessionId;
                    return server.ReviewAsync(session.ReviewUri!, "approve", cancellationToken);
                },
                statuses.Add,
                Bounded());

            Assert.Equal("uploaded", result.Status);
            // The status callback must receive exactly pending, approved and uploading, in that
            // order.
            Assert.Equal(new[] { "pending", "approved", "uploading" }, statuses);
            var stored = File.ReadAllBytes(Path.Combine(server.BundleDirectory, sessionId + ".zip"));
            // Sha256 must be the lower-case hex SHA-256 of the exact bytes the server stored, and
            // Size must be their length.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(stored)).ToLowerInvariant(), result.Sha256);
            Assert.Equal(stored.Length, result.Size);
            using var archive = new ZipArchive(new MemoryStream(stored));
            // Entry names are sorted before comparing, so only the set of two entries matters, not
            // their order in the archive.
            Assert.Equal(new[] { "playback.log", "system.txt" }, archive.Entries.Select(entry => entry.FullName).Order());
            using var reader = new StreamReader(archive.GetEntry("playback.log")!.Open());
            var uploadedLog = reader.ReadToEnd();
            Assert.DoesNotContain(token, uploadedLog);
            Assert.DoesNotContain("user@example.test", uploadedLog);
            Assert.DoesNotContain("clip.mp4", uploadedLog);
        }
        finally
        {
            File.Delete(log);
        }
    }

    [Fact]
    public async Task SendDiagnostics_DeniedInBrowser_OrSignedOut_FailsWithTheHandlersCode()
    {
        using (var signedOut = PlatformTestFactory.CreateService(
                   server.Options, new AldavelApiClient(server.Options), new MemorySecureStore()))
        {
            await signedOut.InitializeAsync(Bounded(), false);
            // Without a token the call throws AldavelDiagnosticException with sign_in_required,
            // and the callbacks passed here do nothing.
            var error = await Assert.ThrowsAsync<AldavelDiagnosticException>(() => signedOut.SendDiagnosticsAsync(
                "en", (_, _) => Task.CompletedTask, _ => { }, Bounded()));
            Assert.Equal("sign_in_required", error.ErrorCode);
        }

        using var service = PlatformTestFactory.CreateService(
            server.Options,
            new AldavelApiClient(server.Options),
            new MemorySecureStore(PlatformTestFactory.SignedInState(await server.IssueTokenAsync())));
        await service.InitializeAsync(Bounded(), false);
        var denied = await Assert.ThrowsAsync<AldavelDiagnosticException>(() => service.SendDiagnosticsAsync(
            "ru",
            (session, cancellationToken) => server.ReviewAsync(session.ReviewUri!, "deny", cancellationToken),
            _ => { },
            Bounded()));
        // A denied consent surfaces as diagnostic_denied.
        Assert.Equal("diagnostic_denied", denied.ErrorCode);
    }

    /// <summary>
    /// Rows: a session id that is not a GUID gives diagnostic_not_found, an empty id with no
    /// reviewUri gives invalid_response, and an error body passes its own code, rate_limited,
    /// through.
    /// </summary>
    [Theory]
    [InlineData("{\"sessionId\":\"not-a-guid\",\"expiresIn\":60,\"reviewUri\":\"https://api.example.test/r\"}", "diagnostic_not_found")]
    [InlineData("{\"sessionId\":\"\",\"expiresIn\":60}", "invalid_response")]
    [InlineData("{\"error\":\"rate_limited\"}", "rate_limited")]
    public async Task SendDiagnostics_BadServerAnswers_BecomeDiagnosticExceptions(string sessionJson, string expectedCode)
    {
        // Every POST gets the row's JSON and every other request gets a pending status, so the
        // outcome depends only on how the session answer is handled.
        var handler = new ScriptedHttpHandler(request => request.Method == HttpMethod.Post
            ? ScriptedHttpHandler.Json(HttpStatusCode.OK, sessionJson)
            : ScriptedHttpHandler.Json(HttpStatusCode.OK, "{\"status\":\"pending\"}"));
        using var service = PlatformTestFactory.CreateService(
            server.Options,
            PlatformTestFactory.ScriptedClient(handler),
            new MemorySecureStore(PlatformTestFactory.SignedInState("baro_app_scriptedscriptedscripted")));
        await service.InitializeAsync(Bounded(), false);

        var error = await Assert.ThrowsAsync<AldavelDiagnosticException>(() => service.SendDiagnosticsAsync(
            "en", (_, _) => Task.CompletedTask, _ => { }, Bounded()));

        Assert.Equal(expectedCode, error.ErrorCode);
    }

    [Fact]
    public async Task ConsentService_NoAnswerBeforeTheSessionExpires_ReportsExpired()
    {
        var sessionId = Guid.NewGuid();
        var handler = new ScriptedHttpHandler(request => request.Method == HttpMethod.Post
            ? ScriptedHttpHandler.Json(HttpStatusCode.OK, $"{{\"sessionId\":\"{sessionId:N}\",\"expiresIn\":1,\"reviewUri\":\"https://api.example.test/r\"}}")
            : ScriptedHttpHandler.Json(HttpStatusCode.OK, "{\"status\":\"pending\"}"));
        // The service is built directly with an empty log and a delay that waits 200 ms per poll
        // regardless of the wait it is asked for. Combined with a 1-second session, the expiry is
        // reached while every poll still answers pending.
        var consent = new ConsentDiagnosticService(
            PlatformTestFactory.ScriptedClient(handler),
            new DiagnosticBundleBuilder(() => ""),
            (_, token) => Task.Delay(200, token));

        var error = await Assert.ThrowsAsync<AldavelDiagnosticException>(() => consent.SendAsync(
            "baro_app_scriptedscriptedscripted", "en", (_, _) => Task.CompletedTask, _ => { }, Bounded()));

        Assert.Equal("diagnostic_expired", error.ErrorCode);
        // Every request after the first must target the session path with the id in hyphenated D
        // form, even though the server sent it in N form without hyphens.
        Assert.All(handler.Requests.Skip(1), request => Assert.EndsWith(
            "/api/v1/diagnostics/sessions/" + sessionId.ToString("D"), request.Request.RequestUri!.AbsolutePath));
    }

    [Fact]
    public void Redact_RemovesTokensEmailsPathsAndHashes()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("x"))).ToLowerInvariant();
        // The input holds one example of each kind: an app token, an email, a drive path, a UNC
        // share and a 64-character hex SHA-256 hash.
        var redacted = DiagnosticBundleBuilder.Redact(
            $"token baro_app_abcdefghijklmnop1234 mail a.b@example.test\npath D:\\Videos\\a.mp4\nshare \\\\nas\\v\nhash {hash}");

        // Each match is replaced by its own bracketed tag, while the words and line breaks around
        // it are kept.
        Assert.Equal(
            "token [redacted-token] mail [redacted-email]\npath [redacted-path]\nshare [redacted-path]\nhash [redacted-hash]",
            redacted);
    }
}
