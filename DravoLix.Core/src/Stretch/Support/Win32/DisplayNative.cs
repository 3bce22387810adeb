/*
 * Declares the user32 calls used by the display and EDID facades: device enumeration, mode
 * enumeration and mode change with their DISPLAY_DEVICE and DEVMODE structures, plus the
 * display-configuration calls that lead from a GDI source name to its monitor's preferred mode.
 * These structs are passed by reference to native code, so their field order, fixed string sizes
 * and sequential layout must match the Windows headers. Each struct with a size field has a Create
 * that fills that field in, and Win32DisplayApi calls Create before every use.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Core.Stretch.Support;

/// <summary>user32 display declarations shared by the display and EDID facades.</summary>
internal static class DisplayNative
{
    /// <summary>
    /// ENUM_CURRENT_SETTINGS: used as the mode index to read the active mode instead of the n-th
    /// listed one.
    /// </summary>
    internal const int EnumCurrentSettings = -1;
    /// <summary>
    /// DM_* bits for dmFields; ChangeDisplaySettingsEx reads only the members whose bits are set.
    /// </summary>
    internal const int DmBitsPerPel = 0x40000, DmPelsWidth = 0x80000, DmPelsHeight = 0x100000, DmDisplayFrequency = 0x400000;
    /// <summary>
    /// CDS_TEST: the driver checks the mode and nothing changes.
    /// </summary>
    internal const int CdsTest = 0x2;
    /// <summary>
    /// Bits tested in DisplayDevice.StateFlags.
    /// </summary>
    internal const int DisplayDeviceAttachedToDesktop = 0x1, DisplayDevicePrimaryDevice = 0x4;
    internal const int EddGetDeviceInterfaceName = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;

        /// <summary>
        /// EnumDisplayDevices needs cb set to the marshalled size, which includes the fixed-length
        /// string buffers.
        /// </summary>
        public static DisplayDevice Create() => new() { cb = Marshal.SizeOf<DisplayDevice>() };
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        /// <summary>
        /// Create leaves dmDriverExtra at zero, so no driver-private bytes follow the struct.
        /// </summary>
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        /// <summary>
        /// The display branch of DEVMODE's printer/display union: position, orientation and fixed
        /// output sit where the printer fields would be.
        /// </summary>
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;

        public static DevMode Create() => new() { dmSize = (short)Marshal.SizeOf<DevMode>() };
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplayDevices(string? lpDevice, int iDevNum, ref DisplayDevice lpDisplayDevice, int dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int ChangeDisplaySettingsEx(string? deviceName, ref DevMode devMode, IntPtr hwnd, int flags, IntPtr lParam);

    // ── Display configuration (QueryDisplayConfig) ──

    internal const uint QdcOnlyActivePaths = 0x2;
    /// <summary>
    /// DISPLAYCONFIG_DEVICE_INFO_TYPE values, placed in DeviceInfoHeader.Type to choose which
    /// packet DisplayConfigGetDeviceInfo fills.
    /// </summary>
    internal const uint DeviceInfoGetSourceName = 1, DeviceInfoGetTargetPreferredMode = 3;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Luid { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathSourceInfo { public Luid AdapterId; public uint Id; public uint ModeInfoIdx; public uint StatusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathTargetInfo
    {
        public Luid AdapterId;
        public uint Id, ModeInfoIdx, OutputTechnology, Rotation, Scaling, RefreshNumerator, RefreshDenominator, ScanLineOrdering;
        public int TargetAvailable;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathInfo { public PathSourceInfo SourceInfo; public PathTargetInfo TargetInfo; public uint Flags; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ModeInfo
    {
        /// <summary>
        /// Only the size of the union matters here, since QueryDisplayConfig writes each array
        /// element at that stride, so it is kept as raw ulongs.
        /// </summary>
        public uint InfoType, Id;
        public Luid AdapterId;
        public ulong U0, U1, U2, U3, U4, U5; // the 48-byte target/source/desktop mode union
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceInfoHeader { public uint Type; public uint Size; public Luid AdapterId; public uint Id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SourceDeviceName
    {
        public DeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TargetPreferredMode
    {
        /// <summary>
        /// Width and Height are followed by the target mode's signal info laid out inline, and
        /// sequential layout adds the padding before PixelRate that the native struct has.
        /// Header.Size is taken from Marshal.SizeOf of this struct.
        /// </summary>
        public DeviceInfoHeader Header;
        public uint Width, Height;
        public ulong PixelRate;
        public uint HSyncNumerator, HSyncDenominator, VSyncNumerator, VSyncDenominator;
        public uint ActiveCx, ActiveCy, TotalCx, TotalCy, VideoStandard, ScanLineOrdering;
    }

    /// <summary>
    /// Returns 0 on success; the counts size the arrays passed to QueryDisplayConfig.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    internal static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] PathInfo[] pathArray,
        ref uint numModeInfoArrayElements, [Out] ModeInfo[] modeInfoArray, IntPtr currentTopologyId);

    /// <summary>
    /// Two overloads of one entry point, one per request packet. Header.Type and Header.Size must
    /// describe the packet passed, and 0 means success.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName requestPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref TargetPreferredMode requestPacket);
}
