namespace DravoLix.Core.Watchdog;

/// <summary>Watchdog report recording detected tweak drift.</summary>
/// <param name="LastRunUtc">UTC timestamp of the last run.</param>
/// <param name="Drifted">Drift records.</param>
/// <param name="Recent">Recent drift events.</param>
public sealed record WatchdogReportSnapshot(
    DateTimeOffset? LastRunUtc,
    IReadOnlyList<WatchdogDriftRecord> Drifted,
    IReadOnlyList<WatchdogEvent>? Recent = null);
