using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Licensing;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Modules.Stretch.ViewModels;

public sealed partial class StretchViewModel : ObservableObject
{
    private readonly DisplayService _display;
    private readonly ScalingService _scaling;
    private readonly NvScalingService _nvScaling;
    private readonly CustomResolutionCoordinator _coordinator;
    private readonly AutoRevertGuard _revertGuard;
    /// <summary>
    /// Not exposed to bindings, unlike the services above.
    /// </summary>
    private readonly StretchAutoModeController _autoMode;
    private readonly ISettingsStore _settings;
    private readonly ITelemetryService _telemetry;
    private readonly ILicenseService _license;
    private readonly IStretchTierPolicy _tierPolicy;
    private readonly IElevationPrompt _elevationPrompt;

    private const string AutoModeEnabledSettingKey = "stretch.autoModeEnabled";

    // Set while the persisted Auto Mode preference is being applied programmatically,
    // so OnAutoModeEnabledChanged knows not to treat it as a user-initiated upgrade prompt.
    private bool _isLoadingAutoModePreference;

    public ObservableCollection<StretchModeTile> Tiles { get; } = new();

    // Drives the inline "Pro required" upgrade prompt for the recurring Stretch
    // Auto Mode entitlement. Refreshed from _license.CurrentStatus on
    // construction, before creating a custom resolution and whenever the
    // Auto Mode upsell is shown.
    [ObservableProperty] private bool _isProUnlocked;

    public StretchViewModel(DisplayService display, ScalingService scaling, NvScalingService nvScaling, CustomResolutionCoordinator coordinator, AutoRevertGuard revertGuard, StretchAutoModeController autoMode, ISettingsStore settings, ITelemetryService telemetry, ILicenseService license, IStretchTierPolicy tierPolicy, IElevationPrompt elevationPrompt)
    {
        _display = display;
        _scaling = scaling;
        _nvScaling = nvScaling;
        _coordinator = coordinator;
        _revertGuard = revertGuard;
        _autoMode = autoMode;
        _settings = settings;
        _telemetry = telemetry;
        _license = license;
        _tierPolicy = tierPolicy;
        _elevationPrompt = elevationPrompt;

        NativeText = $"{_display.NativeMode.Width} × {_display.NativeMode.Height}";
        GpuText = _scaling.VendorName;
        RefreshCurrent();
        RebuildTiles();
        RefreshLicenseState();

        // Restore the persisted Auto Mode preference (default OFF). Auto Mode is
        // only restored for accounts that still hold the entitlement; otherwise
        // it stays OFF without showing an upgrade prompt on launch.
        var restoredAutoMode = _settings.GetInt(AutoModeEnabledSettingKey, 0) != 0
                                && _tierPolicy.CanEnableAutoMode(_license);
        // The flag makes OnAutoModeEnabledChanged return early, so restoring the preference
        // neither rewrites the stored setting nor calls the controller from the handler.
        _isLoadingAutoModePreference = true;
        AutoModeEnabled = restoredAutoMode;
        _isLoadingAutoModePreference = false;
        if (restoredAutoMode)
        {
            // The handler was skipped above, so the controller has to be enabled here directly.
            // Otherwise the switch would show ON while Auto Mode never runs.
            _autoMode.SetEnabled(true);
        }

        // Keep the Auto Mode switch in sync with the controller state, whoever
        // enabled or disabled it.
        _autoMode.EnabledChanged += OnControllerEnabledChanged;
    }

    /// <summary>
    /// Refreshes the "Pro required" prompt's visibility from the license status.
    /// Checks only the locally cached status.
    /// </summary>
    private void RefreshLicenseState()
    {
        IsProUnlocked = _license.CurrentStatus.HasRecurringPro();
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        _telemetry.Track("license_checkout_click", new { entitlement = "stretch_auto_mode" });
        try
        {
            // UseShellExecute must be true on .NET for Process.Start to open a URL through the
            // default browser instead of treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseCheckout.PlansUrlFor("stretch_auto_mode")) { UseShellExecute = true });
        }
        catch
        {
            CustomStatusText = "Could not open the browser — visit suite-vendor.example/plans instead.";
        }
    }

    private void RebuildTiles()
    {
        // Tiles are cleared and rebuilt from the display service over the fixed candidates and the
        // custom sizes, each once, so a created or removed custom resolution appears or disappears
        // on the next rebuild.
        Tiles.Clear();
        foreach (var mode in _display.GetAvailableStretchModes(StretchCandidates.All.Union(_coordinator.CustomSizes)))
        {
            Tiles.Add(new StretchModeTile(
                Mode: mode,
                Headline: StretchDisplayMode.ResolutionLabel(mode),
                Caption: $"{StretchDisplayMode.AspectLabel(mode)} stretched · {mode.Frequency} Hz"));
        }
    }

