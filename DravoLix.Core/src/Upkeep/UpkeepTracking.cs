using System.Globalization;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// The one place that knows when this PC started being watched, so the monthly report does not
/// vouch for months in which nothing was watching.
/// </summary>
public static class UpkeepTracking
{
    /// <summary>
    /// When this PC's reporting began.
    ///
    /// A stored stamp that parses and is not in the future wins. Otherwise the start of last month
    /// is used when last month's report was already shown, else <paramref name="now"/>; that value
    /// is stored and returned.
    /// </summary>
    public static DateTimeOffset Since(ISettingsStore settings, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var recorded = settings.GetString("upkeep.trackingSinceUtc");
        // A stamp later than now is ignored and overwritten below.
        if (recorded is not null
            && DateTimeOffset.TryParse(recorded, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stamped)
            && stamped <= now)
        {
            return stamped.ToUniversalTime();
        }

        // If last month's report was already shown, tracking is dated back to that month's start
        // so that month is still vouched for; otherwise it starts now.
        var previous = MonthStartUtc(now).AddMonths(-1);
        var since = settings.GetInt(UpkeepPreferenceKeys.MonthlyShown(MonthKey(previous)), 0) != 0
            ? previous
            : now.ToUniversalTime();
        // Stored in round-trip form so every later call returns this same value.
        settings.SetString("upkeep.trackingSinceUtc", since.ToString("O", CultureInfo.InvariantCulture));
        return since;
    }

    /// <summary>The "yyyy-MM" key of the UTC month holding <paramref name="instant"/>.</summary>
    public static string MonthKey(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>The first instant (UTC) of the month holding <paramref name="instant"/>.</summary>
    public static DateTimeOffset MonthStartUtc(DateTimeOffset instant)
    {
        var utc = instant.UtcDateTime;
        return new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
    }
}
