/*
 * Decides in two stages whether an offered update may be installed. VerifyManifest checks the
 * server response for the expected product, format, algorithm and a key id known to the keyring,
 * plus a valid Ed25519 signature. It then deserializes the signed claims and requires them to be
 * well formed, to equal every field the response repeats, and to fit this product, generation,
 * platform and architecture without being blocked. VerifyArtifactAsync then checks a downloaded
 * file's size, SHA-256 and Authenticode signer against those claims. Local test artifacts skip
 * code signing only when the verifier was built with allowLocalTestArtifacts.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Devices;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace GlassVideoPlayer.Platform.Updates;

internal sealed class ReleaseManifestVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ReleaseKeyring _keyring;
    /// <summary>
    /// When true, claims marked local_test with empty signer fields pass validation, and artifacts
    /// with those claims skip Authenticode.
    /// </summary>
    private readonly bool _allowLocalTestArtifacts;

    public ReleaseManifestVerifier(ReleaseKeyring keyring, bool allowLocalTestArtifacts = false)
    {
        _keyring = keyring;
        _allowLocalTestArtifacts = allowLocalTestArtifacts;
    }

    public ReleaseVerificationResult VerifyManifest(
        AldavelLatestReleaseResult result,
        string productCode,
        int generation,
        string architecture,
        string currentVersion)
    {
        // A response without an update yields NoUpdate rather than Denied, so callers can tell the
        // two apart through UpdateAvailable.
        if (!result.UpdateAvailable || result.Release == null)
            return ReleaseVerificationResult.NoUpdate();

        var release = result.Release;
        var manifest = release.Manifest;
        // The conditions short-circuit left to right, so the signature is verified before the
        // payload is decoded. Every failure here, including an unknown key id, reports
        // manifest_invalid.
        if (!string.Equals(result.ProductCode, productCode, StringComparison.Ordinal) ||
            !string.Equals(manifest.Format, "aldavel-release-manifest-v1", StringComparison.Ordinal) ||
            !string.Equals(manifest.Algorithm, "Ed25519", StringComparison.Ordinal) ||
            !_keyring.TryGetPublicKey(manifest.KeyId, out var publicKeySpki) ||
            !VerifySignature(publicKeySpki, manifest.Payload, manifest.Signature) ||
            !Base64Url.TryDecode(manifest.Payload, out var payloadBytes))
            return ReleaseVerificationResult.Denied("manifest_invalid");

        AldavelReleaseManifestClaims? claims;
        // Only JsonException is caught. A payload of JSON null gives null claims, which
        // HasValidClaims rejects.
        try { claims = JsonSerializer.Deserialize<AldavelReleaseManifestClaims>(payloadBytes, JsonOptions); }
        catch (JsonException) { return ReleaseVerificationResult.Denied("manifest_invalid"); }
        // MatchesResponse ties the unsigned fields of the response to the signed claims, so a
        // response changed after signing is denied.
        if (!HasValidClaims(claims) || !MatchesResponse(claims!, release))
            return ReleaseVerificationResult.Denied("manifest_invalid");
        // The offered version is checked against the block list using the signed version, not the
        // version in the response.
        if (result.BlockedVersions.Contains(claims!.Version, StringComparer.Ordinal))
            return ReleaseVerificationResult.Denied("release_blocked");
        // This checks the signed product code; the earlier check covered only the unsigned field
        // in the response.
        if (!string.Equals(claims.ProductCode, productCode, StringComparison.Ordinal))
            return ReleaseVerificationResult.Denied("product_mismatch");
        if (claims.Generation != generation)
            return ReleaseVerificationResult.Denied("generation_mismatch");
        if (!string.Equals(claims.Platform, "windows", StringComparison.Ordinal) ||
            !string.Equals(claims.Architecture, architecture, StringComparison.Ordinal))
            return ReleaseVerificationResult.Denied("platform_mismatch");
        // If the running version is itself blocked, only a rollback action is accepted. For
        // example, current version 2.1.0 listed in BlockedVersions with Action "update" is denied
        // with rollback_required.
        if (result.BlockedVersions.Contains(currentVersion, StringComparer.Ordinal) &&
            !string.Equals(result.Action, "rollback", StringComparison.Ordinal))
            return ReleaseVerificationResult.Denied("rollback_required");
        return ReleaseVerificationResult.Allowed(claims);
    }

    public async Task<ReleaseVerificationResult> VerifyArtifactAsync(
        string filePath,
        AldavelReleaseManifestClaims claims,
        IAuthenticodeVerifier authenticodeVerifier,
        CancellationToken cancellationToken)
    {
        var file = new FileInfo(filePath);
        // The size check runs before hashing, so a file that cannot match is never read. A missing
        // file reports the same size mismatch.
        if (!file.Exists || file.Length != claims.FileSize)
            return ReleaseVerificationResult.Denied("artifact_size_mismatch");
        await using var stream = new FileStream(
            file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString returns uppercase hex, so the comparison ignores case and accepts
        // claims written in either case.
        if (!string.Equals(Convert.ToHexString(hash), claims.Sha256, StringComparison.OrdinalIgnoreCase))
            return ReleaseVerificationResult.Denied("artifact_checksum_mismatch");
        // Skipping Authenticode needs both the local_test status in the claims and the constructor
        // flag. If either is missing, the file goes through the signature check below.
        if (string.Equals(claims.CodeSigning.Status, "local_test", StringComparison.Ordinal) &&
            _allowLocalTestArtifacts)
            return ReleaseVerificationResult.Allowed(claims);
        var evidence = authenticodeVerifier.Verify(file.FullName);
        // The signer subject must match exactly. Thumbprints are compared after normalization, so
        // separators and letter case do not matter.
        if (!evidence.Verified ||
            !string.Equals(evidence.Subject, claims.CodeSigning.Subject, StringComparison.Ordinal) ||
            !string.Equals(NormalizeThumbprint(evidence.Thumbprint), NormalizeThumbprint(claims.CodeSigning.Thumbprint), StringComparison.Ordinal))
            return ReleaseVerificationResult.Denied("code_signing_invalid");
        return ReleaseVerificationResult.Allowed(claims);
    }

    private static bool VerifySignature(string publicKeySpkiBase64, string payload, string signature)
    {
        // Any parse or verification exception, such as malformed base64, counts as an invalid
        // signature.
        try
        {
            // The key is base64 SubjectPublicKeyInfo. A key of another type casts to null and is
            // rejected.
            var publicKey = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeySpkiBase64))
                as Ed25519PublicKeyParameters;
            if (publicKey == null || !Base64Url.TryDecode(signature, out var signatureBytes)) return false;
            // The signature covers the UTF-8 bytes of the payload string as sent, still
            // base64url-encoded, not the decoded JSON.
            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            return verifier.VerifySignature(signatureBytes);
        }
        catch { return false; }
    }

    /// <summary>
    /// Re-checks the signed format and limits claims to the known channels, platform and
    /// architectures. The SHA-256 must be exactly 64 hex digits, and the artifact path must be
    /// absolute with no "..". Code signing must take one of two forms. It can be verified, with a
    /// subject, a thumbprint of 40 to 64 raw hex digits and a verification time. Or, when local
    /// test artifacts are allowed, it can be local_test with no signer details at all.
    /// </summary>
    private bool HasValidClaims(AldavelReleaseManifestClaims? claims) =>
        claims != null &&
        claims.Format == "aldavel-release-manifest-v1" &&
        claims.Generation > 0 &&
        claims.FileSize > 0 &&
        !string.IsNullOrWhiteSpace(claims.ReleaseId) &&
        !string.IsNullOrWhiteSpace(claims.ProductCode) &&
        !string.IsNullOrWhiteSpace(claims.Version) &&
        claims.Channel is "stable" or "beta" &&
        claims.Platform == "windows" &&
        claims.Architecture is "x64" or "arm64" &&
        claims.Sha256.Length == 64 &&
        claims.Sha256.All(Uri.IsHexDigit) &&
        claims.ArtifactPath.StartsWith("/", StringComparison.Ordinal) &&
        !claims.ArtifactPath.Contains("..", StringComparison.Ordinal) &&
        claims.PublishedAt != default &&
        ((claims.CodeSigning.Status == "verified" &&
          !string.IsNullOrWhiteSpace(claims.CodeSigning.Subject) &&
          claims.CodeSigning.Thumbprint.Length is >= 40 and <= 64 &&
          claims.CodeSigning.Thumbprint.All(Uri.IsHexDigit) &&
          claims.CodeSigning.VerifiedAt != null) ||
         (claims.CodeSigning.Status == "local_test" && _allowLocalTestArtifacts &&
          string.IsNullOrEmpty(claims.CodeSigning.Subject) &&
          string.IsNullOrEmpty(claims.CodeSigning.Thumbprint) &&
          claims.CodeSigning.VerifiedAt == null));

    /// <summary>
    /// Compares every signed field with its unsigned counterpart in the response. The hash
    /// comparison ignores case, and thumbprints are normalized first. The last clause also requires
    /// the response's own signing status to be verified, or local_test when that is allowed.
    /// </summary>
    private bool MatchesResponse(AldavelReleaseManifestClaims claims, AldavelRelease release) =>
        claims.ReleaseId == release.Id &&
        claims.Version == release.Version &&
        claims.Generation == release.Generation &&
        claims.Channel == release.Channel &&
        claims.Platform == release.Platform &&
        claims.Architecture == release.Architecture &&
        claims.FileSize == release.FileSize &&
        string.Equals(claims.Sha256, release.Sha256, StringComparison.OrdinalIgnoreCase) &&
        claims.ArtifactPath == release.ArtifactPath &&
        claims.MinimumWindows == release.MinimumWindows &&
        claims.PublishedAt == release.PublishedAt &&
        claims.Critical == release.Critical &&
        claims.CodeSigning.Status == release.CodeSigning.Status &&
        claims.CodeSigning.Subject == release.CodeSigning.Subject &&
        NormalizeThumbprint(claims.CodeSigning.Thumbprint) == NormalizeThumbprint(release.CodeSigning.Thumbprint) &&
        claims.CodeSigning.VerifiedAt == release.CodeSigning.VerifiedAt &&
        (string.Equals(release.CodeSigning.Status, "verified", StringComparison.Ordinal) ||
         (_allowLocalTestArtifacts && string.Equals(release.CodeSigning.Status, "local_test", StringComparison.Ordinal)));

    /// <summary>
    /// Removes spaces and colons and lowercases the rest; for example, "AB:CD EF" becomes "abcdef".
    /// </summary>
    private static string NormalizeThumbprint(string value) =>
        value.Replace(" ", "", StringComparison.Ordinal).Replace(":", "", StringComparison.Ordinal).ToLowerInvariant();
}

/// <summary>
/// Signed manifest payload. It is read with web defaults, so JSON property names are camelCase and
/// matched case-insensitively.
/// </summary>
internal sealed class AldavelReleaseManifestClaims
{
    public string Format { get; init; } = "";
    public string ReleaseId { get; init; } = "";
    public string ProductCode { get; init; } = "";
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
    public AldavelReleaseManifestCodeSigning CodeSigning { get; init; } = new();
}

internal sealed class AldavelReleaseManifestCodeSigning
{
    /// <summary>
    /// Defaults to verified when the payload omits a status, so the other signing fields must then
    /// pass the verified checks.
    /// </summary>
    public string Status { get; init; } = "verified";
    public string Subject { get; init; } = "";
    public string Thumbprint { get; init; } = "";
    public DateTimeOffset? VerifiedAt { get; init; }
}

/// <summary>
/// The flag pairs separate three outcomes: no update (false, false), a denial (false, true, with
/// ErrorCode) and an approval (true, true, with Claims).
/// </summary>
internal sealed record ReleaseVerificationResult(
    bool IsAllowed,
    bool UpdateAvailable,
    string? ErrorCode,
    AldavelReleaseManifestClaims? Claims)
{
    public static ReleaseVerificationResult NoUpdate() => new(false, false, null, null);
    public static ReleaseVerificationResult Denied(string errorCode) => new(false, true, errorCode, null);
    public static ReleaseVerificationResult Allowed(AldavelReleaseManifestClaims claims) => new(true, true, null, claims);
}

internal sealed record AuthenticodeEvidence(bool Verified, string Subject, string Thumbprint);

/// <summary>
/// Checks a file's embedded Authenticode signature through WinVerifyTrust and, when it passes,
/// reports the signer certificate's subject and thumbprint.
/// </summary>
internal sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    // WinTrust.WINTRUST_ACTION_GENERIC_VERIFY_V2 = {00AAC56B-CD44-11D0-8CC2-00C04FC295EE}
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

    /// <summary>
    /// FilePath holds a copy of the path in COM task memory, which Dispose frees.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WinTrustFileInfo : IDisposable
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(filePath);
            FileHandle = IntPtr.Zero;
            KnownSubject = IntPtr.Zero;
        }

        public void Dispose()
        {
            if (FilePath != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(FilePath);
            FilePath = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The constructor copies the file-info struct into newly allocated unmanaged memory, which
    /// Dispose frees.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WinTrustData : IDisposable
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public string? UrlReference;
        public uint ProviderFlags;
        public uint UiContext;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            UiChoice = 2; // WTD_UI_NONE
            RevocationChecks = 0; // WTD_REVOKE_NONE
            UnionChoice = 1; // WTD_CHOICE_FILE
            FileInfo = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, FileInfo, false);
            StateAction = 0; // WTD_STATEACTION_IGNORE
            StateData = IntPtr.Zero;
            UrlReference = null;
            ProviderFlags = 0x00000100; // WTD_SAFER_FLAG
            UiContext = 0;
        }

        public void Dispose()
        {
            if (FileInfo != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(FileInfo);
            FileInfo = IntPtr.Zero;
        }
    }

    public AuthenticodeEvidence Verify(string filePath)
    {
        // On non-Windows systems, or when the file is missing, the method reports unverified
        // evidence instead of throwing.
        if (!File.Exists(filePath) || !OperatingSystem.IsWindows())
            return new AuthenticodeEvidence(false, "", "");

        var fileInfo = new WinTrustFileInfo(filePath);
        var data = new WinTrustData(fileInfo);
        try
        {
            var actionId = GenericVerifyV2;
            // An hwnd of -1 (INVALID_HANDLE_VALUE) tells WinVerifyTrust not to interact with the
            // user. Any non-zero result means the trust check failed.
            int result = WinVerifyTrust(new IntPtr(-1), ref actionId, ref data);
            if (result != 0)
                return new AuthenticodeEvidence(false, "", "");

            // The signer certificate is read from the file only after the trust check passes. An
            // exception here or above yields unverified evidence.
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(filePath));
            return new AuthenticodeEvidence(true, certificate.Subject, certificate.Thumbprint ?? "");
        }
        catch
        {
            return new AuthenticodeEvidence(false, "", "");
        }
        finally
        {
            // The block behind data.FileInfo holds a copy of fileInfo that shares its path
            // pointer. Each Dispose frees only its own allocation, so the path is freed once,
            // through fileInfo.
            data.Dispose();
            fileInfo.Dispose();
        }
    }
}
