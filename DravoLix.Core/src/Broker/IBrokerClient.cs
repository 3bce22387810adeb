namespace DravoLix.Core.Broker;

/// <summary>
/// The program's side of the named pipe to the background service. Every call sends one request and
/// returns the service's reply; a service that cannot be reached answers Ok=false with the error
/// "unavailable" rather than throwing. Only cancellation throws.
/// </summary>
public interface IBrokerClient : IBrokerAvailability
{
    /// <summary>Probes the service with a hello and records what it found.</summary>
    Task<BrokerStatus> ConnectAsync(CancellationToken ct = default);

    Task<BrokerReply> ApplyTweaksAsync(IReadOnlyList<string> tweakIds, CancellationToken ct = default);

    Task<BrokerReply> RevertTransactionAsync(string transactionId, CancellationToken ct = default);

    Task<BrokerReply> RevertAllAsync(CancellationToken ct = default);

    Task<BrokerReply> ListMachineTransactionsAsync(CancellationToken ct = default);

    Task<BrokerReply> SetWatchdogPolicyAsync(bool enabled, string? licenseKey, string? instanceId, string? trialId, CancellationToken ct = default);

    Task<BrokerReply> GetWatchdogReportAsync(CancellationToken ct = default);

    Task<BrokerReply> RunWatchdogNowAsync(CancellationToken ct = default);

    Task<BrokerReply> CaptureFrameTimesAsync(string processName, int seconds, CancellationToken ct = default);

    Task<BrokerReply> RegisterTrialIdAsync(string trialId, CancellationToken ct = default);

    Task<BrokerReply> StageUpdateAsync(CancellationToken ct = default);

    Task<BrokerReply> InstallUpdateAsync(bool relaunchVisible, CancellationToken ct = default);
}
