using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// The outcome of one standby-list cleaner tick: the decision taken, whether the list was
/// cleared, and a line describing the result.
/// </summary>
public sealed record StandbyListTickResult(
    StandbyListDecision Decision,
    bool Cleared,
    string Detail);

/// <summary>
/// The standby-list cleaner's configuration: its free-memory and standby-list thresholds in MB
/// and its poll interval in seconds.
/// </summary>
public sealed record StandbyListCleanerSnapshot(
    long FreeMemoryThresholdMb,
    long StandbyListThresholdMb,
    double PollIntervalSeconds);
