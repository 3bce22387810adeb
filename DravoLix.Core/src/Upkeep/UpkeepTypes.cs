/*
 * Types for the upkeep feature: enums for report entry kinds, detected machine change kinds and
 * impact verdicts, and readers for the Windows build, GPU driver state and game versions.
 * IGameVersionSource supplies raw Steam and Epic install data plus file versions. IUpkeepService
 * exposes the current state, raises StateChanged, refreshes on a named trigger, dismisses items
 * and builds monthly reports. IUpkeepWatchdogBridge runs the watchdog on demand and returns its
 * recent events and outstanding drift records.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Watchdog;

namespace DravoLix.Core.Upkeep;

public enum UpkeepEntryKind
{
    SettingRestored,
    SettingOutstanding,
    SettingGaveUp,
    WindowsUpdated,
    DriverChanged,
    GameUpdated,
    TimerHeld,
    StretchApplied,
    DriverVerdict,
    AdvisoryMatched,
    AdvisoryActed,
    // Report line kinds the session card styles (a new item, a fix, a change).
    New,
    Fixed,
    Changed,
}

public enum MachineChangeKind
{
    WindowsUpdated,
    GpuDriverChanged,
    GameUpdated,
    GpuAdded,
    GpuRemoved,
}

/// <summary>
/// NotEnoughData and Confounded stand beside Better, Worse and NoDetectableChange, so a verdict can
/// be withheld instead of being forced into one of those three outcomes.
/// </summary>
public enum ImpactVerdict
{
    Better,
    Worse,
    NoDetectableChange,
    NotEnoughData,
    Confounded,
}

public interface IWindowsBuildReader
{
    WindowsBuild Read();
}

public interface IGpuDriverReader
{
    IReadOnlyList<GpuDriverState> Read();
}

public interface IGameVersionReader
{
    /// <summary>
    /// The caller passes in the current time, so the reader does not read the clock itself.
    /// </summary>
    IReadOnlyList<GameVersionState> Read(IReadOnlyList<CatalogGame> games, DateTimeOffset now);
}

public interface IGameVersionSource
{
    /// <summary>
    /// Steam gives the app id, its install root and build id; Epic the install root and version.
    /// </summary>
    IReadOnlyList<(int AppId, string InstallPath, string? BuildId)> SteamApps();
    IReadOnlyList<(string InstallPath, string? Version)> EpicApps();
    /// <summary>
    /// The result is nullable, like BuildId and Version above, so callers must handle a missing
    /// version.
    /// </summary>
    string? FileVersion(string exePath);
}

public interface IUpkeepService
{
    UpkeepState Current { get; }

    event Action<UpkeepState> StateChanged;

    Task RefreshAsync(string trigger, CancellationToken ct);
    /// <summary>
    /// The notRelevant flag separates two kinds of dismissal for the same item id.
    /// </summary>
    void Dismiss(string id, bool notRelevant);
    void MarkSeen();
    UpkeepReport ReportFor(DateTimeOffset monthStartUtc);

    bool FeedAlertsEnabled { get; }

    IReadOnlyList<NewsItem> AlertCandidates();
}

public interface IUpkeepWatchdogBridge
{
    Task<string> RunNowAsync(CancellationToken ct);
    Task<IReadOnlyList<WatchdogEvent>> CollectRecentAsync(CancellationToken ct);
    Task<IReadOnlyList<WatchdogDriftRecord>> OutstandingAsync(CancellationToken ct);
}

public static class UpkeepTelemetryEvents
{
    public const string ChangeDetected = "upkeep_change_detected";
    public const string WatchdogRunNow = "upkeep_watchdog_run_now";
    public const string ReportShown = "upkeep_report_shown";
    public const string ReportOpened = "upkeep_report_opened";
    public const string FeedFetched = "upkeep_feed_fetched";
    public const string ItemShown = "upkeep_item_shown";
    public const string ItemAction = "upkeep_item_action";
    public const string AlertShown = "upkeep_alert_shown";
    public const string AlertDismissed = "upkeep_alert_dismissed";
    public const string AlertsToggled = "upkeep_alerts_toggled";
    public const string DriverVerdict = "upkeep_driver_verdict";
}
