namespace DravoLix.Core.Licensing.Trial.Summary;

/// <summary>
/// Which of the at-most-once upkeep notices have been shown for the current
/// trial (see <see cref="TrialNoticePlanner"/>).
/// </summary>
public sealed record TrialNoticeFlags(bool StartShown, bool Day5Shown, bool SummaryShown)
{
    /// <summary>
    /// Tokens are matched exactly after trimming, so " day5 " counts but "Day5" does not; null or
    /// empty input gives all flags false except as summaryShown says.
    /// </summary>
    public static TrialNoticeFlags Parse(string? noticeShown, int summaryShown = 0)
    {
        var tokens = (noticeShown ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new(
            tokens.Contains("start"),
            tokens.Contains("day5"),
            summaryShown != 0);
    }

    /// <summary>
    /// The summary flag is not written here; it travels separately as the integer Parse reads.
    /// Output order is always "start" then "day5", empty when neither is set.
    /// </summary>
    public string FormatNoticeShown() => string.Join(",",
        new[] { StartShown ? "start" : null, Day5Shown ? "day5" : null }
            .Where(p => p is not null));
}

/// <summary>
/// The pure half of the end-of-trial notices; execution (actually showing them) is
/// the executable shell's job.
/// </summary>
public static class TrialNoticePlanner
{
    /// <summary>
    /// Day5 fires once 48 hours or less remain: with ends at 12:00 on day 7, it is due from 12:00
    /// on day 5.
    /// </summary>
    public static readonly TimeSpan Day5Lead = TimeSpan.FromHours(48);

    /// <summary>
    /// The notice to show now, or <see cref="TrialNotice.None"/>. At most one per
    /// invocation; the check order (Day5, Start, Summary) is the precedence.
    /// <paramref name="userIsBusy"/> is an input so the planner (and its tests)
    /// never touch Services themselves.
    /// </summary>
    public static TrialNotice Next(
        TrialStatus status, TrialNoticeFlags shown, DateTimeOffset now, bool userIsBusy)
    {
        // Only the "trial" arm ever gets a notice; holdout and any other arm always get None.
        if (userIsBusy || status.Arm != "trial") return TrialNotice.None;
        switch (status.State)
        {
            // A suspect clock closes the gate, so an active trial with a suspect clock shows
            // nothing until the clock is trusted again.
            case TrialState.Active when status.GateOpen && status.EndsUtc is { } ends:
                // A clock back past the notice times reopens whatever comes next
                // later: these are ordinary time comparisons, never a forward ratchet.
                if (!shown.Day5Shown && ends - now <= Day5Lead)
                    return TrialNotice.Day5;
                // The start notice presumes the user has never seen the Day-5 notice.
                if (!shown.StartShown && !shown.Day5Shown) return TrialNotice.Start;
                return TrialNotice.None;
            // Ended shows the summary regardless of whether the start or Day5 notices were seen.
            case TrialState.Ended when !shown.SummaryShown:
                return TrialNotice.Summary;
            default:
                return TrialNotice.None;
        }
    }
}

/// <summary>
/// The notices that can be shown during a trial, None meaning no notice.
/// </summary>
public enum TrialNotice
{
    None,
    Start,
    Day5,
    Summary,
}