    private void RefreshCurrent()
    {
        var current = _display.CaptureCurrentMode(_display.PrimaryDeviceName);
        CurrentText = $"{current.Width} × {current.Height} @ {current.Frequency}Hz";
    }

    [RelayCommand]
    private void Apply(RawDisplayMode mode)
    {
        var result = _display.Apply(mode);
        if (!result.Success)
        {
            StatusText = result.Message;
            return;
        }

        RefreshCurrent();

        // Prefer the driver's own full-panel scaling mode (NVAPI) over the GDI path.
        if (!_nvScaling.Available || !_nvScaling.ApplyFullPanelScaling(out var nvDetail))
        {
            var gdi = _scaling.TrySetFullPanelScaling(out var gdiDetail);
            switch (gdi)
            {
                case ScalingResult.Unsupported:
                case ScalingResult.NotWritten:
                    // Unsupported here is informational: vendor unknown, or a
                    // vendor without a defined per-resolution scaling override.
                    StatusText = gdiDetail;
                    break;
            }
        }

        // KeepApplied reads this field to know which mode to confirm and report. It is set before
        // arming so the confirm path always sees the mode just applied.
        _pendingRevertMode = mode;
        RevertPending = true;
        // The 15-second timeout is repeated in both status messages. Change all three together.
        _revertGuard.Arm(() =>
        {
            _display.RevertToNative();
            RefreshCurrent();
            RevertPending = false;
            StatusText = "Reverted to native (settings not confirmed within 15 seconds).";
        }, 15);
        StatusText = $"Applied {StretchDisplayMode.ResolutionLabel(mode)} ({StretchDisplayMode.AspectLabel(mode)}). Reverting automatically in 15s unless kept.";
    }

    [RelayCommand]
    private void KeepApplied()
    {
        // Returns without effect when no mode has been applied in this session.
        if (_pendingRevertMode is not { } mode) return;
        _revertGuard.Confirm();
        RevertPending = false;
        StatusText = $"Keeping {StretchDisplayMode.ResolutionLabel(mode)} ({StretchDisplayMode.AspectLabel(mode)} stretched).";
        _telemetry.Track("stretch_applied", new { width = mode.Width, height = mode.Height, hz = mode.Frequency, auto = false });
    }

    [RelayCommand]
    private void RevertPendingNow()
    {
        // Confirm is called first, as in KeepApplied, so the armed callback is not left pending
        // while the revert happens here.
        _revertGuard.Confirm();
        _display.RevertToNative();
        RefreshCurrent();
        RevertPending = false;
        StatusText = "Reverted to native.";
    }

    [RelayCommand]
    private void Revert()
    {
        var result = _display.RevertToNative();
        RefreshCurrent();
        StatusText = result.Message;
    }

    [RelayCommand]
    private void CreateCustom()
    {
        // Accepted size ranges from 640×480 to 7680×4320 inclusive. Each axis is checked on its
        // own.
        if (DesiredWidth < 640 || DesiredHeight < 480 || DesiredWidth > 7680 || DesiredHeight > 4320)
        {
            CustomStatusText = "Enter a valid width and height (e.g. 1280 × 1080).";
            return;
        }
        // Each axis is also capped at the native size, since these modes are meant to be stretched
        // down from native.
        if (DesiredWidth > _display.NativeMode.Width || DesiredHeight > _display.NativeMode.Height)
        {
            CustomStatusText = $"Custom width/height must not exceed native {_display.NativeMode.Width}×{_display.NativeMode.Height}.";
            return;
        }

        // Clamp the requested refresh rate to the highest rate the driver
        // reports for this monitor at its native resolution.
        var nativeHz = _display.NativeMode.Frequency;
        // The highest refresh rate listed at native size, but never below the native mode's own
        // rate. For example, native 60 Hz with listed 60 and 144 gives 144. DefaultIfEmpty(0)
        // stops Max from throwing when no native-size mode is listed, and Math.Max then falls back
        // to nativeHz.
        var monitorMaxHz = Math.Max(nativeHz, _display.SupportedModes
            .Where(m => m.Width == _display.NativeMode.Width && m.Height == _display.NativeMode.Height)
            .Select(m => m.Frequency)
            .DefaultIfEmpty(0)
            .Max());
        // Zero means "use native" and skips the range check. Any other value must lie between 24
        // and monitorMaxHz inclusive.
        if (DesiredHz != 0 && (DesiredHz < 24 || DesiredHz > monitorMaxHz))
        {
            CustomStatusText = $"Refresh rate must be between 24 and {monitorMaxHz} Hz (this monitor's maximum), or 0 for native.";
            return;
        }

        // The elevation check runs before the licence and tier check. A non-elevated user is told
        // to restart and never reaches the custom-resolution limit message.
        if (!_elevationPrompt.IsElevated)
        {
            CustomNeedsElevation = true;
            CustomStatusText = "Creating a custom resolution writes your monitor's settings, which needs administrator rights. Restart as administrator, then press Create again.";
            return;
        }
        CustomNeedsElevation = false;

        // Free tier includes one custom resolution; more require Pro.
        RefreshLicenseState();
        if (!_tierPolicy.CanCreateCustomResolution(_coordinator.HasOtherCustomResolution(DesiredWidth, DesiredHeight), _license.CurrentStatus))
        {
            CustomStatusText = _tierPolicy.CustomResolutionLimitMessage;
            return;
        }

        var result = _coordinator.Create(DesiredWidth, DesiredHeight, DesiredHz);
        if (result.Success)
        {
            RebuildTiles();
            RefreshCurrent();
            // Validation above lets only 0 through as a non-positive rate, so this branch means a
            // native-rate mode.
            CustomStatusText = DesiredHz <= 0
                ? $"{DesiredWidth}×{DesiredHeight} created."
                : $"{DesiredWidth}×{DesiredHeight} @ {DesiredHz} Hz created.";
            _telemetry.Track("stretch_custom_created", new { width = DesiredWidth, height = DesiredHeight, hz = DesiredHz, route = result.Route, strategy = result.Strategy, timingSource = result.TimingSource });
        }
        else
        {
            CustomStatusText = result.Detail;
            _telemetry.Track("stretch_custom_failed", new { width = DesiredWidth, height = DesiredHeight, detail = result.Detail, route = result.Route, strategy = result.Strategy, timingSource = result.TimingSource });
        }
    }

