/*
 * Exercises the update path from manifest to installer. TestReleaseSigner makes a fresh Ed25519
 * key, exposes its public half as a one-entry ReleaseKeyring, and signs release claims into the
 * latest-release shape the client receives. The tests give that keyring to ReleaseManifestVerifier
 * and check for updates against either the shared platform server fixture or a scripted HTTP
 * handler. They then download the artifact, verify its size, checksum and code signing, and assert
 * the error code each refusal carries. In every test the service is initialized before
 * CheckForUpdatesAsync is called.
 */
using Xunit;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlassVideoPlayer;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Devices;
using GlassVideoPlayer.Platform.Updates;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ObdeBex.Tests;

/// <summary>A throwaway release-manifest key made for the test run, and releases signed with it.</summary>
internal sealed class TestReleaseSigner
{
    /// <summary>
    /// Web defaults give camelCase property names, and the signed-update test serializes the whole
    /// latest-release result with the same defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used only for signing; the public half leaves this class solely as the keyring entry.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _privateKey;

    public TestReleaseSigner()
    {
        var generator = new Ed25519KeyPairGenerator();
        // Each instance draws a fresh random key, and xUnit builds a new test class instance per
        // test, so no two tests share a key.
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _privateKey = (Ed25519PrivateKeyParameters)pair.Private;
        // The public key is exported as DER SubjectPublicKeyInfo and stored base64 under the
        // single id release-test-1, so a manifest naming any other key id has no match in this
        // keyring.
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
        Keyring = new ReleaseKeyring(new Dictionary<string, string> { ["release-test-1"] = Convert.ToBase64String(spki) });
    }

    public ReleaseKeyring Keyring { get; }

    /// <summary>
    /// Follows the running process, so the signed claims always name this machine's own
    /// architecture; anything other than Arm64 is reported as x64.
    /// </summary>
    public static string Architecture => RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// Size and lowercase hex SHA-256 come from the given bytes, so a file with different bytes
    /// fails the checksum and claims built from fewer bytes fail the size check. The default
    /// codeSigning gives only a local_test status; any other argument gives a verified status with
    /// subject, thumbprint and time.
    /// </summary>
    public static AldavelReleaseManifestClaims Claims(byte[] artifact, string codeSigning = "local_test") => new()
    {
        Format = "aldavel-release-manifest-v1",
        ReleaseId = "rel-2",
        ProductCode = "obdebex",
        Version = "99.0.0",
        Generation = 1,
        Channel = "stable",
        Platform = "windows",
        Architecture = Architecture,
        FileSize = artifact.Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(artifact)).ToLowerInvariant(),
        ArtifactPath = "/releases/obdebex-99.0.0.msi",
        MinimumWindows = "10.0.19041",
        PublishedAt = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero),
        CodeSigning = codeSigning == "local_test"
            ? new AldavelReleaseManifestCodeSigning { Status = "local_test" }
            : new AldavelReleaseManifestCodeSigning
            {
                Status = "verified",
                Subject = "CN=Aldavel",
                Thumbprint = new string('a', 40),
                VerifiedAt = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero),
            },
    };

    /// <summary>
    /// keyId is written into the manifest, but the signature always uses this instance's key, so
    /// passing an id missing from the keyring yields a correctly signed manifest the verifier
    /// cannot look up.
    /// </summary>
    public AldavelLatestReleaseResult Sign(AldavelReleaseManifestClaims claims, string keyId = "release-test-1")
    {
        // The signature covers the UTF-8 bytes of the base64url text rather than the raw JSON, and
        // that same text is sent as Payload.
        var payload = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(claims, JsonOptions));
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        var bytes = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // Every plain release field is copied from the claims, so the unsigned fields and the
        // signed payload agree unless a test rebuilds the release afterwards.
        return new AldavelLatestReleaseResult
        {
            ProductCode = "obdebex",
            UpdateAvailable = true,
            Action = "update",
            Release = new AldavelRelease
            {
                Id = claims.ReleaseId,
                Version = claims.Version,
                Generation = claims.Generation,
                Channel = claims.Channel,
                Platform = claims.Platform,
                Architecture = claims.Architecture,
                FileSize = claims.FileSize,
                Sha256 = claims.Sha256,
                ArtifactPath = claims.ArtifactPath,
                MinimumWindows = claims.MinimumWindows,
                PublishedAt = claims.PublishedAt,
                Critical = claims.Critical,
                CodeSigning = claims.CodeSigning,
                Manifest = new AldavelLicenseCertificate
                {
                    Format = "aldavel-release-manifest-v1",
                    Algorithm = "Ed25519",
                    KeyId = keyId,
                    Payload = payload,
                    Signature = Base64Url.Encode(signer.GenerateSignature()),
                },
            },
        };
    }
}

/// <summary>
/// The collection attribute shares one PlatformStubServer fixture with the other classes in that
/// collection; tests needing fixed answers use a ScriptedHttpHandler instead.
/// </summary>
[Collection(PlatformStubCollection.Name)]
public sealed class PlatformUpdateTests(PlatformStubServer server)
{
    /// <summary>
    /// Twenty bytes of plain text; the tampered and shortened variants below are measured against
    /// this length.
    /// </summary>
    private static readonly byte[] Artifact = Encoding.UTF8.GetBytes("test installer bytes");
    private readonly TestReleaseSigner _signer = new();

