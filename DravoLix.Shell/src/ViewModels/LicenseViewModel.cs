using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Purchase;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// State for the License window: the current plan, the Pro perks, and the
/// key panel. Activation and deactivation run through <see cref="ILicenseService"/>.
///
/// "Buy now" is catalog driven when a <see cref="PlansClient"/> is supplied.
/// It fetches the plans document and shows one row per plan; choosing a row
/// opens the checkout address for that plan. When the fetch fails, and when
/// no client is supplied, it opens the plans page instead.
///
/// Key collection: after a checkout hop the window, while it is open, waits
/// for the key through a supplied <see cref="ClaimPoller"/>. A success
/// activates Pro. A slow hint appears after ninety seconds. Closing the
/// window stops the waiting.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly string _surface;
    private readonly PlansClient? _plans;
    private readonly ClaimPoller? _poller;
    private readonly Core.Licensing.Trial.ITrialService? _trial;
    private readonly Action<Core.Licensing.Trial.TrialStatus>? _onTrialChanged;
    private readonly Action<string> _openUrl;
    private readonly ILog? _log;
    private readonly CancellationTokenSource _windowOpen = new();

    private PlansDocument? _planDocument;

    public LicenseViewModel(ILicenseService license, ITelemetryService telemetry, string surface = "direct", PlansClient? plans = null,
        ClaimPoller? poller = null, Core.Licensing.Trial.ITrialService? trial = null, Action<string>? openUrl = null, ILog? log = null)
    {
        _log = log;
        _license = license;
        _telemetry = telemetry;
        _surface = surface;
        _plans = plans;
        _poller = poller;
        _trial = trial;
        if (trial is not null)
        {
            // The handler is kept in a field so OnWindowClosed can unsubscribe this same delegate.
            // RunOnUi is needed because the trial may raise Changed off the UI thread.
            _onTrialChanged = _ => RunOnUi(Refresh);
            trial.Changed += _onTrialChanged;
        }
        // UseShellExecute must be true so the URL opens in the default browser. .NET Core and
        // later default it to false.
        _openUrl = openUrl ?? (static url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }));
        Refresh();
    }

    /// <summary>One row per fetched plan. Empty until loaded, or when not used.</summary>
    public ObservableCollection<PlanRowViewModel> Plans { get; } = new();

    [ObservableProperty]
    private bool _isPro;

    /// <summary>Reminder banner flag: true during the lapsed grace window.</summary>
    [ObservableProperty]
    private bool _needsStaleBanner;

    [ObservableProperty]
    private bool _isSubscription;

    /// <summary>True once the Pro subscription has ended.</summary>
    [ObservableProperty]
    private bool _subscriptionEnded;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeactivateCommand))]
    private bool _isBusy;

    /// <summary>True once the plan rows are shown; switches the card to the plan picker.</summary>
    [ObservableProperty]
    private bool _hasPlans;

    /// <summary>True while the app waits for the browser checkout to finish.</summary>
    [ObservableProperty]
    private bool _isWaitingForPayment;

    [ObservableProperty]
    private string _statusLine = "Current plan: Free";

    [ObservableProperty]
    private string _keyText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Each row's CanChoose reads IsWaitingForPayment, so rows must re-query when it flips. This
    /// disables the picker during a wait.
    /// </summary>
    partial void OnIsWaitingForPaymentChanged(bool value)
    {
        foreach (var row in Plans)
            row.RaiseCanChooseChanged();
    }

    /// <summary>Re-reads the current status and refreshes the XAML's perks line.</summary>
    public void Refresh()
    {
        var status = _license.CurrentStatus;
        IsPro = status.Tier == LicenseTier.Pro;
        NeedsStaleBanner = status.NeedsStaleBanner;
        // Ended counts only while not Pro, so a reactivated key hides the ended line.
        SubscriptionEnded = !IsPro && status.SubscriptionEnded;
        IsSubscription = IsPro && LicensePlan.IsSubscription(status.Plan);
        var planName = LicensePlan.DisplayName(status.Plan);
        var proLine = planName is null ? "Pro" : $"Pro ({planName})";
        // Precedence when not Pro: ended subscription first, then the trial line, then the Free
        // line.
        StatusLine = !IsPro
            ? SubscriptionEnded ? "Your Pro subscription has ended." : TrialStatusLine() ?? "Current plan: Free"
            : status.ActivatedUtc is { } activated
                ? $"{proLine} — active since {activated:yyyy-MM-dd}. Thank you!"
                : $"{proLine} — active. Thank you!";
    }

    [RelayCommand]
    private async Task BuyAsync()
    {
        // The in-app picker needs a plans client and a plan document with plans.
        // Everything else opens the plans page.
        if (_plans is not null && Plans.Count == 0)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, because Plans is a
            // bound ObservableCollection.
            var loaded = (await _plans.LoadAsync().ConfigureAwait(true)).Document;
            if (loaded is { Plans.Count: > 0 })
            {
                _planDocument = loaded;
                foreach (var plan in loaded.Plans)
                    Plans.Add(new PlanRowViewModel(plan, ChoosePlan, () => !IsWaitingForPayment));
                HasPlans = true;
                return;
            }
            StatusMessage = "Could not load the plans, opening the plans page instead.";
        }
        else if (HasPlans)
        {
            return; // the picker is already shown.
        }
        OpenPlansPage();
    }

    /// <summary>The plans page in the visitor's browser.</summary>
    private void OpenPlansPage()
    {
        // An ended subscription overrides the constructor surface for both the telemetry and the
        // plans address.
        var surface = SubscriptionEnded ? "subscription_ended" : _surface;
        _telemetry.Track("license_checkout_click", new
        {
            surface
        });
        try
        {
            _openUrl(LicenseCheckout.PlansUrlFor(surface));
        }
        catch
        {
            StatusMessage = "Could not open the browser — visit licensing.example/suite instead.";
        }
    }

    /// <summary>The checkout hop for one plan the visitor chose.</summary>
    private void ChoosePlan(PlanInfo plan)
    {
        // Rows can still be invoked while disabled, so this blocks a second checkout hop during a
        // wait.
        if (IsWaitingForPayment) return;
        var surface = SubscriptionEnded ? "subscription_ended" : _surface;
        _telemetry.Track("license_plan_selected", new
        {
            plan = plan.Id,
            surface
        });
        _telemetry.Track("license_checkout_click", new
        {
            surface
        });
        // The nonce is null when there is no poller. The checkout address is then built without
        // one.
        var nonce = _poller?.BeginPurchase();
        var url = LicenseCheckout.BuyUrlFor(plan.Id, nonce, CheckoutReference.ArmCode(_trial?.Current.Arm),
            surface, _planDocument?.BuyUrl);
        try
        {
            _openUrl(url);
        }
        catch
        {
            StatusMessage = "Could not open the browser — visit licensing.example/suite instead.";
            // When the browser did not open, no hop is tracked and no waiting starts.
            return;
        }
        _telemetry.Track("license_buy_hop_opened", new
        {
            plan = plan.Id,
            surface
        });
        // Without a poller nothing can collect the key. The visitor pastes it by hand.
        if (_poller is null) return;
        IsWaitingForPayment = true;
        StatusMessage = "Finish paying in your browser. This window unlocks Pro by itself.";
        // This runs without being awaited. The guarded wrapper catches every failure, so
        // IsWaitingForPayment cannot stay true and lock the plan rows.
        _ = CollectKeyGuardedAsync(_poller);
    }

    /// <summary>
    /// Runs the key collection with its own failure guard, so a failure
    /// leaves the window responsive.
    /// </summary>
    private async Task CollectKeyGuardedAsync(ClaimPoller poller)
    {
        try
        {
            await CollectKeyAsync(poller).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            try { _log?.Line("[purchase] collecting the key failed: " + ex.GetType().Name); }
            catch { /* never let logging break the fallback */ }
            IsWaitingForPayment = false;
            StatusMessage = "Still waiting? Check your email for the key, or paste it below.";
        }
    }

    private async Task CollectKeyAsync(ClaimPoller poller)
    {
        // The hint token is linked to the window token, so the hint stops when the window closes
        // or when collection finishes. The source is disposed only after the Cancel call below.
        using var slow = CancellationTokenSource.CreateLinkedTokenSource(_windowOpen.Token);
        _ = ShowSlowHintAsync(slow.Token);
        var outcome = await poller.PollWhileOpenAsync(_windowOpen.Token).ConfigureAwait(true);
        // Cancel the hint before clearing the flag, so the hint cannot overwrite the outcome
        // message set below.
        slow.Cancel();
        IsWaitingForPayment = false;
        switch (outcome)
        {
            case ClaimPollOutcome.Activated:
                Refresh();
                StatusMessage = "Pro activated. Thank you!";
                break;
            case ClaimPollOutcome.KeyHeld:
                var held = poller.HeldKey;
                StatusMessage = held is not null
                    ? $"Your key is {held}. Paste it into the box below to activate; we will also keep trying."
                    : "We have your key but could not activate it yet. Paste it below once you are online.";
                break;
            case ClaimPollOutcome.Expired:
                StatusMessage = "Still waiting? Check your email for the key, or paste it below.";
                break;
            case ClaimPollOutcome.Rejected:
                StatusMessage = "We could not activate that key. Check your email for the key and paste it below, or contact support.";
                break;
        }
    }

    private async Task ShowSlowHintAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(90), ct).ConfigureAwait(true);
            // Checked again because the delay can finish just as collection ends. The hint must
            // not replace an outcome message.
            if (IsWaitingForPayment)
                StatusMessage = "Still waiting? Check your email for the key, or paste it below.";
        }
        catch (OperationCanceledException)
        {
            // the window closed or the collection completed before the hint.
        }
    }

    /// <summary>
    /// Stops window-bound background work.
    /// </summary>
    public void OnWindowClosed()
    {
        if (_trial is not null && _onTrialChanged is not null)
            _trial.Changed -= _onTrialChanged;
        // Unsubscribe before cancelling so no Refresh runs for a closed window. Cancelling ends
        // the poll and the slow hint.
        _windowOpen.Cancel();
        _poller?.NoteWindowClosed();
    }

    /// <summary>
    /// The trial may report its changes from a background thread. The
    /// StatusLine is a bound VM property, so the refresh runs on the UI thread.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the UI thread, the action runs
        // inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // This is not awaited, so the trial's thread is never blocked on the UI.
        _ = dispatcher.InvokeAsync(action);
    }

    /// <summary>The status line while a trial is in view, or null for the default line.</summary>
    private string? TrialStatusLine()
    {
        if (_trial is null) return null;
        var trial = _trial.Current;
        // An active trial shows only while its gate is open. An ended trial needs EndsUtc to name
        // the day, for example "March 4" in the local zone.
        if (trial.State == Core.Licensing.Trial.TrialState.Active && trial.GateOpen)
            return $"Pro trial: {trial.DaysLeftText}";
        if (trial.State == Core.Licensing.Trial.TrialState.Ended
            && trial.EndsUtc is { } ended)
            return $"Your Pro week ended on {ended.ToLocalTime().ToString("MMMM d", System.Globalization.CultureInfo.CurrentCulture)}. Free keeps working.";
        return null;
    }

    /// <summary>Caption above the plan options.</summary>
    public string PlansHeading => "Choose a plan";

    /// <summary>
    /// Opens the self-service billing portal in the visitor's browser. If the
    /// browser can't be reached, tells the visitor to check their email.
    /// </summary>
    [RelayCommand]
    private void ManageSubscription()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://billing.stripe.com/p/login/YOUR_PORTAL_ID") { UseShellExecute = true });
        }
        catch
        {
            StatusMessage = "Could not open the browser — to manage your subscription, check the email we sent with your license key.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // IsBusy also updates both commands' CanExecute, so activate and deactivate never overlap.
        // The finally block clears it even when the call throws.
        IsBusy = true;
        StatusMessage = "Activating…";
        try
        {
            var (ok, message) = await _license.ActivateAsync(KeyText).ConfigureAwait(true);
            StatusMessage = message;
            if (ok)
            {
                // The key is cleared only on success, so a rejected key stays in the box for
                // editing.
                KeyText = string.Empty;
                Refresh();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanActivate() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDeactivate))]
    private async Task DeactivateAsync()
    {
        IsBusy = true;
        StatusMessage = "Deactivating…";
        try
        {
            var (ok, message) = await _license.DeactivateAsync().ConfigureAwait(true);
            StatusMessage = message;
            if (ok) Refresh();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDeactivate() => !IsBusy;
}
