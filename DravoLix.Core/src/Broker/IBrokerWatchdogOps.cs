namespace DravoLix.Core.Broker;

/// <summary>
/// The service's drift watchdog over machine-wide tweaks: its policy, its last report and a forced
/// pass, which the service may rate-limit.
/// </summary>
public interface IBrokerWatchdogOps
{
    /// <summary>
    /// Stores the watchdog policy with the licence (or trial) it runs under; the service verifies
    /// that licence itself and answers with the tier it found.
    /// </summary>
    Task<BrokerWatchdogPolicyResult> SetPolicyAsync(bool enabled, string? licenseKey, string? instanceId, CancellationToken ct, string? trialId = null);

    Task<BrokerWatchdogReport> GetReportAsync(CancellationToken ct);

    Task<BrokerWatchdogRunNow> RunNowAsync(CancellationToken ct);
}
