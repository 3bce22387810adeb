namespace DravoLix.Core.Upkeep;

/// <summary>
/// One game's verdict for one change. Session counts are kept for every verdict, including those
/// where the averages are null.
/// </summary>
public sealed record GameImpact(
    string ExeName,
    ImpactVerdict Verdict,
    // Average 1% lows (fps) either side; null when not measurable.
    double? BeforeLows,
    double? AfterLows,
    int BeforeSessions,
    int AfterSessions,
    // For Confounded: which other change overlapped the window.
    string? ConfoundReason);

/// <summary>
/// Holds only games that had at least one session inside the window.
/// </summary>
public sealed record ChangeImpact(
    MachineChange Change,
    IReadOnlyList<GameImpact> Games);
