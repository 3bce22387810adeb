using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Licensing;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// One module's tile in the unified shell UI: shows whether the module loaded correctly
/// (initialized / failed / not yet implemented), gates the module's main UI behind its
/// LicenseTier, and lazily hosts that UI on first open.
/// </summary>
public sealed partial class ModuleTileViewModel : ObservableObject, INavigationAware
{
    private readonly ISuiteModule _module;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly Func<Task>? _ensureAllInitialized;

    public ModuleTileViewModel(
        ISuiteModule module,
        ILicenseService license,
        ITelemetryService telemetry,
        Func<Task>? ensureAllInitialized = null)
    {
        _module = module;
        _license = license;
        _telemetry = telemetry;
        _ensureAllInitialized = ensureAllInitialized;
    }

    public string Id => _module.Id;
    public string DisplayName => _module.DisplayName;
    public LicenseTier RequiredTier => _module.RequiredTier;
    public bool RequiresElevationForApply => _module.RequiresElevationForApply;

    /// <summary>True when this tile is locked behind a tier the current license doesn't grant.</summary>
    public bool IsLocked => RequiredTier == LicenseTier.Pro && _license.CurrentStatus.Tier != LicenseTier.Pro;

    /// <summary>
    /// Fires when this module's tile becomes the visible content: waits for the shared
    /// initialization to finish (when provided), then re-checks the license and opens the module UI.
    /// </summary>
    public void OnNavigatedTo()
    {
        // The task is discarded, so navigation returns at once and the module UI appears only
        // after shared initialization completes.
        _ = ShowAsync();
    }

    private async Task ShowAsync()
    {
        if (_ensureAllInitialized != null)
        {
            // ConfigureAwait(true) resumes on the UI thread, which the property notification and
            // view creation below need.
            await _ensureAllInitialized().ConfigureAwait(true);
        }

        // IsLocked is computed and never raises its own change, so bindings are told to re-read it
        // in case the license changed.
        OnPropertyChanged(nameof(IsLocked));
        Open();
    }

    /// <summary>
    /// Initializes this module and surfaces its outcome on the tile. A NotImplementedException
    /// from the module is reported as "not yet implemented" rather than as a failure.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        try
        {
            // Task.Run keeps module start-up off the UI thread; resuming on it lets the observable
            // setters below notify bindings there.
            await Task.Run(() => _module.InitializeAsync(ct), ct).ConfigureAwait(true);
            IsAvailable = _module.IsAvailable;
            StatusText = IsAvailable ? "Ready." : "Initialized, but reported unavailable.";
        }
        catch (NotImplementedException)
        {
            IsAvailable = false;
            StatusText = "Not yet implemented — this module's owning work package hasn't landed.";
        }
        catch (Exception e)
        {
            IsAvailable = false;
            // Cancellation of ct also lands here and is shown as a failure.
            StatusText = $"Initialization failed: {e.Message}";
        }
    }

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private string _statusText = "Not initialized.";

    [ObservableProperty]
    private object? _entryView;

    [RelayCommand]
    private void Open()
    {
        // Only a locked tile records the upsell; an unavailable one just stays closed.
        if (!IsAvailable || IsLocked)
        {
            if (IsLocked)
            {
                _telemetry.Track("license_upsell_shown", new { surface = "module_tile", module_id = _module.Id });
            }

            return;
        }

        // The view is built once and reused on later visits.
        EntryView ??= _module.CreateEntryView();
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        LicenseWindow.ShowDialogFor(_license, _telemetry, surface: "module_tile", onActivated: () =>
        {
            OnPropertyChanged(nameof(IsLocked));
            Open();
        });
    }
}
