/*
 * Holds the stretch screen's bindable state: read-only properties expose the services the module
 * injects, and each [ObservableProperty] field becomes a generated public property that raises
 * change notifications. The text fields start with placeholder messages that stay on screen until
 * they are overwritten.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Modules.Stretch.ViewModels;

public sealed partial class StretchViewModel : ObservableObject
{
    /// <summary>
    /// Getter-only pass-throughs, so bindings can reach the services but cannot swap them.
    /// </summary>
    public DisplayService DisplayService => _display;
    public ScalingService ScalingService => _scaling;
    public NvScalingService NvScalingService => _nvScaling;
    public CustomResolutionCoordinator ResolutionCoordinator => _coordinator;
    public AutoRevertGuard AutoRevertGuard => _revertGuard;
    public ISettingsStore Settings => _settings;
    public ITelemetryService Telemetry => _telemetry;
    public IStretchTierPolicy TierPolicy => _tierPolicy;

    // ── Observable properties ──

    [ObservableProperty] private string _nativeText = "(detecting...)";
    [ObservableProperty] private string _gpuText = "(detecting...)";
    [ObservableProperty] private string _currentText = "(detecting...)";
    [ObservableProperty] private string _statusText =
        "Select a mode and adjust the value. Click Apply to change your display.";
    [ObservableProperty] private bool _revertPending;
    /// <summary>
    /// Starting custom-resolution target is 1280×960 at 60 Hz until the user edits it.
    /// </summary>
    [ObservableProperty] private int _desiredWidth = 1280;
    [ObservableProperty] private int _desiredHeight = 960;
    [ObservableProperty] private int _desiredHz = 60;
    [ObservableProperty] private string _customStatusText = "";
    [ObservableProperty] private bool _customNeedsElevation;
    [ObservableProperty] private bool _autoModeEnabled;
    [ObservableProperty] private string _autoModeStatusText = "";
}
