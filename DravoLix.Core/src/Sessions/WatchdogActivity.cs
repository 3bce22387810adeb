namespace DravoLix.Core.Sessions;

/// <summary>
/// One perf-watchdog registration, observed when collecting session
/// drift. <see cref="ReappliedUtc"/> is null while the original apply still
/// holds; otherwise it is when the tweak was re-applied (drifted).
/// </summary>
public sealed record WatchdogActivity(string TweakId, DateTimeOffset? ReappliedUtc);

/// <summary>
/// Read-only view over active perf-watchdog registrations.
/// </summary>
public interface IWatchdogActivitySource
{
    /// <summary>
    /// May list a tweak more than once. The session tracker uses only the first entry per TweakId.
    /// </summary>
    Task<IReadOnlyList<WatchdogActivity>> CollectAsync(CancellationToken ct);
}
