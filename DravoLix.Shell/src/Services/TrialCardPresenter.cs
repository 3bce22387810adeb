/*
 * Runs the trial summary check on the dispatcher thread, both once at Start and each time the
 * trial service raises Changed. Each check rebuilds the notice flags from settings and asks
 * TrialNoticePlanner whether Summary is next. While the user is busy, a reused background timer
 * repeats the check every SessionCardPresenter.RecheckInterval. Once free, the presenter records
 * the summary as shown and opens a card built from activity counts for the trial period. Failures
 * are logged by exception type name only.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Licensing.Trial.Summary;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.Services;

// Shows the trial summary card when the notice planner asks for it, holding it while the user is busy.
public sealed class TrialCardPresenter
{
    private readonly ITrialService _trial;
    private readonly ISettingsStore _settings;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Given a period start and end, returns the activity counted in that span.
    /// </summary>
    private readonly Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts> _counts;
    private readonly Action _openMainWindow;
    private readonly Func<bool> _userIsBusy;
    private readonly TimeProvider _time;
    /// <summary>
    /// Created on the first busy check and reused for every later deferral.
    /// </summary>
    private DispatcherTimer? _deferTimer;
    /// <summary>
    /// The card on screen, if any; a newer card supersedes it.
    /// </summary>
    private SessionCardWindow? _current;
    private bool _started;

    public TrialCardPresenter(ITrialService trial, ISettingsStore settings, ILicenseService license,
        ITelemetryService telemetry, ILog log, Dispatcher dispatcher,
        Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts> counts,
        Action openMainWindow, Func<bool> userIsBusy = null, TimeProvider time = null)
    {
        _trial = trial;
        _settings = settings;
        _license = license;
        _telemetry = telemetry;
        _log = log;
        _dispatcher = dispatcher;
        _counts = counts;
        _openMainWindow = openMainWindow;
        _userIsBusy = userIsBusy ?? UserNotificationState.IsUserBusy;
        _time = time ?? TimeProvider.System;
    }

    public void Start()
    {
        // Without this guard, a second call would add another Changed handler and double every
        // evaluation.
        if (_started)
        {
            return;
        }

        _started = true;
        _trial.Changed += _ => Post();
        Post();
    }

    private void Post()
    {
        try
        {
            // Changed may be raised off the UI thread, so evaluation is queued onto the
            // dispatcher, where the timer and windows live.
            _dispatcher.BeginInvoke(Evaluate);
        }
        catch (Exception ex)
        {
            TryLog("[trial] card dispatch failed: " + ex.GetType().Name);
        }
    }

    private void Evaluate()
    {
        try
        {
            TrialNoticeFlags flags = TrialNoticeFlags.Parse(
                _settings.GetString("trial.noticeShown"),
                _settings.GetInt("trial.summaryShown", 0));
            TrialStatus status = _trial.Current;
            DateTimeOffset now = _time.GetUtcNow();
            // Any other notice, or none, cancels a pending deferral.
            if (TrialNoticePlanner.Next(status, flags, now, false) != TrialNotice.Summary)
            {
                StopDeferTimer();
                return;
            }

            if (Busy())
            {
                _deferTimer ??= new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                {
                    Interval = SessionCardPresenter.RecheckInterval,
                };
                // Removing before adding keeps exactly one handler on the reused timer, however
                // many busy checks run.
                _deferTimer.Tick -= OnDeferTick;
                _deferTimer.Tick += OnDeferTick;
                _deferTimer.Start();
                return;
            }

            StopDeferTimer();
            // The flag is written before the card is built, so it stays recorded even when Show
            // throws.
            _settings.SetInt("trial.summaryShown", 1);
            Show(status, now);
        }
        catch (Exception ex)
        {
            TryLog("[trial] summary evaluation failed: " + ex.GetType().Name);
        }
    }

    private void OnDeferTick(object? sender, EventArgs e) => Evaluate();

    private bool Busy()
    {
        try
        {
            return _userIsBusy();
        }
        catch
        {
            return false; // cannot tell: present rather than hold forever
        }
    }

    private void StopDeferTimer() => _deferTimer?.Stop();

    private void Show(TrialStatus status, DateTimeOffset now)
    {
        // A trial with no start date yields a period that begins and ends at now.
        DateTimeOffset periodStart = status.StartedUtc ?? now;
        // Counts stop at the trial's end once it has passed, otherwise at now: a trial that ended
        // yesterday is summarised up to yesterday.
        DateTimeOffset periodEnd = status.EndsUtc is { } ends && ends < now ? ends : now;
        TrialSummaryText summary = TrialSummaryBuilder.Build(_counts(periodStart, periodEnd));
        var lines = summary.Lines.Select(text => new SessionCardLine(KindFor(text), text, null)).ToList();
        var content = new SessionCardContent(
            summary.Title, summary.Footer, lines,
            OffersPro: true, IsNothingChanged: false,
            ProLabel: "See plans", DismissLabel: "Continue with Free");

        // Only one summary card stays open; the previous one gives way to the new one.
        _current?.Supersede();
        var card = new SessionCardWindow(content);
        card.ProRequested += () => Guard(() =>
        {
            _openMainWindow();
            LicenseWindow.ShowDialogFor(_license, _telemetry, "trial_summary", () => { });
        });
        card.Closed += (_, _) =>
        {
            // A superseded card that closes later must not clear its replacement.
            if (_current == card)
            {
                _current = null;
            }
        };
        // Set before Show, so a close that lands while Show runs still clears it.
        _current = card;
        card.Show();
        // Quiet marks a summary with nothing to report.
        Guard(() => _telemetry.Track("license_trial_summary_shown", new { quiet = summary.IsEmpty }));
    }

    private static SessionCardLineKind KindFor(string text)
    {
        // Lines are classified by their exact leading text; any line without a known prefix
        // becomes a Note.
        if (text.StartsWith("DravoLix put back", StringComparison.Ordinal))
        {
            return SessionCardLineKind.Verified;
        }

        return text.StartsWith("Switched", StringComparison.Ordinal)
            ? SessionCardLineKind.Changed
            : SessionCardLineKind.Note;
    }

    /// <summary>
    /// Keeps a failing card action or telemetry call from escaping a UI event handler.
    /// </summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            TryLog("[trial] card action failed: " + ex.GetType().Name);
        }
    }

    private void TryLog(string message)
    {
        try
        {
            _log.Line(message);
        }
        catch
        {
            // never let logging break a notification
        }
    }
}
