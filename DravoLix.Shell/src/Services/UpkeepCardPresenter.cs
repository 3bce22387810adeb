/*
 * Decides when to show update-news cards and shows them on the WPF dispatcher. Upkeep state
 * changes are marshalled to the UI thread, where EvaluateAlerts picks at most one allowed
 * candidate, persists the updated alert log and hands the card to ShowWhenUserIsFree.
 * TryShowMonthly can be called from any thread: under a lock it sets this month's flag, then
 * queues its card the same way. ShowWhenUserIsFree asks the policy whether to show, wait on a
 * recheck timer or drop, and Show replaces whatever window is current. Alerts flow only after
 * Start; monthly cards do not need it.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Core.Upkeep;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.Services;

/// <summary>
/// Presents Upkeep News through the SessionCard window: an alert card for a feed item that
/// <see cref="UpkeepAlertPolicy"/> allows, and one monthly report card per UTC month. Cards
/// for a busy user wait and show once the user is free. Owns no news or version data; reads
/// <see cref="IUpkeepService"/>'s state and persists its per-key state through the
/// <see cref="ISettingsStore"/> upkeep keys.
/// </summary>
public sealed class UpkeepCardPresenter
{
    /// <summary>
    /// Maximum entries kept in the persisted alert log. PickAlert appends and then keeps the last
    /// 20, so with 20 stored entries a new pick drops the oldest.
    /// </summary>
    internal const int AlertLogCapacity = 20;

    private readonly IUpkeepService _upkeep;
    private readonly ISettingsStore _settings;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly Dispatcher _dispatcher;
    private readonly Action _openNews;
    /// <summary>
    /// Returns true while the user should not be interrupted. It defaults to
    /// UserNotificationState.IsUserBusy.
    /// </summary>
    private readonly Func<bool> _userIsBusy;
    private readonly TimeProvider _time;

    /// <summary>
    /// The window shown most recently. It is set and cleared only from dispatcher callbacks.
    /// </summary>
    private SessionCardWindow? _current;
    /// <summary>
    /// At most one waiting card exists. Scheduling a new card stops this timer, so an older card
    /// that was still waiting is never shown.
    /// </summary>
    private DispatcherTimer? _deferTimer;
    private bool _started;
    /// <summary>
    /// Serialises TryShowMonthly so two concurrent callers cannot both read the month flag as unset
    /// and queue two cards.
    /// </summary>
    private readonly object _monthlyGate = new();

    public UpkeepCardPresenter(
        IUpkeepService upkeep,
        ISettingsStore settings,
        ILicenseService license,
        ITelemetryService telemetry,
        ILog log,
        Dispatcher dispatcher,
        Action openNews,
        Func<bool>? userIsBusy = null,
        TimeProvider? time = null)
    {
        _upkeep = upkeep ?? throw new ArgumentNullException(nameof(upkeep));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _openNews = openNews ?? throw new ArgumentNullException(nameof(openNews));
        _userIsBusy = userIsBusy ?? UserNotificationState.IsUserBusy;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Subscribes to the Upkeep service's state changes for alert evaluation.</summary>
    public void Start()
    {
        // Repeat calls are no-ops, so the handler is never attached twice and each state change is
        // evaluated once.
        if (_started)
        {
            return;
        }

        _started = true;
        _upkeep.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Shows the monthly report card once per UTC month, from any thread: evaluates and
    /// persists its shown-flag synchronously, then shows the card on the UI dispatcher.
    /// Returns false when no card is due.
    /// </summary>
    public bool TryShowMonthly(string trigger)
    {
        lock (_monthlyGate)
        {
            try
            {
                var now = _time.GetUtcNow();
                var monthKey = MonthKey(now);
                var key = UpkeepPreferenceKeys.MonthlyShown(monthKey);
                // Null when the policy finds no month to report, which includes the case where
                // this month's flag is already set.
                var month = MonthlyReportMonth(_settings, now);
                if (month is null)
                {
                    return false;
                }

                var report = _upkeep.ReportFor(month.Value);
                // A report without a title counts as nothing to show. The flag stays unset, so a
                // later call may try again.
                if (string.IsNullOrEmpty(report.Title))
                {
                    return false;
                }

                _settings.SetInt(key, 1); // one attempt per month, success or not
                var card = ToCard(report);
                TryLog($"[upkeep] monthly card {monthKey} queued ({trigger})");
                var pending = new PendingCard(card,
                    Wire: window => WireMonthly(window),
                    OnShown: () => TrackMonthlyShown(report));
                // Display is posted to the dispatcher because the caller may be off the UI thread.
                // The time passed here starts the busy-wait clock when the card is queued, not
                // when it is shown.
                _dispatcher.BeginInvoke(() => ShowWhenUserIsFree(pending, now));
                return true;
            }
            catch (Exception ex)
            {
                // Any throw returns false. If it happens after SetInt, this month's attempt is
                // still used up.
                TryLog($"[upkeep] monthly card failed: {ex}");
                return false;
            }
        }
    }

    /// <summary>
    /// The body uses Why and falls back to Summary. Summary is also the single Info line, so with a
    /// null Why the same text appears twice.
    /// </summary>
    internal static SessionCardContent ToCard(NewsItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new SessionCardContent(
            item.Title,
            item.Why ?? item.Summary,
            new[]
            {
                new SessionCardLine(SessionCardLineKind.Info, item.Summary, null),
            },
            OffersPro: false,
            IsNothingChanged: false);
    }

    /// <summary>
    /// Lines are mapped through LineKind. The report's OffersPro and IsQuiet flags pass straight
    /// onto the card.
    /// </summary>
    internal static SessionCardContent ToCard(UpkeepReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return new SessionCardContent(
            report.Title,
            report.Headline,
            report.Lines.Select(l => new SessionCardLine(LineKind(l.Kind), l.Text, l.Detail)).ToList(),
            OffersPro: report.OffersPro,
            IsNothingChanged: report.IsQuiet);
    }

    /// <summary>
    /// Picks the first candidate that <paramref name="canAlert"/> allows and returns it with
    /// the rolling alert log to persist — unchanged when nothing is picked.
    /// </summary>
    internal static (NewsItem? Item, string Log) PickAlert(
        IReadOnlyList<NewsItem> candidates,
        string? log,
        Func<NewsItem, IReadOnlyList<DateTimeOffset>, ISet<string>, bool> canAlert,
        DateTimeOffset now)
    {
        // Malformed log entries are already gone here. canAlert sees every logged time and the
        // logged ids, compared ordinally.
        var entries = ParseAlertLog(log);
        var times = entries.Select(e => e.At).ToList();
        var alerted = new HashSet<string>(entries.Select(e => e.Id), StringComparer.Ordinal);
        // Candidates are tried in the order given and the first allowed one wins, so each
        // evaluation raises at most one alert.
        foreach (var candidate in candidates)
        {
            if (!canAlert(candidate, times, alerted))
            {
                continue;
            }

            // With a stored log of A and B, picking C yields "A|t1;B|t2;C|now".
            var updated = entries.Append((candidate.Id, now)).TakeLast(AlertLogCapacity).ToList();
            return (candidate, FormatAlertLog(updated));
        }

        // With no pick, the incoming log is returned unchanged, with null becoming empty.
        return (null, log ?? string.Empty);
    }

    internal static IReadOnlyList<(string Id, DateTimeOffset At)> ParseAlertLog(string? log)
    {
        var entries = new List<(string, DateTimeOffset)>();
        if (string.IsNullOrWhiteSpace(log))
        {
            return entries;
        }

        foreach (var part in log.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // LastIndexOf splits at the final bar, so an id that contains '|' survives. A
            // separator at 0 (empty id) or a missing one (-1) skips the entry.
            var separator = part.LastIndexOf('|');
            if (separator <= 0 || !DateTimeOffset.TryParse(
                    part[(separator + 1)..], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at))
            {
                continue;
            }

            // For "x|y|timestamp" the id is "x|y".
            entries.Add((part[..separator], at));
        }

        return entries;
    }

    /// <summary>
    /// Times are converted to UTC and written in round-trip "O" format, which ParseAlertLog reads
    /// back with RoundtripKind.
    /// </summary>
    internal static string FormatAlertLog(IEnumerable<(string Id, DateTimeOffset At)> entries) =>
        string.Join(';', entries.Select(
            e => e.Id + "|" + e.At.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The month the monthly card may report on, as decided by
    /// <see cref="UpkeepAlertPolicy.MonthlyCardReportMonth"/> from the tracking start
    /// (<see cref="UpkeepTracking.Since"/>) and whether this UTC month's card was already attempted.
    /// </summary>
    internal static DateTimeOffset? MonthlyReportMonth(ISettingsStore settings, DateTimeOffset now)
    {
        var since = UpkeepTracking.Since(settings, now);
        // A missing key reads as 0, which means not yet attempted.
        var shown = settings.GetInt(UpkeepPreferenceKeys.MonthlyShown(MonthKey(now)), 0) != 0;
        return UpkeepAlertPolicy.MonthlyCardReportMonth(since, shown, now);
    }

    internal static string MonthKey(DateTimeOffset now) => UpkeepTracking.MonthKey(now);

    internal static DateTimeOffset MonthStartUtc(DateTimeOffset now) => UpkeepTracking.MonthStartUtc(now);

    /// <summary>
    /// Fixed and Changed both show as Changed. Any other kind shows as Info.
    /// </summary>
    private static SessionCardLineKind LineKind(UpkeepEntryKind kind) => kind switch
    {
        UpkeepEntryKind.New => SessionCardLineKind.New,
        UpkeepEntryKind.Fixed or UpkeepEntryKind.Changed => SessionCardLineKind.Changed,
        _ => SessionCardLineKind.Info,
    };

    /// <summary>
    /// Read from the license service on every access, not cached.
    /// </summary>
    private bool IsPro => _license.CurrentStatus.HasRecurringPro();

    private void OnStateChanged(UpkeepState state)
    {
        try
        {
            // May be raised off the UI thread: marshal, don't touch WPF off-thread.
            _dispatcher.BeginInvoke(EvaluateAlerts);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] alert dispatch failed: {ex}");
        }
    }

    private void EvaluateAlerts()
    {
        try
        {
            // Inputs are snapshotted once, so every candidate in this pass is judged against the
            // same values. The user alert setting defaults to on.
            var now = _time.GetUtcNow();
            var isPro = IsPro;
            var feedAlerts = _upkeep.FeedAlertsEnabled;
            var userAlertsOn = _settings.GetInt("upkeep.alertsEnabled", 1) != 0;

            var (item, newLog) = PickAlert(
                _upkeep.AlertCandidates(),
                _settings.GetString("upkeep.alertLog"),
                (candidate, times, alerted) => UpkeepAlertPolicy.CanAlert(
                    candidate, isPro, feedAlerts, userAlertsOn, times, alerted, now),
                now);
            if (item is null)
            {
                return;
            }

            // Persisted before showing so a failed display never re-raises the same alert.
            _settings.SetString("upkeep.alertLog", newLog);
            var pending = new PendingCard(
                ToCard(item),
                Wire: card => WireAlert(card, item),
                OnShown: () => _telemetry.Track("upkeep_alert_shown",
                    new { id = item.Id, severity = item.Severity }));
            // Called directly because this method already runs on the dispatcher.
            ShowWhenUserIsFree(pending, now);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] alert evaluation failed: {ex}");
        }
    }

    /// <summary>
    /// Shows the card now, holds it and rechecks later while the user is busy, or drops it,
    /// as <see cref="UpkeepAlertPolicy.Defer"/> decides. Contained: never lets a throw escape
    /// into a timer or dispatcher callback.
    /// </summary>
    private void ShowWhenUserIsFree(PendingCard pending, DateTimeOffset firstAttemptUtc)
    {
        try
        {
            // The previous waiting card's timer is stopped first, so only the newest pending card
            // can fire.
            _deferTimer?.Stop();
            _deferTimer = null;
            bool busy;
            try { busy = _userIsBusy(); }
            catch { busy = false; } // can't tell: show rather than withhold

            // The policy returns "show" or "wait", and any other value drops the card.
            // firstAttemptUtc stays fixed across rechecks so the policy can measure the total
            // wait.
            var action = UpkeepAlertPolicy.Defer(busy, firstAttemptUtc, _time.GetUtcNow());
            switch (action)
            {
                case "show":
                    Show(pending);
                    return;
                case "wait":
                    var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                    {
                        Interval = SessionCardPresenter.RecheckInterval,
                    };
                    // Each tick re-enters this method, which stops this timer before deciding
                    // again, so every timer ticks at most once.
                    timer.Tick += (_, _) => ShowWhenUserIsFree(pending, firstAttemptUtc);
                    _deferTimer = timer;
                    timer.Start();
                    return;
                default:
                    TryLog($"[upkeep] card \"{pending.Content.Title}\" dropped: user stayed busy");
                    return;
            }
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] card scheduling failed: {ex}");
        }
    }

    private void Show(PendingCard pending)
    {
        try
        {
            // The old window's Closed handler will not clear _current afterwards, because its
            // reference check fails once the new card is assigned.
            _current?.Supersede();
            var card = new SessionCardWindow(pending.Content);
            // Events are wired before Show, so anything the window raises while opening is
            // handled.
            pending.Wire(card);
            card.Closed += (_, _) =>
            {
                if (ReferenceEquals(_current, card))
                {
                    _current = null;
                }
            };
            _current = card;
            card.Show();
            // Shown-telemetry runs only after Show returns. It is guarded so a telemetry throw is
            // logged under its own label.
            Guard("card shown telemetry", pending.OnShown);
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] card show failed: {ex}");
        }
    }

    private void WireAlert(SessionCardWindow card, NewsItem item)
    {
        card.OpenRequested += () => Guard("alert open", _openNews);
        card.Dismissed += how =>
        {
            // Only dismissals reported as "closed" are tracked. Other ways of leaving the card
            // send nothing.
            if (how == "closed")
            {
                Guard("alert dismiss", () => _telemetry.Track(
                    "upkeep_alert_dismissed",
                    new { id = item.Id, severity = item.Severity }));
            }
        };
    }

    private void WireMonthly(SessionCardWindow card)
    {
        card.OpenRequested += () => Guard("monthly open", _openNews);
        card.ProRequested += () => Guard("monthly pro", () =>
        {
            _openNews();
            // The news view opens first, then the license dialog, with an empty completion
            // callback.
            LicenseWindow.ShowDialogFor(_license, _telemetry, "upkeep_monthly", () => { });
        });
    }

    private void TrackMonthlyShown(UpkeepReport report)
    {
        _telemetry.Track("upkeep_report_shown", new
        {
            surface = "card", changes = report.Lines.Count, restored = report.Restored, isPro = IsPro,
        });
        // The upsell event is sent only when the card actually offered Pro.
        if (report.OffersPro)
        {
            _telemetry.Track("license_upsell_shown", new { source = "upkeep_monthly" });
        }
    }

    private void Guard(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { TryLog($"[upkeep] {what} failed: {ex}"); }
    }

    private void TryLog(string message)
    {
        // Logging failures are swallowed, so the error paths that call this can never throw
        // themselves.
        try { _log.Line(message); }
        catch { }
    }

    /// <summary>
    /// Bundles a card's content, the event wiring applied to its new window, and the callback run
    /// once it is visible.
    /// </summary>
    private sealed record PendingCard(
        SessionCardContent Content,
        Action<SessionCardWindow> Wire,
        Action OnShown);
}
