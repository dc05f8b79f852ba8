/*
 * Converts bytes to and from unpadded URL-safe Base64, with '-' and '_' in place of '+' and '/'.
 * Decoding accepts only ASCII letters, digits, '-' and '_', restores the padding, and returns
 * false instead of throwing.
 */
using System.Linq;

namespace GlassVideoPlayer.Platform.Devices;

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrWhiteSpace(value) || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            return false;
        }

        string base64 = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 6 gets "==" and length 8 gets none, while a remainder
        // of 1 gets three and then fails to decode.
        base64 += new string('=', (4 - (base64.Length % 4)) % 4);
        try
        {
            bytes = Convert.FromBase64String(base64);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
