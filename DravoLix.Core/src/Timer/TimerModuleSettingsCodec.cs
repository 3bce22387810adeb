using System.Globalization;

namespace DravoLix.Core.Timer;

/// <summary>
/// The "timer" value of a game profile: the resolution in milliseconds as an invariant number,
/// e.g. "0.5". A value that is not a number, not above zero, or above Windows' default
/// 15.625 ms is rejected.
/// </summary>
public static class TimerModuleSettingsCodec
{
    public const double MaxMs = 15.625;

    public static string Encode(double ms) => ms.ToString("R", CultureInfo.InvariantCulture);

    public static bool TryParse(string? value, out double ms)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out ms)
            && double.IsFinite(ms) && ms > 0 && ms <= MaxMs)
            return true;
        ms = 0;
        return false;
    }
}
