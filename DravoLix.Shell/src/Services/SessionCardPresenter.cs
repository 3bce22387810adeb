using System.Windows.Threading;
using DravoLix.Core.Checkup;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.Services;

/// <summary>
/// Shows the post-game card when the session tracker reports a game exit. The card waits while
/// the user is busy and rechecks every <see cref="RecheckInterval"/>; a newer session's card
/// replaces one still waiting or showing. When the checkup measured this session, the card
/// points at the checkup report instead of Pro.
/// </summary>
public sealed class SessionCardPresenter
{
    /// <summary>How often a card held for a busy user checks again (shared by the upkeep and trial cards).</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);

    private readonly GameSessionTracker _tracker;
    private readonly CheckupCoordinator _checkup;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly Dispatcher _dispatcher;
    private readonly Action _openMainWindow;
    private readonly Action _openCheckup;
    private readonly Func<bool> _userIsBusy;
    private SessionCardWindow? _current;
    private DispatcherTimer? _deferTimer;
    private bool _started;

    public SessionCardPresenter(GameSessionTracker tracker, CheckupCoordinator checkup, ILicenseService license,
        ITelemetryService telemetry, ILog log, Dispatcher dispatcher, Action openMainWindow, Action openCheckup,
        Func<bool>? userIsBusy = null)
    {
        _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        _checkup = checkup ?? throw new ArgumentNullException(nameof(checkup));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _openMainWindow = openMainWindow ?? throw new ArgumentNullException(nameof(openMainWindow));
        _openCheckup = openCheckup ?? throw new ArgumentNullException(nameof(openCheckup));
        _userIsBusy = userIsBusy ?? UserNotificationState.IsUserBusy;
    }

    /// <summary>Subscribes to the tracker's game exits; a second call does nothing.</summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _tracker.SessionEnded += OnSessionEnded;
    }

    // Raised on the tracker's finishing thread.
    private void OnSessionEnded(GameSessionSummary summary)
    {
        try
        {
            var content = SessionCardContent.From(summary);
            if (_checkup.BaselineCameFrom(summary.ExeName, summary.StartedUtc, summary.EndedUtc))
            {
                content = content.WithCheckupReady();
            }

            _dispatcher.BeginInvoke(() => ShowWhenUserIsFree(content));
        }
        catch (Exception ex)
        {
            TryLog("[sessions] card failed: " + ex.Message);
        }
    }

    private void ShowWhenUserIsFree(SessionCardContent content)
    {
        try
        {
            _deferTimer?.Stop();
            _deferTimer = null;
            bool busy;
            try { busy = _userIsBusy(); }
            catch { busy = false; } // can't tell: show rather than withhold

            if (busy)
            {
                var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = RecheckInterval };
                timer.Tick += (_, _) => ShowWhenUserIsFree(content);
                _deferTimer = timer;
                timer.Start();
                return;
            }

            Show(content);
        }
        catch (Exception ex)
        {
            TryLog("[sessions] card scheduling failed: " + ex.Message);
        }
    }

    private void Show(SessionCardContent content)
    {
        _current?.Supersede();
        var card = new SessionCardWindow(content);
        card.OpenRequested += () => Guard(content.OpensCheckup ? _openCheckup : _openMainWindow);
        card.ProRequested += () => Guard(() =>
        {
            _openMainWindow();
            LicenseWindow.ShowDialogFor(_license, _telemetry, "session_card", () => { });
        });
        card.Closed += (_, _) =>
        {
            if (ReferenceEquals(_current, card))
            {
                _current = null;
            }
        };
        _current = card;
        card.Show();
        Guard(() => _telemetry.Track("session_card_shown", new
        {
            offersPro = content.OffersPro, nothingChanged = content.IsNothingChanged, checkup = content.OpensCheckup,
        }));
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { TryLog("[sessions] card action failed: " + ex.Message); }
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
