using DravoLix.Core.Broker;
using DravoLix.Core.Watchdog;

namespace DravoLix.Shell.Service;

/// <summary>
/// The broker's watchdog ops over the service's own <see cref="WatchdogRun"/>: the policy goes to the
/// protected policy store, reports come from the service's report store, and a forced pass runs at
/// most once per <see cref="RunNowInterval"/>.
/// </summary>
internal sealed class ServiceWatchdogOps : IBrokerWatchdogOps
{
    public static readonly TimeSpan RunNowInterval = TimeSpan.FromMinutes(1);

    private readonly WatchdogRun _run;
    private readonly IWatchdogReportStore _reports;
    private readonly IWatchdogPolicyStore _policies;
    private readonly ServiceWatchdogTierGate _tier;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private DateTimeOffset? _lastForcedRun;

    public ServiceWatchdogOps(WatchdogRun run, IWatchdogReportStore reports, IWatchdogPolicyStore policies,
        ServiceWatchdogTierGate tier, TimeProvider? time = null)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _policies = policies ?? throw new ArgumentNullException(nameof(policies));
        _tier = tier ?? throw new ArgumentNullException(nameof(tier));
        _time = time ?? TimeProvider.System;
    }

    public async Task<BrokerWatchdogPolicyResult> SetPolicyAsync(bool enabled, string? licenseKey, string? instanceId,
        CancellationToken ct, string? trialId = null)
    {
        // A missing key or instance is stored as an empty string; the trial id stays null.
        var policy = new WatchdogPolicy(enabled, licenseKey ?? string.Empty, instanceId ?? string.Empty, trialId);
        await _policies.SaveAsync(policy, ct).ConfigureAwait(false);
        // The tier is refreshed from the policy just saved, so it reflects the new settings.
        var tier = await _tier.RefreshAsync(policy, ct).ConfigureAwait(false);
        return new BrokerWatchdogPolicyResult(true, tier);
    }

    public async Task<BrokerWatchdogReport> GetReportAsync(CancellationToken ct) =>
        ToBrokerReport(await _reports.LoadAsync(ct).ConfigureAwait(false));

    public async Task<BrokerWatchdogRunNow> RunNowAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        bool limited;
        // Check and stamp happen under one lock, so two concurrent requests can't both pass the
        // limit.
        lock (_gate)
        {
            limited = _lastForcedRun is { } last && now - last < RunNowInterval;
            // The stamp is set before the run, so a run that throws still uses up the interval. A
            // request 45 s after the last forced run is refused; one 60 s after runs.
            if (!limited) _lastForcedRun = now;
        }
        // A refused run does nothing and answers with the last report.
        if (limited)
            return new BrokerWatchdogRunNow(true, await GetReportAsync(ct).ConfigureAwait(false));
        // The tier is refreshed from the stored policy before the pass runs.
        await _tier.RefreshAsync(await _policies.LoadAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        return new BrokerWatchdogRunNow(false, ToBrokerReport(await _run.RunOnceAsync(ct).ConfigureAwait(false)));
    }

    /// <summary>
    /// Null entries are dropped. A null drift list becomes empty while a null event list stays
    /// null. Any event kind other than drifted or reapplied is sent as gave_up.
    /// </summary>
    private static BrokerWatchdogReport ToBrokerReport(WatchdogReportSnapshot snapshot) =>
        new(snapshot.LastRunUtc,
            (snapshot.Drifted ?? Array.Empty<WatchdogDriftRecord>())
                .Where(d => d is not null)
                .Select(d => new BrokerDriftEntry(d.TweakId, d.ReappliedUtc))
                .ToList(),
            snapshot.Recent?
                .Where(e => e is not null)
                .Select(e => new BrokerWatchdogEvent(KindName(e.Kind), e.TweakId, e.AtUtc))
                .ToList());

    /// <summary>The wire names the program's upkeep bridge reads back.</summary>
    private static string KindName(WatchdogEventKind kind) => kind switch
    {
        WatchdogEventKind.Drifted => "drifted",
        WatchdogEventKind.Reapplied => "reapplied",
        _ => "gave_up",
    };
}