    [RelayCommand]
    private void RemoveCustom()
    {
        if (!_elevationPrompt.IsElevated)
        {
            CustomNeedsElevation = true;
            CustomStatusText = "Removing a custom resolution writes your monitor's settings, which needs administrator rights. Restart as administrator, then press Remove again.";
            return;
        }
        CustomNeedsElevation = false;

        var result = _coordinator.Remove();
        CustomStatusText = result.Detail;
        if (result.Success)
        {
            RebuildTiles();
            RefreshCurrent();
        }
    }

    [RelayCommand]
    private void RestartAsAdministrator()
    {
        var launch = _elevationPrompt.RestartElevated("stretch_custom");
        if (!launch.ShouldExit)
        {
            CustomStatusText = launch.Detail;
        }
    }

    partial void OnAutoModeEnabledChanged(bool value)
    {
        // Programmatic assignments made under the flag are ignored. Only user toggles go through
        // the entitlement check and persistence.
        if (_isLoadingAutoModePreference)
        {
            return;
        }

        // Auto Mode needs the Pro entitlement: snap the toggle back and show
        // the upsell when it is missing.
        if (value && !_tierPolicy.CanEnableAutoMode(_license))
        {
            // The flag keeps this snap-back from re-entering the handler. Without it, the handler
            // would run with false, calling SetEnabled(false) and storing 0 over the user's saved
            // preference.
            _isLoadingAutoModePreference = true;
            AutoModeEnabled = false;
            _isLoadingAutoModePreference = false;
            AutoModeStatusText = _tierPolicy.AutoModeUpsellMessage;
            _telemetry.Track("license_upsell_shown", new { entitlement = "stretch_auto_mode" });
            // Refresh the open prompt in case the license only changed since launch.
            RefreshLicenseState();
            return;
        }

        AutoModeStatusText = string.Empty;
        _autoMode.SetEnabled(value);
        // The setting is persisted only on this path, so it changes only for user toggles that
        // pass the entitlement check. Programmatic updates never reach it.
        _settings.SetInt(AutoModeEnabledSettingKey, value ? 1 : 0);
    }

    private RawDisplayMode? _pendingRevertMode;

    private void OnControllerEnabledChanged(bool enabled)
    {
        // The controller may raise this off the UI thread; marshal before
        // touching bound properties.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application (null dispatcher), or when already on the UI thread, the update
        // runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyControllerEnabled(enabled);
            return;
        }

        // InvokeAsync queues the update without blocking the controller's thread. The lambda
        // captures the value as it was when the event was raised.
        dispatcher.InvokeAsync(() => ApplyControllerEnabled(enabled));
    }

    private void ApplyControllerEnabled(bool enabled)
    {
        // Setting an equal value would raise no change anyway. Returning early also avoids
        // flipping the loading flag for nothing.
        if (AutoModeEnabled == enabled)
        {
            return;
        }

        // Reflect the controller's state without echoing back into SetEnabled
        // and without triggering OnAutoModeEnabledChanged's Pro-upsell prompt,
        // which only ever applies to a user-initiated toggle.
        _isLoadingAutoModePreference = true;
        AutoModeEnabled = enabled;
        _isLoadingAutoModePreference = false;
    }
}

/// <summary>
/// One selectable display mode with its caption and hover text. As a record it compares by value.
/// </summary>
public sealed record StretchModeTile(RawDisplayMode Mode, string Headline, string Caption);
