/*
 * Coordinates single watchdog passes. RunOnceAsync holds _runGate for the whole of
 * RunOnceCoreAsync, so a second caller waits instead of overlapping. The clock defaults to the
 * system TimeProvider, and the watch filter defaults to one that accepts every tweak. TrimRecent
 * bounds the event history by age and by count, and TryLog swallows any exception thrown by the
 * log.
 */
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Watchdog;

/// <summary>Performs one watchdog pass and persists the report. Serialised by an internal gate so a concurrent run-once request and an elapsed timer run cannot corrupt the report.</summary>
public sealed partial class WatchdogRun
{
    public const int MaxReapplyAttempts = 2;

    /// <summary>How much per-tweak history the watchdog keeps in its report.</summary>
    public const int MaxRecentEvents = 200;
    public static readonly TimeSpan RecentRetention = TimeSpan.FromDays(90);

    private readonly ITweakEngine _engine;
    private readonly ITweakCatalog _catalog;
    private readonly IWatchdogReportStore _reportStore;
    private readonly IWatchdogTierGate _tierGate;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    private readonly Func<ITweak, bool> _watchFilter;
    private readonly SemaphoreSlim _runGate = new(1, 1);

    public WatchdogRun(ITweakEngine engine, ITweakCatalog catalog, IWatchdogReportStore reportStore, IWatchdogTierGate tierGate, ILog log, TimeProvider? time = null, Func<ITweak, bool>? watchFilter = null)
    {
        _engine = engine;
        _catalog = catalog;
        _reportStore = reportStore;
        _tierGate = tierGate;
        _log = log;
        _time = time ?? TimeProvider.System;
        _watchFilter = watchFilter ?? ((_) => true);
    }

    public async Task<WatchdogReportSnapshot> RunOnceAsync(CancellationToken ct = default)
    {
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await RunOnceCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _runGate.Release();
        }
    }

    private static IReadOnlyList<WatchdogEvent> TrimRecent(List<WatchdogEvent> recent, DateTimeOffset now)
    {
        var cutoff = now - RecentRetention;
        // Null entries are dropped along with events older than the cutoff. For example, with now
        // on day 100 the cutoff is day 10, so an event from day 9 is removed and one stamped
        // exactly at the cutoff is kept.
        var kept = recent.Where(e => e is not null && e.AtUtc >= cutoff).ToList();
        // With 250 events inside the window, GetRange(50, 200) keeps the last 200 in list order.
        // With 120 events, the whole filtered list is returned.
        return kept.Count <= MaxRecentEvents ? kept : kept.GetRange(kept.Count - MaxRecentEvents, MaxRecentEvents);
    }

    private void TryLog(string message)
    {
        try
        {
            _log.Line(message);
        }
        catch
        {
        }
    }
}