    /// <summary>
    /// Each call makes a new source that cancels after 30 seconds, so a hung call fails the test
    /// instead of stalling the run.
    /// </summary>
    private static CancellationToken Bounded() => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task CheckForUpdates_AgainstTheStandIn_ReportsNoUpdate()
    {
        // Signed in with a token the fixture server issued, so the check gets past the sign-in
        // requirement and reaches the server.
        var store = new MemorySecureStore(PlatformTestFactory.SignedInState(await server.IssueTokenAsync()));
        using var service = PlatformTestFactory.CreateService(
            server.Options,
            new AldavelApiClient(server.Options),
            store,
            new ReleaseManifestVerifier(_signer.Keyring, true));
        await service.InitializeAsync(Bounded(), false);

        var check = await service.CheckForUpdatesAsync("stable", false, Bounded());

        // The fixture reports no update, so no manifest is verified and Claims stays null, while
        // the product code still comes back in the result.
        Assert.False(check.UpdateAvailable);
        Assert.Null(check.Claims);
        Assert.Equal("obdebex", check.Result.ProductCode);
    }

    [Fact]
    public async Task CheckForUpdates_Failures_BecomeUpdateExceptionsTheHandlerShows()
    {
        var token = await server.IssueTokenAsync();
        var verifier = new ReleaseManifestVerifier(_signer.Keyring, true);
        // Builds a fresh service for each case and returns only the error code; all three cases
        // share the beta channel and the true argument.
        async Task<string> CodeOf(AldavelPlatformOptions options, MemorySecureStore store, ReleaseManifestVerifier? releaseVerifier)
        {
            using var service = PlatformTestFactory.CreateService(options, new AldavelApiClient(options), store, releaseVerifier);
            await service.InitializeAsync(Bounded(), false);
            return (await Assert.ThrowsAsync<AldavelUpdateException>(
                () => service.CheckForUpdatesAsync("beta", true, Bounded()))).ErrorCode;
        }

        // Having no release verifier at all is refused with release_keys_not_configured, even
        // though the store holds a signed-in session.
        Assert.Equal("release_keys_not_configured", await CodeOf(
            server.Options, new MemorySecureStore(PlatformTestFactory.SignedInState(token)), null));
        // An empty store holds no session, so the check asks for sign-in.
        Assert.Equal("sign_in_required", await CodeOf(server.Options, new MemorySecureStore(), verifier));
        // Points the client at port 1 on loopback, where no platform server answers, and expects
        // the transport failure to surface as network_unavailable.
        var down = new AldavelPlatformOptions(new Uri("http://127.0.0.1:1/"), "obdebex", 1, true);
        Assert.Equal("network_unavailable", await CodeOf(
            down, new MemorySecureStore(PlatformTestFactory.SignedInState(token)), verifier));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SignedUpdate_CheckedDownloadedAndVerified_OnlyWhenTheInstallerMatches(bool tampered)
    {
        var claims = TestReleaseSigner.Claims(Artifact);
        var latest = JsonSerializer.Serialize(_signer.Sign(claims), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // "bytez" differs from "bytes" only in its last character and keeps all 20 bytes, so the
        // size check passes and only the SHA-256 comparison can catch the change.
        var served = tampered ? Encoding.UTF8.GetBytes("test installer bytez") : Artifact;
        // Requests for the signed artifact path get the served bytes; every other request gets the
        // signed latest-release JSON.
        var handler = new ScriptedHttpHandler(request => request.RequestUri!.AbsolutePath == claims.ArtifactPath
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }
            : ScriptedHttpHandler.Json(HttpStatusCode.OK, latest));
        var options = new AldavelPlatformOptions(new Uri("https://api.example.test/"), "obdebex", 1, true);
        using var service = PlatformTestFactory.CreateService(
            options,
            PlatformTestFactory.ScriptedClient(handler),
            new MemorySecureStore(PlatformTestFactory.SignedInState("baro_app_scriptedscriptedscripted")),
            new ReleaseManifestVerifier(_signer.Keyring, true));
        await service.InitializeAsync(Bounded(), false);

        var check = await service.CheckForUpdatesAsync("stable", false, Bounded());
        Assert.True(check.UpdateAvailable);
        Assert.Equal("99.0.0", check.Claims!.Version);
        // The first request the handler saw carries the install id as a query parameter.
        Assert.Contains("installId=rollout-1", handler.Requests[0].Request.RequestUri!.Query);

        if (tampered)
        {
            // Tampered bytes end in artifact_checksum_mismatch rather than a size error.
            var error = await Assert.ThrowsAsync<AldavelUpdateException>(() => service.DownloadAndVerifyUpdateAsync(check, Bounded()));
            Assert.Equal("artifact_checksum_mismatch", error.ErrorCode);
            return;
        }
        var verified = await service.DownloadAndVerifyUpdateAsync(check, Bounded());
        // The untampered download comes back as a file path whose bytes equal the original
        // artifact.
        Assert.Equal(Artifact, File.ReadAllBytes(verified.FilePath));
        Assert.Equal("local_test", verified.Claims.CodeSigning.Status);
        // Deletes the directory two levels above the verified file, taking the download's folder
        // with it.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(verified.FilePath))!, true);
    }

    [Theory]
    [InlineData("unknown_key", "manifest_invalid")]
    [InlineData("field_differs_from_signed_claims", "manifest_invalid")]
    [InlineData("local_test_not_allowed", "manifest_invalid")]
    [InlineData("release_blocked", "release_blocked")]
    [InlineData("current_version_blocked", "rollback_required")]
    [InlineData("other_architecture", "platform_mismatch")]
    public void VerifyManifest_RefusesWhatTheSignedClaimsDoNotAllow(string change, string expectedCode)
    {
        // Signing under release-other leaves the signature valid but puts a key id into the
        // manifest that the keyring does not hold.
        var result = _signer.Sign(TestReleaseSigner.Claims(Artifact), change == "unknown_key" ? "release-other" : "release-test-1");
        var architecture = TestReleaseSigner.Architecture;
        switch (change)
        {
            // The plain release says 99.0.1 while the signed manifest, copied intact, still says
            // 99.0.0.
            case "field_differs_from_signed_claims":
                result = new AldavelLatestReleaseResult
                {
                    ProductCode = result.ProductCode,
                    UpdateAvailable = true,
                    Release = new AldavelRelease
                    {
                        Id = result.Release!.Id, Version = "99.0.1", Generation = 1, Channel = "stable",
                        Platform = "windows", Architecture = architecture, FileSize = result.Release.FileSize,
                        Sha256 = result.Release.Sha256, ArtifactPath = result.Release.ArtifactPath,
                        MinimumWindows = result.Release.MinimumWindows, PublishedAt = result.Release.PublishedAt,
                        CodeSigning = result.Release.CodeSigning, Manifest = result.Release.Manifest,
                    },
                };
                break;
            case "release_blocked":
                // The release's own version is on the blocked list.
                result = new AldavelLatestReleaseResult { ProductCode = "obdebex", UpdateAvailable = true, Release = result.Release, BlockedVersions = ["99.0.0"] };
                break;
            case "current_version_blocked":
                // Blocking the running app version while the action is update yields
                // rollback_required instead of the plain block code.
                result = new AldavelLatestReleaseResult { ProductCode = "obdebex", UpdateAvailable = true, Release = result.Release, Action = "update", BlockedVersions = [AldavelAppVersion.Current] };
                break;
            case "other_architecture":
                // The claims stay signed for this machine's architecture, while verification is
                // asked about the other one.
                architecture = architecture == "x64" ? "arm64" : "x64";
                break;
        }
        // Only the local_test_not_allowed row builds a verifier that refuses local_test code
        // signing, which these claims carry.
        var verifier = new ReleaseManifestVerifier(_signer.Keyring, change != "local_test_not_allowed");

        // Product obdebex and generation 1 match the signed claims, so each row fails only on its
        // own change.
        var verification = verifier.VerifyManifest(result, "obdebex", 1, architecture, AldavelAppVersion.Current);

        Assert.False(verification.IsAllowed);
        Assert.Equal(expectedCode, verification.ErrorCode);
    }

    [Fact]
    public async Task VerifyArtifact_RefusesWrongSizeAndAnUnverifiedWindowsSignature()
    {
        // A unique temp file holding the 20 plain-text artifact bytes, which carry no Authenticode
        // signature.
        var path = Path.Combine(Path.GetTempPath(), "obdebex-artifact-" + Guid.NewGuid().ToString("N") + ".msi");
        File.WriteAllBytes(path, Artifact);
        try
        {
            var verifier = new ReleaseManifestVerifier(_signer.Keyring, true);
            // Claims built from the first 19 bytes expect a size one smaller than the file.
            var shorter = TestReleaseSigner.Claims(Artifact[..^1]);
            Assert.Equal("artifact_size_mismatch", (await verifier.VerifyArtifactAsync(
                path, shorter, new WindowsAuthenticodeVerifier(), Bounded())).ErrorCode);
            // Claims demanding a verified signature fail, because the plain-text file has none.
            var verified = TestReleaseSigner.Claims(Artifact, "verified");
            Assert.Equal("code_signing_invalid", (await verifier.VerifyArtifactAsync(
                path, verified, new WindowsAuthenticodeVerifier(), Bounded())).ErrorCode);
            // With local_test disallowed, even claims that only declare local_test fail the
            // code-signing step.
            var withoutLocalTest = new ReleaseManifestVerifier(_signer.Keyring, false);
            Assert.Equal("code_signing_invalid", (await withoutLocalTest.VerifyArtifactAsync(
                path, TestReleaseSigner.Claims(Artifact), new WindowsAuthenticodeVerifier(), Bounded())).ErrorCode);
        }
        finally
        {
            // Runs even when an assertion above fails, so no temp file is left behind.
            File.Delete(path);
        }
    }
}
