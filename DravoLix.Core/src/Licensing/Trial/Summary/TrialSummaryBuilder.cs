using System.Globalization;
using DravoLix.Core.Sessions;
using DravoLix.Core.Upkeep;

namespace DravoLix.Core.Licensing.Trial.Summary;

/// <summary>What Pro did during the trial, counted only inside the trial window.</summary>
public sealed record TrialActivityCounts(int Restored, int Launches, int Alerts)
{
    public static TrialActivityCounts Zero { get; } = new(0, 0, 0);

    /// <summary>
    /// Uses &lt;= so negative counts are treated as nothing to report.
    /// </summary>
    public bool IsEmpty => Restored <= 0 && Launches <= 0 && Alerts <= 0;
}

/// <summary>Plain text only.</summary>
public sealed record TrialSummaryText(
    string Title, IReadOnlyList<string> Lines, string Footer, bool IsEmpty);

/// <summary>Counts the trial's activity and builds the end-of-trial summary text.</summary>
public static class TrialSummaryBuilder
{
    public const string Title = "Your Pro week is over";

    public const string ZeroLine =
        "Nothing needed doing this week: no settings were reset and no per-game profile was used." +
        " Pro earns its keep after a Windows or driver update.";

    public const string Footer =
        "Your applied tweaks and profiles are kept. Extra profiles stay locked until Pro.";

    /// <summary>
    /// Counts the trial window from existing logs: a restore is an
    /// <see cref="UpkeepEntryKind.SettingRestored"/> entry inside the inclusive window, a
    /// switched launch is a session with a stretch, an alert is a two-field record
    /// in the alert ring.
    /// </summary>
    public static TrialActivityCounts Count(
        IReadOnlyList<UpkeepEntry>? upkeepLog,
        IReadOnlyList<GameSessionRecord>? sessions,
        string? alertLog,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // Both window ends are inclusive; null logs count as zero rather than throwing.
        var restored = (upkeepLog ?? Array.Empty<UpkeepEntry>())
            .Count(e => e.Kind == UpkeepEntryKind.SettingRestored && e.AtUtc >= from && e.AtUtc <= to);
        // A session without a stretch is not a switched launch, even inside the window.
        var launches = (sessions ?? Array.Empty<GameSessionRecord>())
            .Count(s => s.StartedUtc >= from && s.StartedUtc <= to && s.Stretch is not null);
        var alerts = ParseAlertTimes(alertLog).Count(t => t >= from && t <= to);
        return new(restored, launches, alerts);
    }

    public static TrialSummaryText Build(TrialActivityCounts counts)
    {
        var lines = new List<string>();
        // Line order is fixed: restores, launches, alerts; zero counts add no line.
        if (counts.Restored > 0) lines.Add($"DravoLix put back {counts.Restored} settings Windows had reset.");
        if (counts.Launches > 0) lines.Add($"Switched your resolution for {counts.Launches} game launches.");
        if (counts.Alerts > 0) lines.Add($"Showed {counts.Alerts} alerts that matched your PC.");
        // With no lines the zero wording replaces them and IsEmpty is set, so callers can tell a
        // quiet trial from one with activity.
        if (lines.Count == 0) return new(Title, new[] { ZeroLine }, Footer, IsEmpty: true);
        return new(Title, lines, Footer, IsEmpty: false);
    }

    /// <summary>Comma-separated non-zero counts, or the zero wording.</summary>
    public static string CountsPhrase(TrialActivityCounts counts)
    {
        var parts = new List<string>();
        if (counts.Restored > 0) parts.Add($"{counts.Restored} settings put back");
        if (counts.Launches > 0) parts.Add($"{counts.Launches} game launches switched");
        if (counts.Alerts > 0) parts.Add($"{counts.Alerts} alerts shown");
        // Example: counts (3, 0, 2) give "3 settings put back, 2 alerts shown".
        return parts.Count > 0 ? string.Join(", ", parts) : "nothing has needed doing yet";
    }

    /// <summary>The alert ring's "name|round-trip-utc" records, malformed entries skipped.</summary>
    private static IEnumerable<DateTimeOffset> ParseAlertTimes(string? log)
    {
        if (string.IsNullOrWhiteSpace(log)) yield break;
        foreach (var entry in log.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The last '|' is used so a name containing '|' still leaves the time as the final
            // field.
            var sep = entry.LastIndexOf('|');
            // A missing separator or an empty name (separator first) skips the record.
            if (sep <= 0) continue;
            // RoundtripKind keeps the offset or UTC kind written in the record; unparseable times
            // are skipped silently.
            if (DateTimeOffset.TryParse(
                    entry[(sep + 1)..],
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var at))
            {
                yield return at;
            }
        }
    }
}
