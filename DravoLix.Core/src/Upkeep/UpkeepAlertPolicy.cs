namespace DravoLix.Core.Upkeep;

/// <summary>
/// When an Upkeep card may interrupt the user: which news item may pop up as an alert, which
/// month the monthly card reports on, and how long a card waits for a busy user. Pure: every
/// input, the time included, is passed in.
/// </summary>
public static class UpkeepAlertPolicy
{
    /// <summary>At most one alert card in this span.</summary>
    public static readonly TimeSpan MinAlertGap = TimeSpan.FromHours(24);

    /// <summary>At most <see cref="MaxAlertsPerWeek"/> alert cards in a rolling week.</summary>
    public const int MaxAlertsPerWeek = 3;

    /// <summary>A card held for a busy user is dropped once it has waited this long.</summary>
    public static readonly TimeSpan MaxDeferral = TimeSpan.FromHours(4);

    /// <summary>
    /// Whether <paramref name="item"/> may be shown as an alert card now. The user's switch and the
    /// feed's own switch must both be on; an item alerts once ever; a critical item may alert for
    /// everyone, a warning only with Pro; and alerts are spaced by <see cref="MinAlertGap"/> and
    /// <see cref="MaxAlertsPerWeek"/>. A feed advisory alerts only when it applies to this PC.
    /// </summary>
    public static bool CanAlert(
        NewsItem item,
        bool isPro,
        bool feedAlertsEnabled,
        bool userAlertsEnabled,
        IReadOnlyList<DateTimeOffset> recentAlertsUtc,
        ISet<string> alreadyAlerted,
        DateTimeOffset now)
    {
        if (item is null || !feedAlertsEnabled || !userAlertsEnabled) return false;
        if (alreadyAlerted.Contains(item.Id)) return false;
        if (item.Kind == "advisory" && !item.Matched) return false;

        var severe = string.Equals(item.Severity, "critical", StringComparison.OrdinalIgnoreCase)
                     || (isPro && string.Equals(item.Severity, "warning", StringComparison.OrdinalIgnoreCase));
        if (!severe) return false;

        var times = recentAlertsUtc ?? Array.Empty<DateTimeOffset>();
        if (times.Any(t => now - t < MinAlertGap)) return false;
        return times.Count(t => now - t < TimeSpan.FromDays(7)) < MaxAlertsPerWeek;
    }

    /// <summary>
    /// The month (its first instant, UTC) the monthly card reports on: the month before
    /// <paramref name="now"/>'s. Null when this month's card was already attempted, or when
    /// tracking began after that month ended, so there is nothing watched to report.
    /// </summary>
    public static DateTimeOffset? MonthlyCardReportMonth(DateTimeOffset trackingSinceUtc, bool shownThisMonth, DateTimeOffset now)
    {
        if (shownThisMonth) return null;
        var thisMonth = UpkeepTracking.MonthStartUtc(now);
        if (trackingSinceUtc >= thisMonth) return null;
        return thisMonth.AddMonths(-1);
    }

    /// <summary>
    /// "show" when the user is free, "wait" while busy for less than <see cref="MaxDeferral"/>
    /// since the first attempt, "drop" after that.
    /// </summary>
    public static string Defer(bool userIsBusy, DateTimeOffset firstAttemptUtc, DateTimeOffset now)
    {
        if (!userIsBusy) return "show";
        return now - firstAttemptUtc < MaxDeferral ? "wait" : "drop";
    }
}
