namespace DravoLix.Core.Watchdog;

/// <summary>A single event in the watchdog's history.</summary>
public sealed record WatchdogEvent(
    WatchdogEventKind Kind,
    string TweakId,
    DateTimeOffset AtUtc);
