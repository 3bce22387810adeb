/*
 * Keeps one upkeep snapshot for the process by running a refresh pipeline. The pipeline detects
 * machine changes and writes them, watchdog events and game sessions to the upkeep log, then
 * fetches and matches the feed, judges driver and Windows changes against game sessions, and
 * builds a new state. Start launches a background loop that refreshes at once and then after each
 * interval until Dispose cancels the lifetime token, and RefreshAsync passes every refresh through
 * a one-slot semaphore so runs never overlap. Each stage catches its own failures and falls back
 * to an empty result. Stage results, the Pro flag and the dismissed/seen id lists are swapped and
 * rebuilt under one lock, and subscribers are notified outside it.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Watchdog;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Maintains <see cref="UpkeepState"/> for the process.
///
/// <para>
/// Once started, it refreshes at startup and then on every <see cref="RefreshInterval"/> until
/// disposed. Callers may also request a refresh, and read the current state at any time.
/// </para>
/// </summary>
public sealed class UpkeepCoordinator : IUpkeepService, IDisposable
{
    /// <summary>
    /// Cap on each remembered id list. Remember trims the oldest entries from the front, so adding
    /// a 501st id drops the first one.
    /// </summary>
    private const int MaxRememberedIds = 500;

    /// <summary>
    /// Used both as the wait between timer refreshes and as the minimum age of the last successful
    /// feed fetch before a session-triggered refresh fetches again.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6d);
    /// <summary>
    /// A session that ended more than 400 days before the refresh time produces no log entries.
    /// </summary>
    private static readonly TimeSpan SessionLookback = TimeSpan.FromDays(400d);
    /// <summary>
    /// Only driver and Windows changes logged within the last 60 days are judged for game impact.
    /// </summary>
    private static readonly TimeSpan VerdictLookback = TimeSpan.FromDays(60d);
    /// <summary>
    /// Wider window: every logged Windows, driver or game update within 100 days is handed to the
    /// analyzer as a neighbour, even when it is too old to be judged itself.
    /// </summary>
    private static readonly TimeSpan ConfoundLookback = TimeSpan.FromDays(100d);

    /// <summary>
    /// Set to 1 with Interlocked.Exchange, so only the first Dispose cancels and, together with
    /// _started, only the first Start launches the loop.
    /// </summary>
    private int _disposed;
    private int _started;
    /// <summary>
    /// One slot: RefreshCoreAsync is reached only while this is held, so a timer refresh and a
    /// manual one queue behind each other.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards _matches, _drift, _worse, _month, _isPro and the two id lists, and every call to
    /// RebuildLocked.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Its token drives the background loop and every refresh the loop starts; Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private readonly MachineChangeDetector _detector;
    private readonly UpkeepLog _log;
    private readonly FeedClient _feed;
    private readonly IGameCatalog _catalog;
    private readonly IGameSessionHistoryStore _history;
    private readonly IUpkeepWatchdogBridge _watchdog;
    private readonly ILicenseService _license;
    private readonly ISettingsStore _settings;
    private readonly ITweakCatalog _tweaks;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _ilog;
    private readonly TimeProvider _time;
    /// <summary>
    /// Defaults to Task.Delay on _time, so a custom TimeProvider also controls the wait between
    /// timer refreshes.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    // The collections below are swapped under _stateLock; the dismissed and seen lists are also
    // mutated in place there.
    private bool _isPro;

    // Loaded lazily by EnsurePreferencesLoaded.
    private List<string> _dismissed;
    private List<string> _seen;

    /// <summary>
    /// Last feed document received. A fetch whose result carries no feed leaves the previous
    /// document in place, so matching keeps using it.
    /// </summary>
    private FeedDocument? _feedDoc;
    /// <summary>
    /// Stamped only on an "ok" or "not_modified" fetch. While null, a session-triggered refresh
    /// always fetches.
    /// </summary>
    private DateTimeOffset? _lastFeedFetchUtc;
    /// <summary>
    /// Volatile because FeedAlertsEnabled reads it from any thread without taking _stateLock.
    /// </summary>
    private volatile bool _feedAlertsEnabled;

    /// <summary>
    /// Empty until the first refresh commits its results.
    /// </summary>
    private IReadOnlyList<MatchedItem> _matches = Array.Empty<MatchedItem>();
    private IReadOnlyList<(GameImpact, string)> _worse = Array.Empty<(GameImpact, string)>();
    private IReadOnlyList<(string, string)> _drift = Array.Empty<(string, string)>();
    private UpkeepReport _month = UpkeepState.Empty.Month;
    /// <summary>
    /// Written only in RebuildLocked; volatile so Current and AlertCandidates see the latest
    /// published state without locking.
    /// </summary>
    private volatile UpkeepState _current = UpkeepState.Empty;

    public UpkeepCoordinator(
        MachineChangeDetector detector,
        UpkeepLog log,
        FeedClient feed,
        IGameCatalog catalog,
        IGameSessionHistoryStore history,
        IUpkeepWatchdogBridge watchdog,
        ILicenseService license,
        ISettingsStore settings,
        ITweakCatalog tweaks,
        ITelemetryService telemetry,
        ILog ilog,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Every dependency is required, so a missing one fails at construction rather than inside
        // a background refresh.
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _watchdog = watchdog ?? throw new ArgumentNullException(nameof(watchdog));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _tweaks = tweaks ?? throw new ArgumentNullException(nameof(tweaks));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _ilog = ilog ?? throw new ArgumentNullException(nameof(ilog));
        _time = time ?? TimeProvider.System;
        _delay = delay ?? ((span, ct) => Task.Delay(span, _time, ct));
    }

    /// <summary>
    /// Raised after each refresh, Dismiss and MarkSeen, outside the lock, with the state just
    /// built, or with the previous state when the build failed.
    /// </summary>
    public event Action<UpkeepState>? StateChanged;

    public UpkeepState Current => _current;

    public bool FeedAlertsEnabled => _feedAlertsEnabled;

    // Alias of FeedAlertsEnabled.
    public bool LastFeedAlertsEnabled => _feedAlertsEnabled;

    // ---------------------------------------------------------------- lifecycle

    public void Start()
    {
        // Returns silently after Dispose or on a second call; the started flag is not set when the
        // coordinator is already disposed.
        if (Volatile.Read(ref _disposed) != 0 ||
            Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        CancellationToken token;
        try
        {
            // Token read inside the try: a Dispose racing this Start can dispose the source
            // between the disposed-check and here, and .Token on a disposed source throws.
            token = _lifetime.Token;
        }
        catch (ObjectDisposedException)
        {
            return; // Dispose won; the loop never runs on a coordinator that no longer works.
        }

        // The loop runs on the thread pool and its task is discarded, so loop failures surface
        // only through TryLog.
        _ = Task.Run(() => RunLoopAsync(token));
    }

    public void Dispose()
    {
        // Only the first call gets past this exchange; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Cancelling ends the loop at its next wait or token check, and a refresh already
            // running sees the same token through its ct.
            _lifetime.Cancel();
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] stop failed: {ex.GetType().Name}");
        }
    }

    // ---------------------------------------------------------------- refresh

    public async Task RefreshAsync(string trigger, CancellationToken ct)
    {
        try
        {
            // Waits with the caller's token. If that is cancelled while queued, or entering fails
            // for any other reason, the refresh is skipped and logged, never thrown.
            await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] refresh ({trigger}) skipped: {ex.GetType().Name}");
            return;
        }

        try
        {
            // CancellationToken.None makes sure the work is always scheduled once the gate is
            // held, and ct still flows into the pipeline. A null trigger becomes "manual", which
            // is not "session", so such a refresh always fetches the feed.
            await Task.Run(() => RefreshCoreAsync(trigger ?? "manual", ct), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] refresh ({trigger}) failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Reached only after a successful wait, because a failed wait returns before this try,
            // so every Release pairs with one acquisition.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Builds a month report on demand from the whole log, apart from the cached state, using the
    /// same Pro filtering as a refresh. Any failure yields the empty month report.
    /// </summary>
    public UpkeepReport ReportFor(DateTimeOffset monthStartUtc)
    {
        try
        {
            var isPro = IsPro();
            var since = UpkeepTracking.Since(_settings, _time.GetUtcNow());
            return UpkeepSummary.For(ReportLog(_log.Load(), isPro), monthStartUtc, isPro, TweakName, null, since);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] report failed: {ex.GetType().Name}");
            return UpkeepState.Empty.Month;
        }
    }

    /// <summary>
    /// Returns the NeedsAttention list of the last published state; nothing is recomputed here.
    /// </summary>
    public IReadOnlyList<NewsItem> AlertCandidates() => _current.NeedsAttention;

    private async Task RunLoopAsync(CancellationToken token)
    {
        try
        {
            // The first refresh runs immediately, before any wait.
            await RefreshAsync("startup", token).ConfigureAwait(false);

            while (!token.IsCancellationRequested)
            {
                // With the default delay, cancellation throws OperationCanceledException, which
                // the filtered catch below treats as a clean stop.
                await _delay(RefreshInterval, token).ConfigureAwait(false);

                // Covers a delay that returns normally after cancellation, so no refresh starts
                // once Dispose has run.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // RefreshAsync swallows its own failures, so an exception other than cancellation
                // can end the loop only from the delay, and the loop is then not restarted.
                await RefreshAsync("timer", token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // clean shutdown
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] refresh loop stopped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The stages run in a fixed order. Change, watchdog, session and advisory rows are appended
    /// before MeasureImpacts and the month summary reload the log, so this run's rows count. now
    /// and isPro are read once, so every stage uses the same instant and license view.
    /// </summary>
    private async Task RefreshCoreAsync(string trigger, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        var isPro = IsPro();

        // ---- detect & log
        IReadOnlyList<MachineChange> changes = Array.Empty<MachineChange>();
        try
        {
            // A null result from the detector counts as no changes.
            changes = await _detector.DetectAsync(ct).ConfigureAwait(false) ?? Array.Empty<MachineChange>();
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] detect failed: {ex.GetType().Name}");
        }

        try
        {
            var entries = new List<UpkeepEntry>();
            foreach (var change in changes)
            {
                // For GPU kinds only the mapped vendor code (nvidia, amd, intel or unknown) is
                // sent, never the raw subject; other kinds send only the kind.
                if (IsGpuKind(change.Kind))
                {
                    Track("upkeep_change_detected", new { kind = change.Kind.ToString(), vendor = VendorCode(change.Subject) });
                }
                else
                {
                    Track("upkeep_change_detected", new { kind = change.Kind.ToString() });
                }

                // Each detected change becomes one log entry. GpuAdded and GpuRemoved fall through
                // EntryKindFor to DriverChanged.
                entries.Add(new UpkeepEntry(
                    EntryKindFor(change.Kind),
                    change.DetectedUtc,
                    change.Subject,
                    change.From,
                    change.To,
                    null));
            }

            // Skips the append when nothing was detected.
            if (entries.Count > 0)
            {
                _log.Append(entries);
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] change logging failed: {ex.GetType().Name}");
        }

        // ---- watchdog
        try
        {
            // When both kinds occur in one run, the reason is reported as "driver".
            if (changes.Any(c => c.Kind == MachineChangeKind.GpuDriverChanged) ||
                changes.Any(c => c.Kind == MachineChangeKind.WindowsUpdated))
            {
                // A driver or Windows change is the moment a setting may have been reset, so the
                // watchdog is asked to run right away.
                var reason = changes.Any(c => c.Kind == MachineChangeKind.GpuDriverChanged) ? "driver" : "windows";
                string runOutcome;
                try
                {
                    var outcome = await _watchdog.RunNowAsync(ct).ConfigureAwait(false);
                    // Any outcome outside the three known labels, null included, is reported as
                    // "failed".
                    runOutcome = outcome is "ran" or "rate_limited" or "unsupported" ? outcome : "failed";
                }
                catch (Exception ex)
                {
                    TryLog($"[upkeep] watchdog run-now failed: {ex.GetType().Name}");
                    runOutcome = "failed";
                }

                Track("upkeep_watchdog_run_now", new { reason, outcome = runOutcome });
            }

            // Collected on every refresh, whether or not a run was requested. Events without a
            // tweak id are dropped, and kinds other than Reapplied and GaveUp become
            // SettingOutstanding rows. A throw here skips the watchdog rows for this run only.
            var events = await _watchdog.CollectRecentAsync(ct).ConfigureAwait(false);
            var watchdogEntries = (events ?? Array.Empty<WatchdogEvent>())
                .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.TweakId))
                .Select(e => new UpkeepEntry(
                    e.Kind switch
                    {
                        WatchdogEventKind.Reapplied => UpkeepEntryKind.SettingRestored,
                        WatchdogEventKind.GaveUp => UpkeepEntryKind.SettingGaveUp,
                        _ => UpkeepEntryKind.SettingOutstanding,
                    },
                    e.AtUtc,
                    e.TweakId,
                    null,
                    null,
                    null))
                .ToList();

            if (watchdogEntries.Count > 0)
            {
                _log.Append(watchdogEntries);
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] watchdog events failed: {ex.GetType().Name}");
        }

        // ---- session history
        IReadOnlyList<GameSessionRecord> sessions = Array.Empty<GameSessionRecord>();
        try
        {
            // The full loaded list, old sessions included, is kept for MeasureImpacts; a failed
            // load leaves it empty.
            sessions = _history.Load() ?? Array.Empty<GameSessionRecord>();

            var since = now - SessionLookback;
            var sessionEntries = new List<UpkeepEntry>();
            foreach (var s in sessions)
            {
                // For example, a session that ended 10 days ago with both a timer resolution and a
                // stretch adds two entries, while one that ended 401 days ago adds none.
                if (s is null || string.IsNullOrWhiteSpace(s.ExeName) || s.EndedUtc < since)
                {
                    continue;
                }

                if (s.TimerResolutionMs is not null)
                {
                    sessionEntries.Add(new UpkeepEntry(UpkeepEntryKind.TimerHeld, s.EndedUtc, s.ExeName, null, null, null));
                }

                if (s.Stretch is not null)
                {
                    sessionEntries.Add(new UpkeepEntry(UpkeepEntryKind.StretchApplied, s.EndedUtc, s.ExeName, null, null, null));
                }
            }

            if (sessionEntries.Count > 0)
            {
                _log.Append(sessionEntries);
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] session logging failed: {ex.GetType().Name}");
        }

        // ---- feed
        try
        {
            // A gaming session fetches the feed only once the last successful fetch is at least
            // one refresh interval old; every other trigger always fetches.
            var feedDue = !string.Equals(trigger, "session", StringComparison.Ordinal)
                          || _lastFeedFetchUtc is null
                          || now - _lastFeedFetchUtc.Value >= RefreshInterval;
            // For example, a session-triggered refresh 2 hours after the last successful fetch
            // skips it (2h < 6h), while a timer or manual refresh fetches regardless.
            if (feedDue)
            {
                var fetch = await _feed.GetAsync(ct).ConfigureAwait(false);

                // Any status outside the known set is reported as "error", a bounded label rather
                // than the raw message.
                var fetchStatus = fetch?.Status is "ok" or "not_modified" or "offline" or "bad_version"
                    ? fetch.Status : "error";
                // Items is 0 whenever the result carries no feed.
                Track("upkeep_feed_fetched", new { status = fetchStatus, items = fetch?.Feed?.Items?.Count ?? 0 });

                if (fetch?.Feed is not null)
                {
                    _feedDoc = fetch.Feed;
                }

                // Stamp only on success, so a failed fetch does not push the next one back.
                if (fetchStatus is "ok" or "not_modified")
                {
                    _lastFeedFetchUtc = now;
                }
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] feed failed: {ex.GetType().Name}");
        }

        // Recomputed on every refresh from the retained document, even when no fetch was due or
        // the fetch failed; false while no document exists.
        _feedAlertsEnabled = _feedDoc?.AlertsEnabled == true;

        // ---- match
        IReadOnlyList<MatchedItem> matches = Array.Empty<MatchedItem>();
        try
        {
            // Without any feed document the matches stay empty, and the commit below replaces the
            // previous matches with that empty list.
            if (_feedDoc is not null)
            {
                var context = BuildContext(now);
                matches = FeedMatcher.Match(_feedDoc, context, null);
                // Logged straight after matching, so the month summary built later in this run
                // already includes new advisory rows.
                LogNewAdvisories(matches, now);
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] feed matching failed: {ex.GetType().Name}");
        }

        // ---- measure
        IReadOnlyList<(GameImpact, string)> worse = Array.Empty<(GameImpact, string)>();
        try
        {
            // Receives the full session list, not limited to SessionLookback.
            worse = MeasureImpacts(sessions, now);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] impact analysis failed: {ex.GetType().Name}");
        }

        // ---- drift
        IReadOnlyList<(string, string)> drift = Array.Empty<(string, string)>();
        try
        {
            // Records already reapplied or lacking a tweak id are left out; each remaining id is
            // paired with its tweak name, falling back to the id.
            var outstanding = await _watchdog.OutstandingAsync(ct).ConfigureAwait(false) ?? Array.Empty<WatchdogDriftRecord>();
            drift = outstanding
                .Where(r => r is not null && !r.ReappliedUtc.HasValue && !string.IsNullOrWhiteSpace(r.TweakId))
                .Select(r => (r.TweakId, TweakName(r.TweakId)))
                .ToList();
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] outstanding drift failed: {ex.GetType().Name}");
        }

        // ---- month summary
        var month = UpkeepState.Empty.Month;
        try
        {
            // Loads the log again after every append of this run; without Pro, driver verdict rows
            // are excluded by ReportLog.
            month = UpkeepSummary.For(
                ReportLog(_log.Load(), isPro),
                UpkeepTracking.MonthStartUtc(now),
                isPro,
                TweakName,
                null,
                UpkeepTracking.Since(_settings, now));
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] month summary failed: {ex.GetType().Name}");
        }

        UpkeepState next;
        // All results are swapped together, so a concurrent Dismiss or MarkSeen rebuild never
        // mixes this run's values with the previous run's. A stage that failed replaces its
        // previous value with an empty one.
        lock (_stateLock)
        {
            _matches = matches;
            _drift = drift;
            _worse = worse;
            _month = month;
            _isPro = isPro;
            next = RebuildLocked();
        }

        // Handlers run outside the lock, so a slow subscriber does not hold up Dismiss or MarkSeen
        // on other threads.
        Raise(next);
    }

    // ---------------------------------------------------------------- detection inputs

    private MachineContext BuildContext(DateTimeOffset now)
    {
        // A catalog failure leaves no games, but the context is still built from the detector
        // state.
        IReadOnlyList<CatalogGame> games = Array.Empty<CatalogGame>();
        try
        {
            // The catalog lists every known title; only those this PC shows a sign of having count.
            games = (_catalog.GetGames() ?? Array.Empty<CatalogGame>())
                .Where(g => g.ExePath is not null || g.LastPlayedUtc is not null || g.IsRunning || g.HasProfile)
                .ToList();
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] catalog read failed: {ex.GetType().Name}");
        }

        var states = _detector.Current;
        var gpus = (states?.Gpus ?? Array.Empty<GpuDriverState>()).Where(g => g is not null).ToList();
        // Prefers the first NVIDIA or AMD GPU, otherwise the first whose vendor is neither blank
        // nor "unknown". With Intel and NVIDIA present, NVIDIA is chosen; with only Intel, Intel
        // is; with only an "Unknown" vendor, vendor and version are null.
        var gpu = gpus.FirstOrDefault(g => VendorCode(g.Vendor) is "nvidia" or "amd")
                  ?? gpus.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Vendor) &&
                                              !string.Equals(g.Vendor.Trim(), "unknown", StringComparison.OrdinalIgnoreCase));

        return new MachineContext(
            games,
            states?.Games ?? Array.Empty<GameVersionState>(),
            gpu?.Vendor,
            gpu?.NativeVersion,
            states?.Windows?.Full,
            now);
    }

    /// <summary>
    /// Write one matched-advisory log row per advisory that has no detection row yet, so "first
    /// seen" survives a restart.
    /// </summary>
    private void LogNewAdvisories(IReadOnlyList<MatchedItem> matches, DateTimeOffset now)
    {
        // Only matched advisories count, each id once under ordinal comparison.
        var ids = matches
            .Where(m => m.Matched && m.Item.Type == "advisory")
            .Select(m => m.Item.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (ids.Count == 0)
        {
            return;
        }

        // Existing detection rows are keyed by their subject, which holds the advisory id; the
        // whole log is read on each call that has candidate ids.
        var logged = new HashSet<string>(
            _log.Load().Where(e => e.Kind == UpkeepEntryKind.AdvisoryMatched).Select(e => e.Subject),
            StringComparer.Ordinal);

        // Stamped with the refresh time, so the logged first-seen time is the refresh at which the
        // advisory first matched.
        var fresh = ids.Where(id => !logged.Contains(id))
            .Select(id => new UpkeepEntry(UpkeepEntryKind.AdvisoryMatched, now, id, null, null, null))
            .ToList();

        if (fresh.Count > 0)
        {
            _log.Append(fresh);
        }
    }

    /// <summary>
    /// Measure the recent driver/Windows changes against the log, record each verdict, and return
    /// the games that got worse.
    /// </summary>
    private IReadOnlyList<(GameImpact, string)> MeasureImpacts(
        IReadOnlyList<GameSessionRecord> sessions, DateTimeOffset now)
    {
        // Changes are rebuilt from the log rather than taken from this run's detection, so a
        // change detected by an earlier refresh is judged again on each refresh while it stays
        // within 60 days.
        var log = _log.Load();
        var verdictSince = now - VerdictLookback;
        var windowSince = now - ConfoundLookback;

        var toJudge = new List<MachineChange>();
        var neighbours = new List<MachineChange>();

        foreach (var entry in log)
        {
            // Rows without a target value or older than 100 days are ignored.
            if (entry.AtUtc < windowSince || string.IsNullOrWhiteSpace(entry.To))
            {
                continue;
            }

            var change = entry.Kind switch
            {
                UpkeepEntryKind.WindowsUpdated => new MachineChange(MachineChangeKind.WindowsUpdated, entry.Subject, entry.From, entry.To, entry.AtUtc),
                UpkeepEntryKind.DriverChanged => new MachineChange(MachineChangeKind.GpuDriverChanged, entry.Subject, entry.From, entry.To, entry.AtUtc),
                UpkeepEntryKind.GameUpdated => new MachineChange(MachineChangeKind.GameUpdated, entry.Subject, entry.From, entry.To, entry.AtUtc),
                _ => null,
            };

            if (change is null)
            {
                continue;
            }

            // A driver change 80 days old is added to neighbours but not judged; game updates are
            // only ever neighbours.
            neighbours.Add(change);
            if (change.Kind != MachineChangeKind.GameUpdated && change.DetectedUtc >= verdictSince)
            {
                toJudge.Add(change);
            }
        }

        if (toJudge.Count == 0)
        {
            return Array.Empty<(GameImpact, string)>();
        }

        // Changes are taken oldest first, so a later change's verdict replaces an earlier one for
        // the same game.
        var byExe = new Dictionary<string, (GameImpact Impact, string Description, DateTimeOffset At)>(StringComparer.OrdinalIgnoreCase);

        foreach (var change in toJudge.OrderBy(c => c.DetectedUtc))
        {
            var impact = ChangeImpactAnalyzer.Analyze(change, sessions, neighbours);
            var changeLabel = ChangeLabel(change);
            var vendor = change.Kind == MachineChangeKind.WindowsUpdated ? "windows" : VendorCode(change.Subject);

            // Only Better, Worse and NoDetectableChange verdicts are written; grouping by verdict
            // gives one Append and at most one telemetry event per verdict.
            foreach (var group in impact.Games.Where(g => g.Verdict is ImpactVerdict.Better or ImpactVerdict.Worse or ImpactVerdict.NoDetectableChange).GroupBy(g => g.Verdict))
            {
                var entries = new List<UpkeepEntry>();
                foreach (var game in group)
                {
                    var description = ChangeImpactAnalyzer.Describe(game, GameName(game.ExeName), changeLabel);

                    // The subject joins executable and target value with "|", and the row carries
                    // the change time rather than the refresh time.
                    entries.Add(new UpkeepEntry(
                        UpkeepEntryKind.DriverVerdict,
                        change.DetectedUtc,
                        game.ExeName + "|" + change.To,
                        null,
                        null,
                        description));

                    if (game.Verdict == ImpactVerdict.Worse)
                    {
                        // Only Worse verdicts are kept, keyed case-insensitively by executable; a
                        // later Better verdict for the same game does not remove an earlier Worse
                        // entry.
                        byExe[game.ExeName] = (game, description, change.DetectedUtc);
                    }
                }

                // Only count what Append actually wrote, so a verdict recomputed on a later
                // refresh is not counted again.
                var written = _log.Append(entries);
                if (written > 0)
                {
                    Track("upkeep_driver_verdict", new { verdict = VerdictCode(group.Key), vendor, count = written });
                }
            }
        }

        // Ordered newest change first.
        return byExe.Values
            .OrderByDescending(v => v.At)
            .Select(v => (v.Impact, v.Description))
            .ToList();
    }

    // ---------------------------------------------------------------- state

    private UpkeepState RebuildLocked()
    {
        // Must run under _stateLock; the id lists may still be null before the first load.
        EnsurePreferencesLoaded();

        UpkeepState next;
        try
        {
            // The id lists are copied into new sets, so the builder sees a snapshot unaffected by
            // later in-place edits.
            next = NewsBuilder.Build(
                _matches,
                _drift,
                _worse,
                _month,
                _isPro,
                new HashSet<string>(_dismissed, StringComparer.Ordinal),
                new HashSet<string>(_seen, StringComparer.Ordinal),
                _time.GetUtcNow());
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] news build failed: {ex.GetType().Name}");
            // On failure the previous state stays current and is still returned, so callers raise
            // it again.
            next = _current;
        }

        _current = next;
        return next;
    }

    private void Raise(UpkeepState state)
    {
        // Copies the delegate first, so an unsubscribe on another thread cannot change the list
        // mid-loop.
        var handlers = StateChanged;
        if (handlers is null)
        {
            return;
        }

        // Each handler runs in isolation, so one throwing subscriber does not stop the rest.
        foreach (Action<UpkeepState> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(state);
            }
            catch (Exception ex)
            {
                TryLog($"[upkeep] state subscriber failed: {ex.GetType().Name}");
            }
        }
    }

    // ---------------------------------------------------------------- dismissed / seen

    public void Dismiss(string id, bool notRelevant)
    {
        // Blank ids are ignored: no write, no rebuild, no event.
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        UpkeepState next;
        bool isAdvisory;
        lock (_stateLock)
        {
            EnsurePreferencesLoaded();
            // Dismissing an id again moves it to the newest position instead of duplicating it.
            Remember(_dismissed, id);
            Persist("upkeep.dismissed", _dismissed);

            // Checked against every current match of type advisory, whether or not that item
            // matched.
            isAdvisory = _matches.Any(m => m.Item.Type == "advisory" && string.Equals(m.Item.Id, id, StringComparison.Ordinal));
            next = RebuildLocked();
        }

        // Dismissing an advisory is logged as the user acting on it.
        if (isAdvisory)
        {
            try
            {
                // Written outside the lock, after the state is rebuilt.
                _log.Append(new[]
                {
                    new UpkeepEntry(
                        UpkeepEntryKind.AdvisoryActed,
                        _time.GetUtcNow(),
                        id,
                        null,
                        null,
                        notRelevant ? "not_relevant" : "dismiss"),
                });
            }
            catch (Exception ex)
            {
                TryLog($"[upkeep] dismiss log failed: {ex.GetType().Name}");
            }
        }

        Raise(next);
    }

    public void MarkSeen()
    {
        UpkeepState next;
        lock (_stateLock)
        {
            EnsurePreferencesLoaded();

            // Marks only what the last published state surfaced in NeedsAttention and
            // ForYourGames.
            var surfaced = _current;
            foreach (var item in surfaced.NeedsAttention.Concat(surfaced.ForYourGames))
            {
                Remember(_seen, item.Id);
            }

            Persist("upkeep.seen", _seen);
            next = RebuildLocked();
        }

        Raise(next);
    }

    /// <summary>
    /// Load the dismissed/seen id lists once, lazily. A failed read yields an empty list, so the
    /// <see cref="Persist"/> write-back still works.
    /// </summary>
    private void EnsurePreferencesLoaded()
    {
        // Once loaded, the lists are not re-read from settings for the life of this coordinator.
        if (_dismissed is null)
        {
            _dismissed = LoadIds("upkeep.dismissed");
        }

        if (_seen is null)
        {
            _seen = LoadIds("upkeep.seen");
        }
    }

    private List<string> LoadIds(string key)
    {
        try
        {
            var raw = _settings.GetString(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<string>();
            }

            var ids = new List<string>();
            // Accepts comma- or newline-separated ids, trimmed, with duplicates collapsed at their
            // last position: "a, b,a" loads as [b, a].
            foreach (var part in raw.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                Remember(ids, part);
            }

            return ids;
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] read {key} failed: {ex.GetType().Name}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Moves the id to the end, then trims from the front. At 500 ids, adding a new one makes 501
    /// and removes the oldest one.
    /// </summary>
    private static void Remember(List<string> ids, string id)
    {
        ids.Remove(id);
        ids.Add(id);

        if (ids.Count > MaxRememberedIds)
        {
            ids.RemoveRange(0, ids.Count - MaxRememberedIds);
        }
    }

    private void Persist(string key, List<string> ids)
    {
        try
        {
            // Newline-joined, matching the separators LoadIds splits on; a false return is logged
            // as refused.
            if (!_settings.SetString(key, string.Join("\n", ids)))
            {
                TryLog($"[upkeep] write {key} refused");
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] write {key} failed: {ex.GetType().Name}");
        }
    }

    // ---------------------------------------------------------------- policy

    private bool IsPro()
    {
        try
        {
            // Only a recurring Pro status counts; a null status or a failed read means not Pro.
            return _license.CurrentStatus?.HasRecurringPro() == true;
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] license read failed: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// The log this machine is entitled to report: without Pro, driver verdict rows are left out.
    /// </summary>
    private static IReadOnlyList<UpkeepEntry> ReportLog(IReadOnlyList<UpkeepEntry> log, bool isPro)
        => isPro
            ? log
            : log.Where(e => e.Kind != UpkeepEntryKind.DriverVerdict).ToList();

    /// <summary>
    /// Falls back to the id itself when the tweak is unknown, has a blank name, or lookup throws.
    /// </summary>
    private string TweakName(string id)
    {
        try
        {
            var tweak = _tweaks.Find(id);
            return string.IsNullOrWhiteSpace(tweak?.Name) ? id : tweak.Name;
        }
        catch (Exception)
        {
            return id;
        }
    }

    /// <summary>
    /// Falls back to the executable name the same way.
    /// </summary>
    private string GameName(string exe)
    {
        try
        {
            var name = _catalog.DisplayNameFor(exe);
            return string.IsNullOrWhiteSpace(name) ? exe : name;
        }
        catch (Exception)
        {
            return exe;
        }
    }

    // ---------------------------------------------------------------- small helpers

    private static bool IsGpuKind(MachineChangeKind kind)
        => kind is MachineChangeKind.GpuDriverChanged or MachineChangeKind.GpuAdded or MachineChangeKind.GpuRemoved;

    /// <summary>
    /// A Windows change reads "Windows build " plus its target; a driver subject of "Nvidia" reads
    /// "NVIDIA " plus its target, and an unrecognised vendor reads "GPU driver " plus its target.
    /// </summary>
    private static string ChangeLabel(MachineChange change)
        => change.Kind == MachineChangeKind.WindowsUpdated
            ? "Windows build " + change.To
            : $"{VendorDisplay(change.Subject)} {change.To}";

    private static string VendorDisplay(string vendor) => VendorCode(vendor) switch
    {
        "nvidia" => "NVIDIA",
        "amd" => "AMD",
        "intel" => "Intel",
        _ => "GPU driver",
    };

    /// <summary>
    /// Canonical vendor codes: "nvidia", "amd", "intel", or "unknown".
    /// </summary>
    private static string VendorCode(string? vendor) => vendor?.Trim().ToLowerInvariant() switch
    {
        "nvidia" => "nvidia",
        "amd" => "amd",
        "intel" => "intel",
        _ => "unknown",
    };

    /// <summary>
    /// Any other verdict maps to "not_enough_data".
    /// </summary>
    private static string VerdictCode(ImpactVerdict verdict) => verdict switch
    {
        ImpactVerdict.Better => "better",
        ImpactVerdict.Worse => "worse",
        ImpactVerdict.NoDetectableChange => "no_detectable_change",
        ImpactVerdict.Confounded => "confounded",
        _ => "not_enough_data",
    };

    /// <summary>
    /// Every kind other than Windows and game updates, GPU added and removed included, is logged as
    /// a driver change.
    /// </summary>
    private static UpkeepEntryKind EntryKindFor(MachineChangeKind kind) => kind switch
    {
        MachineChangeKind.WindowsUpdated => UpkeepEntryKind.WindowsUpdated,
        MachineChangeKind.GameUpdated => UpkeepEntryKind.GameUpdated,
        _ => UpkeepEntryKind.DriverChanged,
    };

    /// <summary>
    /// Telemetry failures are logged and swallowed, so tracking never breaks a refresh stage.
    /// </summary>
    private void Track(string name, object? args)
    {
        try
        {
            _telemetry.Track(name, args);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] telemetry failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Last resort: a failing logger is ignored, since there is nowhere left to report it.
    /// </summary>
    private void TryLog(string message)
    {
        try
        {
            _ilog.Line(message);
        }
        catch
        {
            // logging is best-effort
        }
    }
}
