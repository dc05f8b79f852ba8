/*
 * Derives stable identifiers by SHA-256 hashing behind fixed prefixes, so the same inputs always
 * give the same output. Create turns a source name and a raw id into a 64-character lowercase hex
 * fingerprint. CreateLicenseBinding hashes such a fingerprint again and returns it as 43-character
 * unpadded Base64Url.
 */
using System.Security.Cryptography;
using System.Text;

namespace GlassVideoPlayer.Platform.Devices;

internal static class DeviceFingerprint
{
    private static readonly byte[] Context = Encoding.UTF8.GetBytes("obdebex-device-v1\0");
    private static readonly byte[] BindingContext = Encoding.UTF8.GetBytes("aldavel-device-binding-v1:");

    public static string Create(string source, ReadOnlySpan<byte> rawId)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Context);
        hash.AppendData(Encoding.UTF8.GetBytes(source));
        hash.AppendData(rawId);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public static string CreateLicenseBinding(string fingerprint)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BindingContext);
        // Because of the trim, whitespace around the fingerprint does not change the binding.
        hash.AppendData(Encoding.UTF8.GetBytes(fingerprint.Trim()));
        return Base64Url.Encode(hash.GetHashAndReset());
    }
}
