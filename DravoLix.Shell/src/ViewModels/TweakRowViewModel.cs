/*
 * Wraps a single tweak for one list row, exposing its metadata and running detect, apply and
 * revert through the tweak engine on thread-pool threads. Apply and revert both end by re-running
 * detection, so State and StateSummary show the machine's state afterward. IsBusy, NeedsElevation
 * and NeedsManualFix gate the commands and the Apply button. Elevation need is recomputed from the
 * tweak, the process elevation and broker availability. The elevation telemetry event is sent at
 * most once per row instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Broker;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Licensing;

namespace DravoLix.Shell.ViewModels;

/// <summary>One tweak row (§5.11): state, before/after impact, capabilities, safety explanation.</summary>
public sealed partial class TweakRowViewModel : ObservableObject
{
    private readonly ITweak _tweak;
    private readonly ITweakEngine _engine;
    private readonly ILicenseService _license;
    private readonly ITweakTierPolicy _tierPolicy;
    private readonly IElevationPrompt _elevationPrompt;
    private readonly ITelemetryService _telemetry;
    private readonly IBrokerAvailability _broker;
    /// <summary>
    /// Set by the first elevation telemetry event and never reset, which limits each instance to
    /// one such event.
    /// </summary>
    private bool _elevationPromptedTracked;

    public TweakRowViewModel(
        ITweak tweak,
        ITweakEngine engine,
        ILicenseService license,
        ITweakTierPolicy tierPolicy,
        IElevationPrompt elevationPrompt,
        ITelemetryService telemetry,
        IBrokerAvailability broker)
    {
        _tweak = tweak;
        _engine = engine;
        _license = license;
        _tierPolicy = tierPolicy;
        _elevationPrompt = elevationPrompt;
        _telemetry = telemetry;
        _broker = broker;

        var impact = tweak.LastMeasuredImpact;
        ImpactSummary = impact?.Summary ?? "Not yet measured on this machine.";
        // Passing false keeps construction from sending the elevation telemetry event; only a call
        // with true can record it.
        RefreshElevationState(trackPrompt: false);

        if (tweak is IManualFixTweak manualFix)
        {
            NeedsManualFix = manualFix.RequiresManualFix;
            ManualFixUri = manualFix.ManualFixUri;
            // A null label from the tweak keeps the field's default "Open Windows Settings".
            ManualFixLabel = manualFix.ManualFixLabel ?? ManualFixLabel;
            if (NeedsManualFix)
            {
                // Preloads the message so the row explains why Apply is hidden before any apply
                // attempt.
                LastError = TweakFailureMessages.For(TweakFailureReason.ManualFixRequired);
            }
        }
    }

    public string Id => _tweak.Id;
    public string Name => _tweak.Name;
    public TweakCategory Category => _tweak.Category;
    public TweakRisk Risk => _tweak.Risk;
    public string Explanation => _tweak.Explanation;
    public string ArticleUrl => _tweak.ArticleUrl;
    public string ImpactSummary { get; }

    /// <summary>True for detect-only tweaks — no Apply surface at all.</summary>
    public bool IsDetectOnly => _tweak is not IApplicableTweak;

    /// <summary>True when this row's tweak needs an unlock the license doesn't grant (§34).</summary>
    public bool IsLocked => !_tierPolicy.IsUnlocked(_tweak, _license.CurrentStatus);

    /// <summary>False when this row shows the restart/MSIX prompt instead of Apply.</summary>
    public bool ShowApplyButton => !NeedsElevation && !NeedsManualFix;

    [ObservableProperty]
    private TweakState _state;

    [ObservableProperty]
    private string _stateSummary = "Not yet checked.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    [NotifyCanExecuteChangedFor(nameof(DetectCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _lastError;

    /// <summary>True when this row's tweak needs elevation and the shell is not elevated.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _needsElevation;

    /// <summary>True when this row's tweak requires a user step in Windows Settings.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _needsManualFix;

    [ObservableProperty]
    private string? _manualFixUri;

    [ObservableProperty]
    private string _manualFixLabel = "Open Windows Settings";

    /// <summary>
    /// ShowApplyButton is computed, so it has no generated notification and must be raised whenever
    /// either of its inputs changes.
    /// </summary>
    partial void OnNeedsElevationChanged(bool value) => OnPropertyChanged(nameof(ShowApplyButton));

    partial void OnNeedsManualFixChanged(bool value) => OnPropertyChanged(nameof(ShowApplyButton));

    [RelayCommand(CanExecute = nameof(CanDetect))]
    private async Task DetectAsync()
    {
        // Through NotifyCanExecuteChangedFor, this disables Apply, Revert and Detect until the
        // finally block resets it.
        IsBusy = true;
        try
        {
            // Passes a default token, so detection cannot be cancelled from here.
            var result = await OffUiThread(() => _tweak.DetectAsync(default));
            State = result.State;
            StateSummary = result.Summary;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDetect() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // Besides binding the applicable tweak, this returns before IsBusy is touched when the
        // tweak is detect-only or locked.
        if (_tweak is not IApplicableTweak applicable || IsLocked)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The engine takes a batch; a one-element array makes the transaction cover only this
            // tweak.
            var transaction = await OffUiThread(() => _engine.ApplyAsync(new[] { applicable }, default));
            // A committed apply clears any earlier error, including the preloaded manual-fix
            // message.
            LastError = transaction.IsCommitted ? null : TweakFailureMessages.For(transaction.FailureReason);
            // A NotElevated failure sets NeedsElevation even if RefreshElevationState had cleared
            // it. That hides Apply and disables the command.
            if (transaction.FailureReason == TweakFailureReason.NotElevated)
            {
                NeedsElevation = true;
                TrackElevationPromptedOnce();
            }

            // The nested DetectAsync already resets IsBusy when it finishes. The outer finally
            // still matters if the engine call throws first.
            await DetectAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanApply() => !IsBusy && !IsDetectOnly && !IsLocked && !NeedsElevation && !NeedsManualFix;

    [RelayCommand]
    private void RestartAsAdministrator()
    {
        // When ShouldExit is false the process keeps running, and Detail is shown as the row's
        // error.
        var result = _elevationPrompt.RestartElevated("tweak_row");
        if (!result.ShouldExit)
        {
            LastError = result.Detail;
        }
    }

    [RelayCommand]
    private void OpenManualFix()
    {
        if (ManualFixUri == null)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the URI open through its registered handler instead of being
            // started as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ManualFixUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            LastError = "Could not open Windows Settings: " + ex.Message;
        }
    }

    public void RefreshElevationState(bool trackPrompt)
    {
        // Elevation is needed only if the tweak requires it, the process is not elevated, and no
        // broker is available.
        NeedsElevation = _tweak.NeedsElevation()
            && !_elevationPrompt.IsElevated
            && !_broker.IsAvailable;
        if (NeedsElevation && trackPrompt)
        {
            TrackElevationPromptedOnce();
        }
    }

    private void TrackElevationPromptedOnce()
    {
        if (_elevationPromptedTracked)
        {
            return;
        }

        _elevationPromptedTracked = true;
        _telemetry.Track("tune_elevation_prompted", new { source = "tweak_row", tweakId = Id });
    }

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private async Task RevertAsync()
    {
        if (_tweak is not IApplicableTweak)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Takes the first committed transaction in History order that includes this tweak. If
            // none matches, nothing is reverted, but detection still runs.
            ITweakTransaction? owningTransaction = _engine.History.FirstOrDefault(
                t => t.IsCommitted && t.TweakIds.Contains(Id));
            if (owningTransaction != null)
            {
                // OffUiThread needs a Task<T>, so the lambda returns a placeholder true.
                await OffUiThread(async () =>
                {
                    await _engine.RevertTransactionAsync(owningTransaction.Id, default).ConfigureAwait(false);
                    return true;
                });
            }

            await DetectAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// State raises no can-execute notification of its own; the IsBusy reset after detection is
    /// what re-queries this.
    /// </summary>
    private bool CanRevert() => !IsBusy && !IsDetectOnly && State != TweakState.NotApplied;

    /// <summary>
    /// Task.Run keeps synchronous work inside the tweak or engine off the caller's thread. Property
    /// updates happen after the await returns to the caller's context.
    /// </summary>
    private static Task<T> OffUiThread<T>(Func<Task<T>> work) => Task.Run(work);
}
