using System.Globalization;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// The monthly upkeep report's copy, composed as a PURE function: the log and plain values in, a
/// <see cref="UpkeepReport"/> out. No registry, no clock, no file.
/// </summary>
public static class UpkeepSummary
{
    /// <summary>At most this many driver lines — a month that replaced every driver should not
    /// drown the report in updater noise.</summary>
    private const int MaxDriverLines = 3;

    /// <summary>How many names a line lists before it falls back to a count.</summary>
    private const int MaxNamesListed = 5;

    /// <summary>
    /// Builds the report for the calendar month beginning at <paramref name="monthStartUtc"/>
    /// (UTC). <paramref name="tweakName"/> resolves a restored setting's stable ID to the name a
    /// reader knows it by.
    /// </summary>
    /// <remarks>
    /// Entries are reconciled against the NEWEST restore: a setting whose last entry this month is
    /// its restore no longer counts as outstanding, while one reported again after that restore
    /// still does. The log is not edited to say so; the verdict is computed here.
    /// </remarks>
    public static UpkeepReport For(
        IReadOnlyList<UpkeepEntry> log,
        DateTimeOffset monthStartUtc,
        bool isPro,
        Func<string, string?> tweakName,
        CultureInfo? culture = null,
        DateTimeOffset? trackedFromUtc = null)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(tweakName);
        // Every sentence below is English, so the default culture is en-US too; a caller's culture
        // only changes how numbers and month names are formatted.
        var c = culture ?? CultureInfo.GetCultureInfo("en-US");
        // Exclusive end: a month starting 1 March runs up to but not including 1 April, whatever
        // the month's length.
        var monthEnd = monthStartUtc.AddMonths(1);

        // Null entries are dropped, and the window is half-open, so an entry stamped exactly at
        // monthEnd belongs to the next month. Sorting makes [0] the earliest and [^1] the latest
        // entry of every kind below.
        var month = log.Where(e => e is not null && e.AtUtc >= monthStartUtc && e.AtUtc < monthEnd)
                       .OrderBy(e => e.AtUtc).ToList();

        var lines = new List<UpkeepReportLine>();

