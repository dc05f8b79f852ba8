/*
 * Checks a signed license certificate against the device and product it is used on. The keyring,
 * loaded from assembly metadata, supplies the Ed25519 public key for the certificate's key id
 * unless that id is revoked. The verifier checks the signature over the payload text, decodes the
 * payload into claims, validates their shape, then matches product, generation and device binding.
 * Any failure yields a Denied result naming the first failing check; success returns the claims
 * with the time the next sync falls due.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Devices;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace GlassVideoPlayer.Platform.Licensing;

internal sealed class LicenseCertificateVerifier : ILicenseVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LicenseKeyring _keyring;

    public LicenseCertificateVerifier(LicenseKeyring keyring) => _keyring = keyring;

    public LicenseVerificationResult Verify(
        AldavelLicenseCertificate certificate,
        string fingerprint,
        string productCode,
        int generation,
        DateTimeOffset? lastSuccessfulSyncAt,
        DateTimeOffset now)
    {
        // Conditions short-circuit in order, so the payload is decoded only after its signature
        // has checked out; any of these failing is reported as CertificateInvalid.
        if (!string.Equals(certificate.Format, "aldavel-license-v1", StringComparison.Ordinal) ||
            !string.Equals(certificate.Algorithm, "Ed25519", StringComparison.Ordinal) ||
            !_keyring.TryGetPublicKey(certificate.KeyId, out var publicKeyBase64) ||
            !VerifySignature(publicKeyBase64, certificate.Payload, certificate.Signature) ||
            !Base64Url.TryDecode(certificate.Payload, out var payloadBytes))
        {
            return LicenseVerificationResult.Denied(LicenseVerificationFailure.CertificateInvalid);
        }

        AldavelLicenseClaims? claims;
        // Web defaults give camelCase, case-insensitive property matching; malformed JSON is
        // treated as an invalid certificate rather than thrown.
        try { claims = JsonSerializer.Deserialize<AldavelLicenseClaims>(payloadBytes, JsonOptions); }
        catch (JsonException) { return LicenseVerificationResult.Denied(LicenseVerificationFailure.CertificateInvalid); }
        if (!HasValidClaims(claims))
        {
            return LicenseVerificationResult.Denied(LicenseVerificationFailure.CertificateInvalid);
        }
        if (!string.Equals(claims!.ProductCode, productCode, StringComparison.Ordinal))
        {
            return LicenseVerificationResult.Denied(LicenseVerificationFailure.ProductMismatch);
        }
        if (claims.Generation != generation)
        {
            return LicenseVerificationResult.Denied(LicenseVerificationFailure.GenerationMismatch);
        }
        // The binding in the claims is compared byte for byte, in fixed time, with one derived
        // from the local fingerprint; an undecodable value on either side counts as a device
        // mismatch.
        if (!Base64Url.TryDecode(claims.DeviceBinding, out var claimed) ||
            !Base64Url.TryDecode(DeviceFingerprint.CreateLicenseBinding(fingerprint), out var expected) ||
            claimed.Length != expected.Length ||
            !CryptographicOperations.FixedTimeEquals(claimed, expected))
        {
            return LicenseVerificationResult.Denied(LicenseVerificationFailure.DeviceMismatch);
        }

        // Example: no prior sync, IssuedAt 10:00 and SyncAfterSeconds 86400 give NextSyncAt 10:00
        // the next day; a check at or after that instant still allows use but sets
        // SyncRecommended.
        var baseline = lastSuccessfulSyncAt ?? claims.IssuedAt;
        var nextSyncAt = baseline.AddSeconds(claims.SyncAfterSeconds);
        return LicenseVerificationResult.Allowed(claims, nextSyncAt, now >= nextSyncAt);
    }

    /// <summary>
    /// The key is standard base64 SPKI DER while the signature is base64url, and the signature
    /// covers the UTF-8 bytes of the payload text as received, not its decoded form. A key that is
    /// not Ed25519, a bad encoding or any thrown exception returns false.
    /// </summary>
    private static bool VerifySignature(string publicKeySpkiBase64, string payload, string signature)
    {
        try
        {
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeySpkiBase64)) is not Ed25519PublicKeyParameters key ||
                !Base64Url.TryDecode(signature, out var signatureBytes))
            {
                return false;
            }
            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            return verifier.VerifySignature(signatureBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null claims object fails the property pattern; an IssuedAt left at its default value is
    /// rejected, which covers the field being absent from the JSON.
    /// </summary>
    private static bool HasValidClaims(AldavelLicenseClaims? claims) => claims is
    {
        Version: 1,
        Generation: > 0,
        MaxDevices: > 0,
        Entitlement: "perpetual",
        LicenseStatus: "active",
        SyncAfterSeconds: > 0
    } && !string.IsNullOrWhiteSpace(claims.CertificateId)
      && !string.IsNullOrWhiteSpace(claims.DeviceBinding)
      && !string.IsNullOrWhiteSpace(claims.DeviceId)
      && !string.IsNullOrWhiteSpace(claims.LicenseNumber)
      && !string.IsNullOrWhiteSpace(claims.ProductCode)
      && claims.IssuedAt != default;
}

internal sealed class AldavelLicenseClaims
{
    public int Version { get; init; }
    public string CertificateId { get; init; } = "";
    public string DeviceBinding { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Entitlement { get; init; } = "";
    public int Generation { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public string LicenseNumber { get; init; } = "";
    public string LicenseStatus { get; init; } = "";
    public int MaxDevices { get; init; }
    public string ProductCode { get; init; } = "";
    public int SyncAfterSeconds { get; init; }
}

/// <summary>
/// Denied carries only the failure reason; Allowed carries the claims and sync timing with no
/// failure.
/// </summary>
internal sealed record LicenseVerificationResult(
    bool IsAllowed,
    LicenseVerificationFailure? Failure,
    AldavelLicenseClaims? Claims,
    DateTimeOffset? NextSyncAt,
    bool SyncRecommended)
{
    public static LicenseVerificationResult Denied(LicenseVerificationFailure failure) =>
        new(false, failure, null, null, false);

    public static LicenseVerificationResult Allowed(
        AldavelLicenseClaims claims,
        DateTimeOffset nextSyncAt,
        bool syncRecommended) => new(true, null, claims, nextSyncAt, syncRecommended);
}

internal sealed class LicenseKeyring
{
    private readonly IReadOnlyDictionary<string, string> _publicKeys;
    private readonly IReadOnlySet<string> _revokedKeyIds;

    internal LicenseKeyring(IReadOnlyDictionary<string, string> publicKeys, IEnumerable<string>? revokedKeyIds = null)
    {
        // Inputs are copied into ordinal, case-sensitive collections, so later changes to the
        // caller's dictionary do not affect lookups.
        _publicKeys = new Dictionary<string, string>(publicKeys, StringComparer.Ordinal);
        _revokedKeyIds = new HashSet<string>(revokedKeyIds ?? [], StringComparer.Ordinal);
    }

    public bool TryGetPublicKey(string keyId, out string publicKeySpkiBase64)
    {
        publicKeySpkiBase64 = "";
        // Revocation is checked first, so a revoked id fails even when its key is still present.
        return !_revokedKeyIds.Contains(keyId) &&
               _publicKeys.TryGetValue(keyId, out publicKeySpkiBase64!);
    }

    /// <summary>
    /// Reads the key set from AssemblyMetadata attributes: a JSON object mapping key ids to base64
    /// public keys, plus an optional comma-separated list of revoked ids. It returns false with no
    /// keyring when that JSON is missing, blank, empty, malformed or has any blank id or key.
    /// </summary>
    public static bool TryCreateFromBuild(out LicenseKeyring? keyring)
    {
        keyring = null;
        var metadata = typeof(LicenseKeyring).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value,
                StringComparer.Ordinal);
        if (!metadata.TryGetValue("AldavelLicensePublicKeysJson", out var json) ||
            string.IsNullOrWhiteSpace(json))
        {
            return false;
        }
        try
        {
            var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (keys is not { Count: > 0 } || keys.Any(pair =>
                    string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)))
            {
                return false;
            }
            // Entries are trimmed and blanks dropped, so " k1, ,k2" yields k1 and k2.
            string[] revokedKeyIds = metadata.TryGetValue("AldavelLicenseRevokedKeyIds", out var revokedValue)
                ? (revokedValue ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                : [];
            keyring = new LicenseKeyring(keys, revokedKeyIds);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
