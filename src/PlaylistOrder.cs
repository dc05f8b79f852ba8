using System.Globalization;

namespace GlassVideoPlayer;

internal enum PlaylistSortMode
{
    Name,
    ModifiedDate,
    Type,
    ExplorerView
}

/// <summary>
/// Natural file-name order as File Explorer shows it: digit runs compare by
/// their numeric value ("a2" before "a10"), text runs without case. Stateless,
/// so one instance serves the playlist sort on any thread.
/// </summary>
internal sealed class NaturalStringComparer : IComparer<string>
{
    public static NaturalStringComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x == null) return -1;
        if (y == null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            int runX = RunLength(x, i);
            int runY = RunLength(y, j);
            ReadOnlySpan<char> partX = x.AsSpan(i, runX);
            ReadOnlySpan<char> partY = y.AsSpan(j, runY);
            i += runX;
            j += runY;

            int result;
            if (char.IsAsciiDigit(partX[0]) && char.IsAsciiDigit(partY[0]))
            {
                ReadOnlySpan<char> digitsX = partX.TrimStart('0');
                ReadOnlySpan<char> digitsY = partY.TrimStart('0');
                result = digitsX.Length != digitsY.Length
                    ? digitsX.Length.CompareTo(digitsY.Length)
                    : digitsX.SequenceCompareTo(digitsY);
            }
            else
            {
                result = CultureInfo.CurrentCulture.CompareInfo.Compare(partX, partY, CompareOptions.IgnoreCase);
            }

            if (result != 0) return Math.Sign(result);
        }

        if (i < x.Length) return 1;
        if (j < y.Length) return -1;

        // Equal under the natural rule ("a01" and "a1", "A" and "a"): keep a stable order.
        int fallback = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        return Math.Sign(fallback != 0 ? fallback : string.CompareOrdinal(x, y));
    }

    private static int RunLength(string value, int start)
    {
        bool digits = char.IsAsciiDigit(value[start]);
        int end = start + 1;
        while (end < value.Length && char.IsAsciiDigit(value[end]) == digits)
            end++;
        return end - start;
    }
}
