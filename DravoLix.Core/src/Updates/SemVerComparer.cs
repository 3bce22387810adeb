namespace DravoLix.Core.Updates;

/// <summary>
/// Orders suite versions: "major.minor.patch[.build]" compared part by part as numbers (a missing
/// part counts as 0), an optional "-prerelease" sorting before the same release, and "+metadata"
/// ignored. A string that is not such a version is never newer than anything.
/// </summary>
public static class SemVerComparer
{
    /// <summary>True only when <paramref name="candidate"/> is strictly later than <paramref name="current"/>.</summary>
    public static bool IsNewer(string? candidate, string? current) => Compare(candidate, current) > 0;

    /// <summary>-1, 0 or 1; null when either side is not a version.</summary>
    public static int? Compare(string? a, string? b)
    {
        if (!TryParse(a, out var left, out var leftPre) || !TryParse(b, out var right, out var rightPre))
        {
            return null;
        }

        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var x = i < left.Length ? left[i] : 0L;
            var y = i < right.Length ? right[i] : 0L;
            if (x != y) return x < y ? -1 : 1;
        }

        // 1.2.0-beta < 1.2.0: a release outranks its own prereleases.
        if (leftPre is null || rightPre is null)
        {
            return leftPre is null ? (rightPre is null ? 0 : 1) : -1;
        }

        return ComparePrerelease(leftPre, rightPre);
    }

    private static bool TryParse(string? s, out long[] parts, out string[]? prerelease)
    {
        parts = Array.Empty<long>();
        prerelease = null;
        if (string.IsNullOrWhiteSpace(s)) return false;

        var text = s.Trim();
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = text[(dash + 1)..].Split('.');
            text = text[..dash];
            if (prerelease.Any(p => p.Length == 0)) return false;
        }

        var core = text.Split('.');
        if (core.Length is < 1 or > 4) return false;
        parts = new long[core.Length];
        for (var i = 0; i < core.Length; i++)
        {
            // Bounded and ASCII digits only, so the parse cannot overflow.
            if (core[i].Length is 0 or > 9 || !core[i].All(char.IsAsciiDigit)) return false;
            parts[i] = long.Parse(core[i], System.Globalization.CultureInfo.InvariantCulture);
        }

        return true;
    }

    /// <summary>SemVer precedence: numeric identifiers by value and below alphanumeric ones, then the longer list.</summary>
    private static int ComparePrerelease(string[] a, string[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var aNum = a[i].All(char.IsAsciiDigit) && a[i].Length <= 9;
            var bNum = b[i].All(char.IsAsciiDigit) && b[i].Length <= 9;
            int c;
            if (aNum && bNum) c = long.Parse(a[i]).CompareTo(long.Parse(b[i]));
            else if (aNum != bNum) c = aNum ? -1 : 1;
            else c = string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return Math.Sign(c);
        }

        return a.Length.CompareTo(b.Length) switch { < 0 => -1, > 0 => 1, _ => 0 };
    }
}
