namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// The "N days left" phrasing, shared by the About window and the shell nudge.
/// Left() assumes a still-running trial; a lapsed one renders through the
/// licence service's own copy.
/// </summary>
public static class TrialDaysText
{
    /// <summary>
    /// Shared constant, so callers can compare the result against it rather than against copy.
    /// </summary>
    public const string EndsToday = "ends today";

    /// <summary>
    /// "N days left" with a local-calendar check, so "ends today" can never render
    /// while the same screen says "0 days left" (a launch inside the last hour of
    /// the final day). The counter stays a ceiling of the actual remaining time.
    /// </summary>
    public static string Left(DateTimeOffset endsUtc, DateTimeOffset nowUtc, TimeZoneInfo? zone = null)
    {
        // The default zone is the machine's local zone, so output depends on the host; tests pass
        // a zone.
        zone ??= TimeZoneInfo.Local;
        var remaining = endsUtc - nowUtc;
        // Dates are compared in the given zone, so an end at 23:30 local counts as today even with
        // 23 hours left.
        var endsLocalDate = TimeZoneInfo.ConvertTime(endsUtc, zone).Date;
        var nowLocalDate = TimeZoneInfo.ConvertTime(nowUtc, zone).Date;
        // Inside the final hour, or once the end falls on today's local date, the text reads "ends
        // today" instead of a count.
        if (remaining <= TimeSpan.FromHours(1) || endsLocalDate <= nowLocalDate)
            return EndsToday;
        // Ceiling counts partial days as whole: 1.2 days gives "2 days left". Max keeps a count of
        // at least 1.
        var days = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        return days == 1 ? "1 day left" : $"{days} days left";
    }
}
