namespace DravoLix.Shell.ViewModels;

using System;
using System.Collections.Generic;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Licensing.Trial.Summary;
using DravoLix.Core.Platform;

/// <summary>
/// Owns the Home card shown during a trial and the once-each trial notices.
/// </summary>
/// <remarks>
/// The view model only decides and announces; the activity counters are
/// read through a delegate. The button buys nothing: it opens Pro.
/// </remarks>
public sealed partial class TrialCardViewModel : ObservableObject
{
    public const string StartBody = "For now these are on: automatic switching per game, extra game profiles, automatic restore of settings Windows resets, alerts that match your PC, and measurement history. Pro-only tweaks and Coach fixes stay locked. No card, nothing is charged. When it ends you keep the free app.";

    private const string NoticeShownSetting = "trial.noticeShown";

    private readonly ITrialService trial;
    private readonly ISettingsStore settings;
    private readonly Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts> counts;
    private readonly Action<string> openPro;
    private readonly Func<bool> userIsBusy;
    private readonly TimeProvider time;
    private readonly Action<string, object> track;
    private readonly Action<Action> post;
    private readonly HashSet<TrialNotice> announced = [];
    private TrialNotice current;

    [ObservableProperty]
    private bool isVisible;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string body = string.Empty;

    [ObservableProperty]
    private string primaryText = string.Empty;

    [ObservableProperty]
    private string secondaryText = string.Empty;

    /// <summary>Free app behavior does not depend on trial UI creation.</summary>
    public static TrialCardViewModel Hidden { get; } = new();

    /// <summary>
    /// This only fills the members Refresh and the helpers read without a null check. The rest stay
    /// null and are guarded at their use.
    /// </summary>
    private TrialCardViewModel()
    {
        this.userIsBusy = static () => false;
        this.time = TimeProvider.System;
        this.post = static action => action();
    }

    /// <summary>Creates the card over the composition-root services.</summary>
    /// <param name="trial">Trial state; its changes trigger a refresh.</param>
    /// <param name="settings">Settings store for the once-each notice flags.</param>
    /// <param name="counts">Reads the parked activity counters between two times.</param>
    /// <param name="openPro">Opens the Pro comparison.</param>
    /// <param name="userIsBusy">True while the user is busy; notices wait.</param>
    /// <param name="time">Injectable clock.</param>
    /// <param name="track">Best-effort notice analytics; never blocks the card.</param>
    /// <param name="uiPost">Marshaller for background refreshes; injectable for tests.</param>
    public TrialCardViewModel(
        ITrialService trial,
        ISettingsStore settings,
        Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts> counts,
        Action<string> openPro,
        Func<bool> userIsBusy,
        TimeProvider? time = null,
        Action<string, object>? track = null,
        Action<Action>? uiPost = null)
    {
        this.post = uiPost ?? PostToUiThread;
        this.trial = trial;
        this.settings = settings;
        this.counts = counts;
        this.openPro = openPro;
        this.userIsBusy = userIsBusy;
        this.time = time ?? TimeProvider.System;
        this.track = track;

        // State changes are posted through the marshaller.
        trial.Changed += _ => this.post(this.Refresh);
    }

    /// <summary>
    /// Recomputes the card from trial state. Cheap, and safe to call eagerly;
    /// it never starts a trial.
    /// </summary>
    public void Refresh()
    {
        // The Hidden instance has no trial or settings, so Refresh and MarkShown return without
        // doing anything.
        if (this.trial is null || this.settings is null)
        {
            return;
        }

        try
        {
            var now = this.time.GetUtcNow();
            var status = this.trial.Current;
            var flags = TrialNoticeFlags.Parse(this.settings.GetString(NoticeShownSetting));
            // Planner input always claims the summary was seen, so it never picks Summary. Any
            // Summary that still comes back is turned into None on the next lines.
            var notice = TrialNoticePlanner.Next(status, flags with { SummaryShown = true }, now, this.UserIsBusy());
            if (notice is TrialNotice.Summary)
            {
                notice = TrialNotice.None;
            }

            this.current = notice;
            // The set limits the "shown" event to once per notice for this instance, however often
            // Refresh runs. It is not persisted, so a new instance reports again.
            if (notice is not TrialNotice.None && this.announced.Add(notice))
            {
                this.Track("license_trial_notice_shown", new { notice = Name(notice) });
            }

            switch (notice)
            {
                case TrialNotice.Start:
                    this.Title = $"Pro features are on: {status.DaysLeftText}";
                    this.Body = StartBody;
                    this.PrimaryText = "See what's included";
                    this.SecondaryText = "Got it";
                    this.IsVisible = true;
                    break;
                case TrialNotice.Day5:
                    if (status.EndsUtc is { } ends)
                    {
                        // A missing start time makes the window empty (now to now).
                        var used = this.counts?.Invoke(status.StartedUtc ?? now, now);
                        // A null counts delegate yields the zero tally.
                        var tally = used ?? TrialActivityCounts.Zero;
                        this.Title = $"Your Pro week ends on {ends.ToLocalTime():MMMM d}";
                        this.Body = "So far on this PC: " + TrialSummaryBuilder.CountsPhrase(tally)
                            + ". Keep it, or carry on with Free.";
                        this.PrimaryText = "Keep Pro";
                        this.SecondaryText = "Not now";
                        this.IsVisible = true;
                    }
                    else
                    {
                        this.IsVisible = false;
                    }

                    break;
                default:
                    this.IsVisible = false;
                    break;
            }
        }
        catch
        {
            this.IsVisible = false;
        }
    }

    [RelayCommand]
    private void Primary()
    {
        // Capture the notice before marking, because the Refresh that follows overwrites current.
        var notice = this.current;
        this.MarkShown(notice);
        this.openPro?.Invoke("trial_card");
        // Refresh after saving the flag so the card moves on to the next due notice or hides.
        this.Refresh();
    }

    [RelayCommand]
    private void Secondary()
    {
        var notice = this.current;
        this.MarkShown(notice);
        this.Refresh();
    }

    private void MarkShown(TrialNotice notice)
    {
        if (this.settings is null || notice is TrialNotice.None)
        {
            return;
        }

        // Flags are read fresh from settings before each write so any flags already stored are
        // kept.
        var flags = TrialNoticeFlags.Parse(this.settings.GetString(NoticeShownSetting), 0);
        flags = notice switch
        {
            TrialNotice.Start => flags with { StartShown = true },
            TrialNotice.Day5 => flags with { StartShown = true, Day5Shown = true },
            _ => flags,
        };
        this.settings.SetString(NoticeShownSetting, flags.FormatNoticeShown());
    }

    private static void PostToUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF application, as in tests, or when already on the UI thread, the action runs
        // inline. Otherwise it is queued and not awaited.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.InvokeAsync(action);
    }

    private bool UserIsBusy()
    {
        // A failing busy check counts as not busy, so notices are not held back by it.
        try { return this.userIsBusy(); }
        catch { return false; }
    }

    private void Track(string name, object args)
    {
        // Analytics failures are swallowed so they never affect the card.
        try { this.track?.Invoke(name, args); }
        catch { }
    }

    /// <summary>
    /// Only Start and Day5 reach this method, so every other value maps to "start".
    /// </summary>
    private static string Name(TrialNotice notice) => notice switch
    {
        TrialNotice.Day5 => "day5",
        _ => "start",
    };
}
