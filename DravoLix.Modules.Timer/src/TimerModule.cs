using DravoLix.Core.Licensing;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Core.Timer;
using DravoLix.Modules.Timer.Views;

namespace DravoLix.Modules.Timer;

/// <summary>
/// Suite module for the timer resolution: on start it restores the persisted Auto Mode choice
/// (default off) on the shared controller, and its screen sets or restores the resolution by
/// hand and switches Auto Mode.
/// </summary>
public sealed class TimerModule : ISuiteModule
{
    private readonly TimerResolutionService _timer;
    private readonly TimerAutoModeController _autoMode;
    private readonly ISettingsStore _settings;
    private readonly ILog _log;
    private TimerViewModel? _viewModel;

    public TimerModule(TimerResolutionService timer, TimerAutoModeController autoMode, ISettingsStore settings, ILog log)
    {
        _timer = timer;
        _autoMode = autoMode;
        _settings = settings;
        _log = log;
    }

    public string Id => "timer";
    public string DisplayName => "Tier1Timer";
    public LicenseTier RequiredTier => LicenseTier.Free;
    public bool RequiresElevationForApply => false;
    public bool IsAvailable { get; private set; }

    /// <summary>
    /// Failure never faults the returned task; it is logged and left in IsAvailable.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            if (_settings.GetInt(AutomationPreferenceKeys.TimerAutoModeEnabled, 0) != 0)
                _autoMode.SetEnabled(true);
            _viewModel = new TimerViewModel(_timer, _autoMode, _settings);
            IsAvailable = true;
        }
        catch (Exception ex)
        {
            _log.Line("[timer] InitializeAsync failed: " + ex.Message);
            IsAvailable = false;
        }
        return Task.CompletedTask;
    }

    public object CreateEntryView()
    {
        if (!IsAvailable || _viewModel is null)
            throw new InvalidOperationException("TimerModule.CreateEntryView called before a successful InitializeAsync.");
        return new TimerView { DataContext = _viewModel };
    }
}
