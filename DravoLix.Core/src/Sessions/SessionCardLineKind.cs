namespace DravoLix.Core.Sessions;

/// <summary>
/// What a card line reports; the card window picks the line's mark from it. The first group
/// comes from a game session, the last four from the upkeep and trial summary cards.
/// </summary>
public enum SessionCardLineKind
{
    Timer,
    Stretch,
    Performance,
    WatchdogReapplied,
    WatchdogOutstanding,
    NothingChanged,
    CheckupReady,
    Info,
    New,
    Changed,
    Note,
    Verified,
}
