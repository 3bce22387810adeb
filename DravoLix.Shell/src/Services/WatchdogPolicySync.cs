using DravoLix.Core.Broker;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.Services;

/// <summary>
/// Hands the service's machine-wide watchdog its policy: on while Pro or a trial is open, with
/// the licence key and instance id (or, for a trial, the trial id) the service verifies itself.
/// A policy the service already accepted is not sent again.
/// </summary>
public sealed class WatchdogPolicySync
{
    private readonly IBrokerClient _broker;
    private readonly ILicenseService _license;
    private readonly ITrialService _trial;
    private readonly ILog _log;
    private readonly object _gate = new();
    private (bool Enabled, string? Key, string? InstanceId, string? TrialId)? _accepted;
    private bool _running;

    public WatchdogPolicySync(IBrokerClient broker, ILicenseService license, ITrialService trial, ILog log)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _trial = trial ?? throw new ArgumentNullException(nameof(trial));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Starts <see cref="SyncAsync"/> off the caller's thread; a sync already running is not doubled.</summary>
    public void SyncInBackground()
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
        }

        _ = Task.Run(async () =>
        {
            try { await SyncAsync().ConfigureAwait(false); }
            finally { lock (_gate) _running = false; }
        });
    }

    /// <summary>Sends the current policy unless the service is unreachable or already holds it.</summary>
    private async Task SyncAsync(CancellationToken ct = default)
    {
        try
        {
            if (!_broker.IsAvailable) return;
            var status = _license.CurrentStatus;
            var key = _license.LicenseKey;
            // A licence key wins; the trial id is sent only for a trial run.
            var policy = (Enabled: status.HasRecurringPro(), Key: key, InstanceId: _license.InstanceId,
                TrialId: key is null && status.TrialActive ? _trial.ActiveTrialId : null);
            lock (_gate)
            {
                if (_accepted == policy) return;
            }

            var reply = await _broker.SetWatchdogPolicyAsync(policy.Enabled, policy.Key, policy.InstanceId, policy.TrialId, ct)
                .ConfigureAwait(false);
            if (reply.Ok && reply.Accepted == true)
            {
                lock (_gate) _accepted = policy;
                return;
            }

            TryLog($"[watchdog] policy not accepted: {reply.Error ?? "refused"} (tier {reply.Tier ?? "none"})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryLog("[watchdog] policy sync failed: " + ex.Message);
        }
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
