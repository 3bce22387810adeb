using System.Globalization;

namespace DravoLix.Core.Stretch;

/// <summary>The "stretch" entry of a game profile's module settings: the resolution as "WxH".</summary>
public static class StretchModuleSettingsCodec
{
    public static string Encode(int width, int height) =>
        string.Create(CultureInfo.InvariantCulture, $"{width}x{height}");

    /// <summary>False for anything that isn't two positive whole numbers joined by 'x'.</summary>
    public static bool TryParse(string? blob, out int width, out int height)
    {
        width = height = 0;
        var parts = (blob ?? string.Empty).Split('x');
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || w <= 0 || h <= 0)
            return false;
        width = w;
        height = h;
        return true;
    }
}