        // 1) Windows updates.
        var windowsUpdates = Of(month, UpkeepEntryKind.WindowsUpdated);
        if (windowsUpdates.Count > 0)
        {
            var times = windowsUpdates.Count switch { 1 => "once", 2 => "twice", _ => string.Format(c, "{0} times", windowsUpdates.Count) };
            // The span runs from the first update's From to the last one's To: updates 100 → 101
            // and 101 → 105 read "build 100 → 105". If either end is blank, the build part is left
            // out.
            var first = windowsUpdates[0].From;
            var last = windowsUpdates[^1].To;
            var build = !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(last)
                ? $" (build {first} → {last})"
                : string.Empty;
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.WindowsUpdated, $"Windows updated {times}{build}."));
        }

        // 2) Driver replacements, at most MaxDriverLines of them.
        foreach (var e in Of(month, UpkeepEntryKind.DriverChanged).Take(MaxDriverLines))
        {
            var build = !string.IsNullOrWhiteSpace(e.From) && !string.IsNullOrWhiteSpace(e.To)
                ? $": {e.From} → {e.To}"
                : string.Empty;
            // An unrecognised vendor is shown exactly as logged, untrimmed.
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.DriverChanged, $"{VendorName(e.Subject)} driver changed{build}."));
        }

        // 3) Settings the watchdog put back, and settings that are still off.
        var restored = Of(month, UpkeepEntryKind.SettingRestored);
        // Newest restore time per setting ID, compared ordinally like every ID grouping here.
        var lastRestore = restored.GroupBy(e => e.Subject, StringComparer.Ordinal)
                                  .ToDictionary(g => g.Key, g => g.Max(e => e.AtUtc), StringComparer.Ordinal);
        // Each restored setting once, in order of its first restore this month.
        var restoredIds = restored.Select(e => e.Subject).Distinct(StringComparer.Ordinal).ToList();
        // A setting is outstanding when it was never restored this month or its newest entry is
        // later than its newest restore. Reported on the 3rd and restored on the 5th: not
        // outstanding. Restored on the 5th and reported again on the 9th: outstanding, and listed
        // as restored as well. An entry at the same instant as the restore does not count.
        var outstanding = month
            .Where(e => e.Kind is UpkeepEntryKind.SettingOutstanding or UpkeepEntryKind.SettingRestored)
            .GroupBy(e => e.Subject, StringComparer.Ordinal)
            .Where(g => !lastRestore.TryGetValue(g.Key, out var r) || r < g.Max(e => e.AtUtc))
            .Select(g => g.Key)
            .ToList();

        if (restoredIds.Count > 0)
        {
            var names = NameList(restoredIds.Select(tweakName), c);
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.SettingRestored,
                string.Format(c, "DravoLix put back {0} Windows reset: {1}.", Settings(restoredIds.Count, c), names)));
        }
        if (outstanding.Count > 0)
        {
            var verb = outstanding.Count == 1 ? "was reset and is still off" : "were reset and are still off";
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.SettingOutstanding,
                string.Format(c, "{0} {1}: {2}.", Settings(outstanding.Count, c), verb, NameList(outstanding.Select(tweakName), c)),
                isPro ? "Open DravoLix to fix them." : "Pro puts these back automatically."));
        }

        // 4) Games that were updated, named once each.
        var games = Of(month, UpkeepEntryKind.GameUpdated)
            .Select(e => StripExe(e.Subject))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Names are compared case-insensitively after ".exe" is stripped, so "Game.exe" and "game"
        // count once and the first spelling seen is kept.
        if (games.Count > 0)
        {
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.GameUpdated,
                string.Format(c, "{0} {1} updated: {2}.", games.Count, games.Count == 1 ? "game" : "games", NameList(games, c))));
        }

        // 5) Driver verdicts: the log's own sentence, shown as it was written.
        foreach (var e in Of(month, UpkeepEntryKind.DriverVerdict))
        {
            // Blank verdicts are skipped rather than shown as empty lines.
            if (string.IsNullOrWhiteSpace(e.Detail)) continue;
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.DriverVerdict, e.Detail!));
        }

        // 6) Sessions in which the timer resolution held or the stretched resolution was applied.
        //    Months without any show nothing here.
        var timers = Of(month, UpkeepEntryKind.TimerHeld).Count;
        if (timers > 0)
        {
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.TimerHeld,
                string.Format(c, "Timer resolution held in {0}.", Sessions(timers, c))));
        }
        var stretches = Of(month, UpkeepEntryKind.StretchApplied).Count;
        if (stretches > 0)
        {
            lines.Add(new UpkeepReportLine(UpkeepEntryKind.StretchApplied,
                string.Format(c, "Stretched resolution applied in {0}.", Sessions(stretches, c))));
        }

        var monthName = c.DateTimeFormat.GetMonthName(monthStartUtc.Month);

        // "since <month> <day>" only when tracking began inside this month; otherwise the month is
        // named as a whole.
        string period;
        // Strictly after the month start: tracking that began at the month's first instant covers
        // the whole month, so the plain month name is used.
        if (trackedFromUtc is { } tracked && tracked.ToUniversalTime() is var t && t > monthStartUtc && t < monthEnd)
            period = string.Format(c, "since {0} {1}", c.DateTimeFormat.GetMonthName(t.Month), t.Day);
        else
            period = "in " + monthName;

        // The first match wins: restored settings, then outstanding ones, then Windows updates;
        // "wasn't watching" is said only when the month has none of these.
        string summary;
        if (restoredIds.Count > 0)
            summary = string.Format(c, "DravoLix put back {0} Windows reset.", Settings(restoredIds.Count, c));
        else if (outstanding.Count > 0)
            summary = string.Format(c, "{0} {1} attention.", Settings(outstanding.Count, c), outstanding.Count == 1 ? "needs" : "need");
        else if (windowsUpdates.Count > 0)
            summary = string.Format(c, "Nothing reset {0}. Your settings held through {1} Windows {2}.", period, windowsUpdates.Count, windowsUpdates.Count == 1 ? "update" : "updates");
        else if (trackedFromUtc is { } stamp && stamp.ToUniversalTime() >= monthEnd)
            // Tracking began after this month ended: say so rather than vouch for it.
            summary = string.Format(c, "DravoLix wasn't watching this PC yet in {0}.", monthName);
        else
            summary = string.Format(c, "Nothing reset {0}. The watchdog checked your settings.", period);

        // AllClear looks only at settings, so updates, drivers and games never spoil it. The
        // upgrade nudge shows only to non-Pro users with something outstanding.
        return new UpkeepReport(
            Title: monthName + " on your PC",
            Summary: summary,
            Lines: lines,
            ShowUpgradeNudge: !isPro && outstanding.Count > 0,
            AllClear: restoredIds.Count == 0 && outstanding.Count == 0,
            RestoredCount: restoredIds.Count,
            OutstandingCount: outstanding.Count);
    }

    /// <summary>The month's entries of one kind, in time order.</summary>
    private static List<UpkeepEntry> Of(List<UpkeepEntry> month, UpkeepEntryKind kind) =>
        month.Where(e => e.Kind == kind).ToList();

    /// <summary>"3 settings" — the unit is its own, not interpolated into every call site.</summary>
    private static string Settings(int n, CultureInfo c) =>
        string.Format(c, "{0} {1}", n, n == 1 ? "setting" : "settings");

    /// <summary>"2 game sessions".</summary>
    private static string Sessions(int n, CultureInfo c) =>
        string.Format(c, "{0} game {1}", n, n == 1 ? "session" : "sessions");

    /// <summary>
    /// A short "a, b, c" list that will not run off the end of the panel: past
    /// <see cref="MaxNamesListed"/> it counts the rest instead.
    /// </summary>
    private static string NameList(IEnumerable<string> names, CultureInfo c)
    {
        var all = names.ToList();
        // Seven names read "a, b, c, d, e and 2 more"; no names give an empty string.
        var shown = string.Join(", ", all.Take(MaxNamesListed));
        return all.Count > MaxNamesListed
            ? string.Format(c, "{0} and {1} more", shown, all.Count - MaxNamesListed)
            : shown;
    }

    /// <summary>The process name without its extension — game names are being read, not files.</summary>
    private static string StripExe(string exe) =>
        exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;

    /// <summary>
    /// The vendor a driver line is ABOUT, in its usual spelling ("amd" reads as "AMD"). Anything
    /// not recognised is shown as it was logged.
    /// </summary>
    private static string VendorName(string vendor) => vendor.Trim().ToLowerInvariant() switch
    {
        "nvidia" => "NVIDIA",
        "amd" => "AMD",
        "intel" => "Intel",
        _ => vendor
    };

}
