using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Modules.Stretch.ViewModels;

/// <summary>
/// One selectable display mode with its caption and hover text. As a record it compares by value.
/// </summary>
public sealed record StretchModeTile(RawDisplayMode Mode, string Label, string Tooltip);

public sealed partial class StretchViewModel : ObservableObject
{
    public StretchViewModel(
        DisplayService displayService,
        ScalingService scalingService,
        NvScalingService nvScalingService,
        CustomResolutionCoordinator resolutionCoordinator,
        AutoRevertGuard autoRevertGuard,
        StretchAutoModeController autoMode,
        ISettingsStore settings,
        ITelemetryService telemetry,
        ILicenseService license,
        StretchTierPolicy tierPolicy,
        IElevationPrompt elevationPrompt)
    {
        DisplayService = displayService;
        ScalingService = scalingService;
        NvScalingService = nvScalingService;
        ResolutionCoordinator = resolutionCoordinator;
        AutoRevertGuard = autoRevertGuard;
        _autoModeController = autoMode;
        Settings = settings;
        Telemetry = telemetry;
        _license = license;
        TierPolicy = tierPolicy;
        _elevationPrompt = elevationPrompt;
    }

    private readonly ILicenseService _license;
    private readonly IElevationPrompt? _elevationPrompt;
    public DisplayService DisplayService { get; }
    public ScalingService ScalingService { get; }
    public NvScalingService NvScalingService { get; }
    public CustomResolutionCoordinator ResolutionCoordinator { get; }
    public AutoRevertGuard AutoRevertGuard { get; }
    /// <summary>
    /// Not exposed to bindings, unlike the services above.
    /// </summary>
    private readonly StretchAutoModeController _autoModeController;
    public ISettingsStore Settings { get; }
    public ITelemetryService Telemetry { get; }
    public StretchTierPolicy TierPolicy { get; }

    // ── Observable properties ──

    [ObservableProperty] private string _nativeText = "(detecting...)";
    /// <summary>
    /// The toolkit generates a public property for each field, such as GpuText, that raises change
    /// notifications. Bindings use those names. The detection texts keep their placeholder until
    /// set.
    /// </summary>
    [ObservableProperty] private string _gpuText = "(detecting...)";
    [ObservableProperty] private string _currentText = "(detecting...)";
    [ObservableProperty] private string _statusText =
        "Select a mode and adjust the value. Click Apply to change your display.";
    [ObservableProperty] private bool _revertPending;
    /// <summary>
    /// The starting target is 1280 by 960 at 60 Hz until the user edits it.
    /// </summary>
    [ObservableProperty] private int _desiredWidth = 1280;
    [ObservableProperty] private int _desiredHeight = 960;
    [ObservableProperty] private int _desiredHz = 60;
    [ObservableProperty] private string _customStatusText = "";
    [ObservableProperty] private bool _customNeedsElevation;
    [ObservableProperty] private bool _autoModeEnabled;
    [ObservableProperty] private string _autoModeStatusText = "";
    [ObservableProperty] private bool _isProUnlocked;
}
