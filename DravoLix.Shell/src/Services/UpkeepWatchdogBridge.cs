using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Upkeep;
using DravoLix.Core.Watchdog;

namespace DravoLix.Shell.Services;

/// <summary>
/// The production <see cref="IUpkeepWatchdogBridge"/>. It maps the tray's Watchdog
/// entry points onto the elevated delivery protocol. "Run now" sends the broker's
/// <c>WatchdogRunNow</c> command, which the service may rate-limit. It also lets the
/// interactive user pass re-assert their own HKCU tweaks on the user's token. The two loops
/// cover disjoint hives, so nothing is applied twice. The report surfaces merge both sources:
/// the service's machine-wide reports (through the protocol's report verb) and the per-user
/// <see cref="IWatchdogReportStore"/> that the shell's own pass writes.
/// </summary>
public sealed class UpkeepWatchdogBridge : IUpkeepWatchdogBridge
{
    private readonly IBrokerClient _broker;
    private readonly WatchdogRun _localRun;
    private readonly IWatchdogReportStore? _localReports;
    private readonly ILog _log;
    private readonly TimeProvider _time;

    public UpkeepWatchdogBridge(IBrokerClient broker, WatchdogRun localRun, ILog log,
        IWatchdogReportStore? localReports = null, TimeProvider? time = null)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        _localRun = localRun ?? throw new ArgumentNullException(nameof(localRun));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _localReports = localReports;
        // Injectable clock keeps the "now" stamp on service drift records testable.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Runs a machine-wide (forced) pass through the service when the broker is installed.
    /// The local per-user pass runs in every case, so the manual run always re-asserts this
    /// session's drifted HKCU values. The returned outcome code (<see cref="WatchdogRunNowOutcome"/>)
    /// classifies a rate-limited service reply as "busy" for the Upkeep summary. When the broker
    /// fails, the local pass still runs.
    /// </summary>
    public async Task<string> RunNowAsync(CancellationToken ct)
    {
        string outcome;
        try
        {
            if (!_broker.IsAvailable)
                outcome = "unsupported";
            else
            {
                var reply = await _broker.RunWatchdogNowAsync(ct).ConfigureAwait(false);
                outcome = WatchdogRunNowOutcome.Classify(reply.Ok, reply.Error, reply.RateLimited);
            }
        }
        catch (Exception ex)
        {
            // Any broker exception becomes "failed" instead of propagating, so the local pass
            // below is never skipped.
            TryLog("[upkeep] service watchdog run-now failed: " + ex.Message);
            outcome = "failed";
        }

        // Runs after the service call whatever its outcome, including when the broker is absent or
        // threw, so this session's HKCU values are still re-asserted.
        try { await _localRun.RunOnceAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { TryLog("[upkeep] local watchdog pass failed: " + ex.Message); }
        return outcome;
    }

    public async Task<IReadOnlyList<WatchdogEvent>> CollectRecentAsync(CancellationToken ct)
    {
        var events = new List<WatchdogEvent>();
        var local = await LoadLocalAsync(ct).ConfigureAwait(false);
        if (local?.Recent is { } localRecent) events.AddRange(localRecent);

        var broker = await GetBrokerReportAsync(ct).ConfigureAwait(false);
        if (broker?.Recent is { } brokerRecent)
        {
            foreach (var entry in brokerRecent)
            {
                // Entries without a tweak id cannot be attributed to a setting and are dropped.
                if (entry is null || string.IsNullOrEmpty(entry.TweakId)) continue;
                var kind = MapKind(entry.Kind);
                // Kinds outside the three known strings map to null and are skipped rather than
                // guessed.
                if (kind is not null) events.Add(new WatchdogEvent(kind.Value, entry.TweakId, entry.AtUtc));
            }
        }

        // Local and service events can describe the same entry; dedup on kind, id and timestamp
        // keeps one copy of each, then orders the merged list oldest first.
        return events.DistinctBy(e => (e.Kind, e.TweakId, e.AtUtc)).OrderBy(e => e.AtUtc).ToList();
    }

    public async Task<IReadOnlyList<WatchdogDriftRecord>> OutstandingAsync(CancellationToken ct)
    {
        var outstanding = new List<WatchdogDriftRecord>();
        var local = await LoadLocalAsync(ct).ConfigureAwait(false);
        if (local?.Drifted is { } localDrifted)
            outstanding.AddRange(localDrifted.Where(d => d is not null && d.ReappliedUtc is null));

        var broker = await GetBrokerReportAsync(ct).ConfigureAwait(false);
        if (broker?.Drifted is { } brokerDrifted)
        {
            // Read once so every service record in this call carries the same timestamp.
            var now = _time.GetUtcNow();
            // Broker entries have no detection timestamp, so "now" is used in its place.
            // The broker's own log holds the exact times; this list is only the live tray summary.
            outstanding.AddRange(brokerDrifted
                .Where(d => d is not null && !string.IsNullOrEmpty(d.TweakId) && d.ReappliedUtc is null)
                .Select(d => new WatchdogDriftRecord(d.TweakId, now, d.ReappliedUtc, 0)));
        }

        // Ids are compared case-insensitively, and the first record wins, so a local record with
        // its real detection time takes precedence over the service copy stamped with "now".
        return outstanding.DistinctBy(d => d.TweakId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static WatchdogEventKind? MapKind(string? kind) => kind switch
    {
        "drifted" => WatchdogEventKind.Drifted,
        "reapplied" => WatchdogEventKind.Reapplied,
        "gave_up" => WatchdogEventKind.GaveUp,
        _ => null,
    };

    private async Task<WatchdogReportSnapshot?> LoadLocalAsync(CancellationToken ct)
    {
        // With no per-user store configured, only the service's report contributes.
        if (_localReports is null) return null;
        try { return await _localReports.LoadAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            TryLog("[upkeep] local watchdog report unavailable: " + ex.Message);
            return null;
        }
    }

    private async Task<BrokerReply?> GetBrokerReportAsync(CancellationToken ct)
    {
        try
        {
            if (!_broker.IsAvailable) return null;
            var reply = await _broker.GetWatchdogReportAsync(ct).ConfigureAwait(false);
            // A reply that is not Ok is treated like an absent report, so callers only see
            // successful payloads.
            return reply.Ok ? reply : null;
        }
        catch (Exception ex)
        {
            TryLog("[upkeep] service watchdog report unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Logging failures are swallowed so a broken log cannot turn a best-effort report or run into
    /// an exception.
    /// </summary>
    private void TryLog(string message) { try { _log.Line(message); } catch { /* best-effort */ } }
}
