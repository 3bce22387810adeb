/*
 * Implements the display interface directly on user32 and keeps no state, so one instance is
 * shared. Device and mode lists come from index loops that call the enumeration functions with 0,
 * 1, 2… until they return false, rebuilding the native struct each time. The preferred mode is
 * found by querying active display paths, matching each path's source GDI name to the device, and
 * then asking for that path's target preferred mode. TestChange and ApplyChange build the same
 * DEVMODE through ToDevMode, so a passed test describes exactly what the apply will request.
 */
using System.Runtime.InteropServices;
using static DravoLix.Core.Stretch.Support.DisplayNative;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// <see cref="IDisplayApi"/> over user32: EnumDisplayDevices / EnumDisplaySettings for the devices
/// and modes, ChangeDisplaySettingsEx for the test and the change, QueryDisplayConfig for the
/// monitor's preferred mode and connection.
/// </summary>
public sealed class Win32DisplayApi : IDisplayApi
{
    public static Win32DisplayApi Instance { get; } = new();

    private Win32DisplayApi() { }

    public bool TryFindPrimaryDevice(out string name, out string displayString)
    {
        var dd = DisplayDevice.Create();
        // Rebuilding dd each step resets cb and clears strings left by the previous device. The
        // first device flagged primary wins.
        for (int i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd = DisplayDevice.Create())
        {
            if ((dd.StateFlags & DisplayDevicePrimaryDevice) != 0)
            {
                name = dd.DeviceName;
                displayString = dd.DeviceString;
                return true;
            }
        }
        // On false the outputs are null despite their non-nullable type, so callers must check the
        // result first.
        name = null!;
        displayString = null!;
        return false;
    }

    public RawDisplayMode CaptureCurrentMode(string? device)
    {
        var dm = DevMode.Create();
        // A failed read gives default, the all-zero "no mode" value.
        return EnumDisplaySettings(device, EnumCurrentSettings, ref dm) ? ToMode(dm) : default;
    }

    public IReadOnlyList<RawDisplayMode> EnumerateModes(string? device)
    {
        var modes = new List<RawDisplayMode>();
        var dm = DevMode.Create();
        for (int i = 0; EnumDisplaySettings(device, i, ref dm); i++, dm = DevMode.Create())
        {
            // The driver lists one entry per scaling/orientation variant; one per mode is enough.
            var mode = ToMode(dm);
            // Contains compares all four fields by record-struct equality, so modes that differ
            // only in depth or rate are all kept, in the driver's order.
            if (!modes.Contains(mode)) modes.Add(mode);
        }
        return modes;
    }

