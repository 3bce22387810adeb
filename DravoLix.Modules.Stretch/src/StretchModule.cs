/*
 * Wires the stretch feature into the suite as a module: InitializeAsync builds the display,
 * scaling, NVIDIA scaling, EDID override and NVIDIA custom-display services, joins several of them
 * in a custom-resolution coordinator, and hands everything to one StretchViewModel.
 * InitializeAsync must run before CreateEntryView, because the view model only exists after a
 * successful initialization. Any exception during setup is logged and leaves IsAvailable false
 * instead of propagating. An Auto Mode controller passed in through the constructor is reused;
 * otherwise one is built during initialization, and Dispose disposes whichever one is held.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;
using DravoLix.Modules.Stretch.Views;
using DravoLix.Modules.Stretch.ViewModels;

namespace DravoLix.Modules.Stretch;

public sealed class StretchModule : ISuiteModule, IDisposable
{
    private readonly IAppPaths _appPaths;
    private readonly ILog _log;
    private readonly ITelemetryService _telemetry;
    private readonly ISettingsStore _settings;
    private readonly GameWatchList _games;
    private readonly IGameProfileStore _profileStore;
    private readonly ILicenseService _license;
    private readonly IElevationPrompt _elevationPrompt;
    // Shared Auto Mode controller. If null, the module constructs its own.
    private StretchAutoModeController? _autoMode;
    private StretchViewModel? _viewModel;

    public StretchModule(
        IAppPaths appPaths,
        ILog log,
        ITelemetryService telemetry,
        ISettingsStore settings,
        GameWatchList games,
        IGameProfileStore profileStore,
        ILicenseService license,
        IElevationPrompt elevationPrompt,
        StretchAutoModeController? sharedAutoMode = null)
    {
        // Stored even when null; InitializeAsync fills the gap later with its own controller.
        _autoMode        = sharedAutoMode;
        _appPaths        = appPaths;
        _log             = log;
        _telemetry       = telemetry;
        _settings        = settings;
        _games           = games;
        _profileStore    = profileStore;
        _license         = license;
        _elevationPrompt = elevationPrompt;
    }

    public string Id => "stretch";
    public string DisplayName => "Tier1Stretch";
    public LicenseTier RequiredTier => LicenseTier.Free;
    public bool RequiresElevationForApply => true;

    /// <summary>
    /// Stays false until InitializeAsync has run every construction step without throwing.
    /// </summary>
    public bool IsAvailable { get; private set; }

    /// <summary>
    /// All work runs synchronously on the caller's thread, and the returned task is already
    /// completed whether setup succeeded or failed; the token is not consulted.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            _appPaths.GetModuleDataDirectory(Id);

            var displayService = new DisplayService(Win32DisplayApi.Instance, _log);
            displayService.Initialize();

            var scalingService = new ScalingService(Win32GpuAdapterProbe.Instance, Win32ScalingRegistryFacade.Instance);
            // Vendor detection reads PrimaryDeviceString, so it has to come after
            // displayService.Initialize().
            scalingService.DetectVendor(displayService.PrimaryDeviceString);

            var nvService = new NvScalingService(new Win32NvApiFacade());
            nvService.Initialize();

            var edidService = new EdidOverrideService(new Win32EdidRegistryFacade(_log), _log);
            edidService.Initialize(displayService.PrimaryDeviceName);

            var nvCustomDisplayService = new NvCustomDisplayService(new Win32NvidiaAdapterRegistryFacade(_log), _log);
            nvCustomDisplayService.Initialize(displayService.PrimaryDeviceString);

            var coordinator = new CustomResolutionCoordinator(displayService, nvService, edidService, nvCustomDisplayService, _log);
            var autoRevertGuard = new AutoRevertGuard(Win32DeferredActionScheduler.Instance);

            // If a shared controller wasn't supplied, construct one.
            _autoMode ??= new StretchAutoModeController(
                _games, _profileStore,
                displayService, scalingService, nvService, _telemetry, _log,
                (IProfileLockPolicy?)null, (Func<bool>?)null);

            var tierPolicy = new StretchTierPolicy();
            _viewModel = new StretchViewModel(
                displayService,
                scalingService,
                nvService,
                coordinator,
                autoRevertGuard,
                _autoMode,
                _settings,
                _telemetry,
                _license,
                tierPolicy,
                _elevationPrompt);

            // Reached only when every service and the view model were built, so availability
            // implies a non-null view model.
            IsAvailable = true;
        }
        catch (Exception ex)
        {
            // Only the message is logged, so the stack trace is lost and callers must check
            // IsAvailable instead of catching.
            _log.Line("[stretch] InitializeAsync failed: " + ex.Message);
            IsAvailable = false;
        }
        return Task.CompletedTask;
    }

    public object CreateEntryView()
    {
        // Each call creates a fresh view bound to the same shared view model; if initialization
        // failed, the DataContext is null.
        return new StretchView { DataContext = _viewModel };
    }

    public void Dispose()
    {
        // The controller is disposed even when it was supplied from outside.
        _autoMode?.Dispose();
    }
}
