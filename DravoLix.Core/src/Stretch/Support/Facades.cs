namespace DravoLix.Core.Stretch.Support;

/// <summary>Display enumeration and mode switching (EnumDisplayDevices / EnumDisplaySettings / ChangeDisplaySettingsEx).</summary>
public interface IDisplayApi
{
    /// <summary>The primary display's GDI device name and the label of the adapter driving it.</summary>
    bool TryFindPrimaryDevice(out string name, out string displayString);

    /// <summary>The mode the display is on now; default when it can't be read.</summary>
    RawDisplayMode CaptureCurrentMode(string? device);

    /// <summary>Every mode the driver lists for the display, without duplicates.</summary>
    IReadOnlyList<RawDisplayMode> EnumerateModes(string? device);

    /// <summary>The monitor's preferred resolution, or null when the display configuration doesn't report one.</summary>
    PreferredDisplayMode? TryGetPreferredMode(string? device);

    /// <summary>Every display device attached to an adapter, active or not.</summary>
    IReadOnlyList<DisplayAdapterInfo> ListAttachedDisplays();

    /// <summary>Asks the driver whether it would accept the mode, without changing anything.</summary>
    DisplayChangeOutcome TestChange(string? device, RawDisplayMode mode);

    /// <summary>Switches the display to the mode for this session (not saved to the registry).</summary>
    DisplayChangeOutcome ApplyChange(string? device, RawDisplayMode mode);
}

/// <summary>Lists the machine's video controllers (WMI Win32_VideoController).</summary>
public interface IGpuAdapterProbe
{
    IReadOnlyList<VideoControllerInfo> ListVideoControllers();
}

/// <summary>The display-adapter class keys and their scaling value.</summary>
public interface IScalingRegistryFacade
{
    /// <summary>Each adapter subkey ("0000", …) of the display class with its provider and driver description.</summary>
    IReadOnlyList<DisplayAdapterRegistryKey> ListDisplayClassAdapters();

    /// <summary>Writes the scaling value to the adapter subkey.</summary>
    bool TrySetScaling(string sub, int value, out string error);
}

/// <summary>NVIDIA's driver API (nvapi64.dll): primary display, full-panel scaling and native timing.</summary>
public interface INvApiFacade
{
    /// <summary>True once the library was loaded and initialized.</summary>
    bool Available { get; }

    bool TryInitialize();

    bool TryGetPrimaryDisplayId(out uint displayId);

    bool TrySetFullPanelScaling(uint displayId, out string detail);

    bool TryGetNativeTiming(uint displayId, out NvApiNativeTiming timing);
}

/// <summary>The monitor's EDID and its override in the monitor's device key.</summary>
public interface IEdidRegistryFacade
{
    /// <summary>Finds the monitor on the given adapter: its device key path and the EDID Windows read from it.</summary>
    bool TryResolveMonitor(string? adapterDeviceName, out string keyPath, out byte[] edid);

    /// <summary>The side-list of added modes ("WxHxHz;…"), or null when none is stored.</summary>
    string? ReadCustomModesList(string keyPath);

    void WriteCustomModesList(string keyPath, string list);

    /// <summary>Writes the EDID override, one value per 128-byte block.</summary>
    bool WriteOverride(string keyPath, IReadOnlyDictionary<int, byte[]> blocks, out string detail);

    /// <summary>Deletes the EDID override and the side-list.</summary>
    bool RemoveOverride(string keyPath, out string detail);

    /// <summary>Restarts the monitor devices so Windows reads the (overridden) EDID again.</summary>
    bool RestartMonitors(out string error);
}

/// <summary>The NVIDIA adapter's driver key: its CustomDisplay value and the stashed record template.</summary>
public interface INvidiaAdapterRegistryFacade
{
    /// <summary>Finds the NVIDIA adapter key whose driver description matches the display's adapter label.</summary>
    bool TryFindAdapter(string? primaryDeviceString, out string keyPath, out string sub);

    byte[]? ReadCustomDisplay(string keyPath);

    bool WriteCustomDisplay(string keyPath, byte[] value, out string detail);

    bool DeleteCustomDisplay(string keyPath, out string detail);

    byte[]? ReadTemplate(string keyPath);

    void WriteTemplate(string keyPath, byte[] record);

    void DeleteTemplate(string keyPath);

    /// <summary>Restarts the adapter device (driver key sub "0000", …) so the driver reloads its modes.</summary>
    bool RestartAdapter(string sub, out string error);
}

/// <summary>Runs an action once after a delay; disposing the returned handle cancels it.</summary>
public interface IDeferredActionScheduler
{
    IDisposable Schedule(TimeSpan delay, Action action);
}
