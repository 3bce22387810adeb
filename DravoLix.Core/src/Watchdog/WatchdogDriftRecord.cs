namespace DravoLix.Core.Watchdog;

/// <summary>A tweak the watchdog found drifted from its applied state.</summary>
public sealed record WatchdogDriftRecord(
    string TweakId,
    DateTimeOffset DetectedAtUtc,
    DateTimeOffset? ReappliedUtc,
    int ReapplyAttempts);
