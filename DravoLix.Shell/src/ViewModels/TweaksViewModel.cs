using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Broker;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Licensing;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The Tweaks page: one <see cref="TweakRowViewModel"/> per tweak of the catalog, applied and
/// reverted through the engine. Each visit re-reads the elevation state; the first visit also
/// detects every tweak's current state.
/// </summary>
public sealed partial class TweaksViewModel : ObservableObject, INavigationAware
{
    private bool _detected;

    public TweaksViewModel(
        ITweakCatalog catalog,
        ITweakEngine engine,
        ILicenseService license,
        IElevationPrompt elevationPrompt,
        ITelemetryService telemetry,
        IBrokerAvailability broker,
        ITweakTierPolicy? tierPolicy = null)
    {
        var policy = tierPolicy ?? new TweakTierPolicy();
        foreach (var tweak in catalog.All)
            Rows.Add(new TweakRowViewModel(tweak, engine, license, policy, elevationPrompt, telemetry, broker));
    }

    /// <summary>Rows in catalog order.</summary>
    public ObservableCollection<TweakRowViewModel> Rows { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DetectAllCommand))]
    private bool _isDetecting;

    public void OnNavigatedTo()
    {
        foreach (var row in Rows)
            row.RefreshElevationState(trackPrompt: true);
        if (!_detected)
        {
            _detected = true;
            _ = DetectAllAsync();
        }
    }

    private bool CanDetectAll() => !IsDetecting;

    [RelayCommand(CanExecute = nameof(CanDetectAll))]
    private async Task DetectAllAsync()
    {
        IsDetecting = true;
        try
        {
            foreach (var row in Rows)
            {
                if (row.DetectCommand.CanExecute(null))
                    await row.DetectCommand.ExecuteAsync(null).ConfigureAwait(true);
            }
        }
        finally
        {
            IsDetecting = false;
        }
    }
}
