using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Platform;
using DravoLix.Core.Timer;

namespace DravoLix.Modules.Timer;

/// <summary>
/// The Timer screen: Auto Mode on or off (persisted), and setting 0.5 ms or restoring the
/// Windows default by hand.
/// </summary>
public sealed partial class TimerViewModel : ObservableObject
{
    private const double ManualMs = 0.5;

    private readonly TimerResolutionService _timer;
    private readonly TimerAutoModeController _autoMode;
    private readonly ISettingsStore _settings;
    /// <summary>Set while the controller's state is mirrored, so mirroring never writes back.</summary>
    private bool _mirroring;

    public TimerViewModel(TimerResolutionService timer, TimerAutoModeController autoMode, ISettingsStore settings)
    {
        _timer = timer;
        _autoMode = autoMode;
        _settings = settings;
        // Mirror before subscribing, so the initial value comes from the controller and is not
        // written back to it or to the settings store.
        Mirror(_autoMode.IsEnabled);
        _autoMode.EnabledChanged += OnControllerEnabledChanged;
        // The backing field is set directly because no change notification is needed yet; the text
        // shows whether a resolution is already held when the screen is built.
        _statusText = _timer.IsApplied ? "DravoLix holds a timer resolution." : "Windows default timer resolution.";
    }

    [ObservableProperty]
    private bool _autoModeEnabled;

    [ObservableProperty]
    private string _statusText;

    [RelayCommand]
    private void Apply()
    {
        var result = _timer.Apply(ManualMs);
        // The status shows the period actually granted, which can differ from the 0.5 ms
        // requested; F3 prints it as, for example, "0.500".
        StatusText = result.Success
            ? string.Format(CultureInfo.CurrentCulture, "Timer resolution set to {0:F3} ms.", result.ActualMs)
            : "Could not set the timer resolution.";
    }

    [RelayCommand]
    private void Restore()
    {
        _timer.Restore();
        // Success is judged by reading IsApplied after the call, so a restore that leaves the
        // resolution held reports failure.
        StatusText = _timer.IsApplied ? "Could not restore the default." : "Windows default timer resolution.";
    }

    partial void OnAutoModeEnabledChanged(bool value)
    {
        // Skips changes made by Mirror, so a controller change is not echoed back to the
        // controller or saved a second time.
        if (_mirroring) return;
        _autoMode.SetEnabled(value);
        _settings.SetInt(AutomationPreferenceKeys.TimerAutoModeEnabled, value ? 1 : 0);
    }

    private void OnControllerEnabledChanged(bool enabled)
    {
        // The controller may be switched from another page or thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application, or when already on its thread, mirror at once; otherwise post
        // the change to the UI thread that owns the bound property.
        if (dispatcher is null || dispatcher.CheckAccess()) Mirror(enabled);
        else dispatcher.InvokeAsync(() => Mirror(enabled));
    }

    private void Mirror(bool enabled)
    {
        // The change callback runs synchronously inside the property set, so the flag only needs
        // to cover that one assignment.
        _mirroring = true;
        AutoModeEnabled = enabled;
        _mirroring = false;
    }
}
