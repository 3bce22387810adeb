using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Core.Watchdog;

namespace DravoLix.Shell.Services;

/// <summary>
/// The session tracker's view of the watchdog at game exit: the drift of a fresh per-user pass
/// (HKCU tweaks, run on the user's token) followed by the service's machine-wide report. Either
/// source that fails is logged and left out, so the other still counts.
/// </summary>
public sealed class WatchdogActivitySource : IWatchdogActivitySource
{
    private readonly IBrokerClient _broker;
    private readonly WatchdogRun _localRun;
    private readonly ILog _log;

    public WatchdogActivitySource(IBrokerClient broker, WatchdogRun localRun, ILog log)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _localRun = localRun ?? throw new ArgumentNullException(nameof(localRun));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<IReadOnlyList<WatchdogActivity>> CollectAsync(CancellationToken ct)
    {
        var activities = new List<WatchdogActivity>();
        try
        {
            var local = await _localRun.RunOnceAsync(ct).ConfigureAwait(false);
            activities.AddRange(local.Drifted
                .Where(d => d is not null)
                .Select(d => new WatchdogActivity(d.TweakId, d.ReappliedUtc)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryLog("[sessions] local watchdog pass failed: " + ex.Message);
        }

        try
        {
            if (_broker.IsAvailable)
            {
                var reply = await _broker.GetWatchdogReportAsync(ct).ConfigureAwait(false);
                if (reply.Ok && reply.Drifted is { } drifted)
                {
                    activities.AddRange(drifted
                        .Where(d => d is not null && !string.IsNullOrEmpty(d.TweakId))
                        .Select(d => new WatchdogActivity(d.TweakId, d.ReappliedUtc)));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryLog("[sessions] service watchdog report unavailable: " + ex.Message);
        }

        return activities;
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
