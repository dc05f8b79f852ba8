/*
 * Builds an ordinal key-ID lookup from a JSON key map and a comma-separated revocation list
 * embedded as assembly metadata, then answers key-ID lookups against it. TryCreateFromBuild must
 * return true before the keyring exists to query. Missing or malformed metadata yields false
 * rather than a partly filled keyring.
 */
namespace GlassVideoPlayer.Platform.Updates;

using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;

/// <summary>
/// Loads the release manifest public-key bundle; private signing keys stay off clients.
/// A revoked key ID is never returned as trusted.
/// </summary>
internal sealed class ReleaseKeyring
{
    private readonly IReadOnlyDictionary<string, string> _publicKeys;
    private readonly IReadOnlySet<string> _revokedKeyIds;

    internal ReleaseKeyring(
        IReadOnlyDictionary<string, string> publicKeys,
        IEnumerable<string>? revokedKeyIds = null)
    {
        // Both inputs are copied into new ordinal collections, so later changes to the caller's
        // dictionary don't alter the keyring and key IDs match case-sensitively.
        _publicKeys = new Dictionary<string, string>(
            publicKeys,
            StringComparer.Ordinal);
        _revokedKeyIds = new HashSet<string>(
            revokedKeyIds ?? [],
            StringComparer.Ordinal);
    }

    public bool TryGetPublicKey(
        string keyId,
        out string publicKeySpkiBase64)
    {
        // The out value is set to empty first, so a revoked ID leaves it empty; the revocation
        // check short-circuits before the dictionary lookup.
        publicKeySpkiBase64 = "";
        return !_revokedKeyIds.Contains(keyId) &&
            _publicKeys.TryGetValue(keyId, out publicKeySpkiBase64!);
    }

    public static bool TryCreateFromBuild(
        out ReleaseKeyring keyring)
    {
        keyring = null!;
        var metadata = typeof(ReleaseKeyring).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value,
                StringComparer.Ordinal);
        if (!metadata.TryGetValue(
                "AldavelReleasePublicKeysJson",
                out var publicKeysJson) ||
            string.IsNullOrWhiteSpace(publicKeysJson))
        {
            return false;
        }

        try
        {
            var publicKeys = JsonSerializer.Deserialize<
                Dictionary<string, string>>(publicKeysJson);
            // A null result, an empty map, or any blank key or value rejects the whole bundle.
            if (publicKeys is not { Count: > 0 } ||
                publicKeys.Any(pair =>
                    string.IsNullOrWhiteSpace(pair.Key) ||
                    string.IsNullOrWhiteSpace(pair.Value)))
            {
                return false;
            }

            // Revocations are optional: absent metadata means none, and "k1, k2," splits to k1 and
            // k2 after trimming and dropping empty entries.
            var revokedKeyIds = metadata.TryGetValue(
                "AldavelReleaseRevokedKeyIds",
                out var revokedKeyIdsText)
                ? (revokedKeyIdsText ?? "").Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries)
                : [];
            keyring = new ReleaseKeyring(publicKeys, revokedKeyIds);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
