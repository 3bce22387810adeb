/*
 * Contracts around the watchdog: an event kind enum with three members, a Pro-tier gate, and async
 * stores that load and save the watchdog policy and its report snapshot.
 */
namespace DravoLix.Core.Watchdog;

public enum WatchdogEventKind
{
    Drifted,
    Reapplied,
    GaveUp
}

public interface IWatchdogTierGate
{
    bool IsPro { get; }
}

public interface IWatchdogPolicyStore
{
    Task<WatchdogPolicy> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(WatchdogPolicy policy, CancellationToken ct = default);
}

public interface IWatchdogReportStore
{
    Task<WatchdogReportSnapshot> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(WatchdogReportSnapshot snapshot, CancellationToken ct = default);
}
