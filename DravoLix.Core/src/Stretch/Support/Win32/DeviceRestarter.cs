/*
 * Restarts devices of one setup class. It opens the set of present devices, walks it by index and,
 * when driverSub is given, keeps only devices whose driver key ends in that segment. Each kept
 * device gets a property-change restart from the class installer. DriverKey reads the key for that
 * filter, and the device set is destroyed once the walk ends. Restart returns true when at least
 * one device restarted, and error holds the last failure or a note that nothing matched.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// Restarts present devices of a setup class through SetupAPI (DIF_PROPERTYCHANGE / DICS_PROPCHANGE),
/// the same restart Device Manager performs, so their driver re-reads its registry settings.
/// </summary>
internal static class DeviceRestarter
{
    internal static readonly Guid MonitorClass = new("4d36e96e-e325-11ce-bfc1-08002be10318");
    internal static readonly Guid DisplayClass = new("4d36e968-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// DIGCF_PRESENT lists only devices that are present now, so a device that is not connected is
    /// never restarted.
    /// </summary>
    private const int DigcfPresent = 0x2;
    private const uint DifPropertyChange = 0x12;
    private const uint DicsPropChange = 3, DicsFlagGlobal = 1;
    private const uint SpdrpDriver = 9;

    /// <summary>
    /// SP_DEVINFO_DATA: cbSize must hold the struct's own size before enumeration, and Restart sets
    /// it once and reuses the struct for every index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevInfoData { public uint cbSize; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }

    /// <summary>
    /// SP_PROPCHANGE_PARAMS with its class-install header flattened into the first two fields,
    /// which is why Restart sets HeaderSize to 8 (two 32-bit fields) and not to the whole struct's
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpPropChangeParams { public uint HeaderSize; public uint InstallFunction; public uint StateChange; public uint Scope; public uint HwProfile; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr hwndParent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SpDevInfoData deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData,
        uint property, out uint propertyRegDataType, byte[]? propertyBuffer, uint propertyBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData,
        ref SpPropChangeParams classInstallParams, int classInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Restarts every present device of the class whose driver key ("{class}\0000") ends with
    /// <paramref name="driverSub"/>, or every device when it is null. False when none restarted.
    /// </summary>
    internal static bool Restart(Guid classGuid, string? driverSub, out string error)
    {
        error = string.Empty;
        IntPtr set = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DigcfPresent);
        // INVALID_HANDLE_VALUE (-1) means no device set was opened, so there is nothing to
        // destroy.
        if (set == new IntPtr(-1))
        {
            error = $"SetupDiGetClassDevs failed (error {Marshal.GetLastWin32Error()}).";
            return false;
        }
        int restarted = 0;
        try
        {
            var data = new SpDevInfoData { cbSize = (uint)Marshal.SizeOf<SpDevInfoData>() };
            // The walk ends at the first index SetupDiEnumDeviceInfo rejects.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                // With driverSub "0001", a key "{class}\0001" matches, and the leading backslash
                // limits the match to the whole last segment. A key that can't be read comes back
                // empty and is skipped.
                if (driverSub is not null && !DriverKey(set, ref data).EndsWith("\\" + driverSub, StringComparison.OrdinalIgnoreCase))
                    continue;
                var change = new SpPropChangeParams
                {
                    HeaderSize = 8,
                    InstallFunction = DifPropertyChange,
                    StateChange = DicsPropChange,
                    Scope = DicsFlagGlobal,
                };
                // The parameters must be set on the device before the class installer runs
                // DIF_PROPERTYCHANGE. Each failure overwrites error, so only the last one
                // survives, and it stays set even when other devices restarted.
                if (SetupDiSetClassInstallParams(set, ref data, ref change, Marshal.SizeOf<SpPropChangeParams>())
                    && SetupDiCallClassInstaller(DifPropertyChange, set, ref data))
                    restarted++;
                else
                    error = $"Device restart failed (error {Marshal.GetLastWin32Error()}).";
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        // The no-match message is written only when no attempt failed, so a real error code is not
        // replaced.
        if (restarted == 0 && error.Length == 0) error = "No matching device was found.";
        return restarted > 0;
    }

    private static string DriverKey(IntPtr set, ref SpDevInfoData data)
    {
        // 512 bytes hold 256 UTF-16 characters. The returned size counts the terminating null,
        // which TrimEnd removes.
        var buffer = new byte[512];
        return SetupDiGetDeviceRegistryProperty(set, ref data, SpdrpDriver, out _, buffer, (uint)buffer.Length, out uint size)
            ? System.Text.Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0')
            : string.Empty;
    }
}