    public PreferredDisplayMode? TryGetPreferredMode(string? device)
    {
        // Paths are matched by GDI name, so without a device there is nothing to look up.
        if (device is null) return null;
        if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out uint pathCount, out uint modeCount) != 0) return null;
        var paths = new PathInfo[pathCount];
        var modes = new ModeInfo[modeCount];
        // QueryDisplayConfig can lower pathCount to the number of paths actually filled, and the
        // loop below uses that updated count.
        if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return null;

        for (int i = 0; i < pathCount; i++)
        {
            var source = new SourceDeviceName
            {
                Header = new DeviceInfoHeader
                {
                    Type = DeviceInfoGetSourceName,
                    Size = (uint)Marshal.SizeOf<SourceDeviceName>(),
                    AdapterId = paths[i].SourceInfo.AdapterId,
                    Id = paths[i].SourceInfo.Id,
                },
            };
            // A path is skipped when its source name can't be read or names another display, for
            // example \\.\DISPLAY2 when \\.\DISPLAY1 was asked for.
            if (DisplayConfigGetDeviceInfo(ref source) != 0
                || !string.Equals(source.ViewGdiDeviceName, device, StringComparison.OrdinalIgnoreCase))
                continue;

            var preferred = new TargetPreferredMode
            {
                Header = new DeviceInfoHeader
                {
                    Type = DeviceInfoGetTargetPreferredMode,
                    Size = (uint)Marshal.SizeOf<TargetPreferredMode>(),
                    AdapterId = paths[i].TargetInfo.AdapterId,
                    Id = paths[i].TargetInfo.Id,
                },
            };
            // The first path matching the device decides the answer: a failed query or a zero size
            // returns null without trying a later path.
            if (DisplayConfigGetDeviceInfo(ref preferred) != 0 || preferred.Width == 0 || preferred.Height == 0) return null;
            // The connection comes from the same path's target OutputTechnology; for example, 5
            // becomes Hdmi.
            return new PreferredDisplayMode((int)preferred.Width, (int)preferred.Height,
                ToConnection(paths[i].TargetInfo.OutputTechnology));
        }
        return null;
    }

    public IReadOnlyList<DisplayAdapterInfo> ListAttachedDisplays()
    {
        var list = new List<DisplayAdapterInfo>();
        var adapter = DisplayDevice.Create();
        for (int i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter = DisplayDevice.Create())
        {
            // An output with a monitor device under it has a display plugged in, desktop or not.
            var monitor = DisplayDevice.Create();
            // Index 0 under the adapter's name asks for its first monitor.
            if (!EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0)) continue;
            // The primary and desktop flags come from the adapter output, not from the monitor
            // entry.
            list.Add(new DisplayAdapterInfo(adapter.DeviceName, adapter.DeviceString,
                (adapter.StateFlags & DisplayDevicePrimaryDevice) != 0,
                (adapter.StateFlags & DisplayDeviceAttachedToDesktop) != 0));
        }
        return list;
    }

    public DisplayChangeOutcome TestChange(string? device, RawDisplayMode mode)
    {
        var dm = ToDevMode(mode);
        // The DISP_CHANGE code is cast straight to the enum, and a code the enum doesn't name
        // keeps its raw value.
        return (DisplayChangeOutcome)ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, CdsTest, IntPtr.Zero);
    }

    public DisplayChangeOutcome ApplyChange(string? device, RawDisplayMode mode)
    {
        // Test and apply build the DEVMODE the same way, so a passed test matches this request.
        var dm = ToDevMode(mode);
        // Dynamic change only: not written to the registry, so a reboot always comes back at the
        // saved mode.
        return (DisplayChangeOutcome)ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, 0, IntPtr.Zero);
    }

    private static RawDisplayMode ToMode(DevMode dm) =>
        new(dm.dmPelsWidth, dm.dmPelsHeight, dm.dmBitsPerPel, dm.dmDisplayFrequency);

    private static DevMode ToDevMode(RawDisplayMode mode)
    {
        var dm = DevMode.Create();
        dm.dmPelsWidth = mode.Width;
        dm.dmPelsHeight = mode.Height;
        dm.dmBitsPerPel = mode.BitsPerPel;
        dm.dmDisplayFrequency = mode.Frequency;
        // Width and height are always flagged, and depth and rate only when positive. A 1280x960
        // mode with depth and rate 0 sets just 0x80000 | 0x100000 = 0x180000, so the zero fields
        // are not read from this struct.
        dm.dmFields = DmPelsWidth | DmPelsHeight
            | (mode.BitsPerPel > 0 ? DmBitsPerPel : 0)
            | (mode.Frequency > 0 ? DmDisplayFrequency : 0);
        return dm;
    }

    /// <summary>DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY to <see cref="DisplayConnection"/>.</summary>
    private static DisplayConnection ToConnection(uint technology) => technology switch
    {
        0 => DisplayConnection.Vga,                      // HD15
        4 => DisplayConnection.Dvi,
        5 => DisplayConnection.Hdmi,
        10 => DisplayConnection.DisplayPort,             // external DisplayPort
        6 or 11 or 13 or 0x80000000 => DisplayConnection.Internal, // LVDS, embedded DP/UDI, internal
        _ => DisplayConnection.Other,
    };
}
