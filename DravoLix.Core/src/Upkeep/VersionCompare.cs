using System.Globalization;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Numeric comparison of two dotted decimal version strings, returning
/// -1 / 0 / 1 (a before b / equal / a after b) or null when either side is not
/// a run of dot-separated decimal numbers. Parts compare as numbers, never as
/// fixed-width text, and a missing part counts as 0 ("560.94" sorts before "561.3").
/// </summary>
public static class VersionCompare
{
    public static int? Compare(string? a, string? b)
    {
        if (Parse(a) is not { } left || Parse(b) is not { } right)
            return null;

        // Shorter side is padded with zeros, so "1.0" equals "1" and "560.94" is before "561.3".
        var n = Math.Max(left.Length, right.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < left.Length ? left[i] : 0L;
            var y = i < right.Length ? right[i] : 0L;
            if (x != y) return x < y ? -1 : 1;
        }

        return 0;
    }

    private static long[]? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        var trimmed = s.Trim();
        // Empty segments (from "1..2", a leading or trailing dot) fail the whole parse below.
        var parts = trimmed.Split('.');
        var numbers = new long[parts.Length];

        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            // Bounded and ASCII only, so the long parse below cannot overflow.
            // Real Windows builds and driver versions are far under 18 digits;
            // anything that long is not a version.
            if (p.Length == 0 || p.Length > 18 || !p.All(char.IsAsciiDigit))
                return null;

            numbers[i] = long.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        return numbers;
    }
}
