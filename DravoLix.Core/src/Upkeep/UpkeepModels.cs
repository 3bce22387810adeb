namespace DravoLix.Core.Upkeep;

/// <summary>
/// One row of the local upkeep log: something that happened to this PC (an update, a restored
/// setting, a verdict). Subject is what it happened to — a vendor, an exe, a tweak id or a feed
/// item id; From/To carry versions where there are any.
/// </summary>
public sealed record UpkeepEntry(
    UpkeepEntryKind Kind,
    DateTimeOffset AtUtc,
    string Subject,
    string? From,
    string? To,
    string? Detail);

/// <summary>
/// Short names for the log kinds other features count by.
/// </summary>
public static class UpkeepKind
{
    /// <summary>A setting the watchdog put back.</summary>
    public const UpkeepEntryKind Restore = UpkeepEntryKind.SettingRestored;
}

/// <summary>One line of the monthly report; Detail is an optional second line (a hint or a nudge).</summary>
public sealed record UpkeepReportLine(UpkeepEntryKind Kind, string Text, string? Detail = null);

/// <summary>
/// The monthly upkeep report as composed by <see cref="UpkeepSummary"/>. An empty title means
/// there is nothing to report.
/// </summary>
public sealed record UpkeepReport(
    string Title,
    string Summary,
    IReadOnlyList<UpkeepReportLine> Lines,
    bool ShowUpgradeNudge,
    bool AllClear,
    int RestoredCount,
    int OutstandingCount)
{
    /// <summary>The summary sentence, as the cards and Home show it.</summary>
    public string Headline => Summary;

    /// <summary>Whether the report carries the Pro nudge.</summary>
    public bool OffersPro => ShowUpgradeNudge;

    /// <summary>A quiet month: no setting was reset.</summary>
    public bool IsQuiet => AllClear;

    /// <summary>How many settings were put back this month.</summary>
    public int Restored => RestoredCount;
}

/// <summary>
/// One entry of the News page. Section names the bucket it is shown in
/// (<see cref="NewsBuilder.AttentionSection"/>, <see cref="NewsBuilder.GamesSection"/> or
/// <see cref="NewsBuilder.GeneralSection"/>); Kind is the feed item type ("advisory", "guide",
/// "release") or a local kind ("drift", "impact"). Matched is the "Applies to your PC" badge and Why
/// its sentence.
/// </summary>
public sealed record NewsItem(
    string Id,
    string Section,
    string Kind,
    string Severity,
    string Title,
    string Summary,
    string? Why,
    bool Matched,
    string? GuideUrl,
    string? JobLink);

/// <summary>
/// What the Upkeep surfaces show: the items that need the user, the rest of the news for this PC
/// and its games, this month's report, and how many surfaced items the user has not seen yet.
/// </summary>
public sealed record UpkeepState(
    IReadOnlyList<NewsItem> NeedsAttention,
    IReadOnlyList<NewsItem> ForYourGames,
    UpkeepReport Month,
    int UnreadCount)
{
    /// <summary>Nothing known yet: no items and an empty (untitled) month report.</summary>
    public static UpkeepState Empty { get; } = new(
        Array.Empty<NewsItem>(),
        Array.Empty<NewsItem>(),
        new UpkeepReport(string.Empty, string.Empty, Array.Empty<UpkeepReportLine>(), false, true, 0, 0),
        0);
}

/// <summary>The settings keys of the Upkeep surfaces that are built per month.</summary>
public static class UpkeepPreferenceKeys
{
    /// <summary>Set to 1 once the monthly card of the "yyyy-MM" month was attempted.</summary>
    public static string MonthlyShown(string monthKey) => "upkeep.monthlyShown." + monthKey;
}
