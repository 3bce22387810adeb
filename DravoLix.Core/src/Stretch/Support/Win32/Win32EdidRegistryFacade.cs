/*
 * Locates a monitor's device key under HKLM from its display adapter, then reads or writes the
 * EDID-related values stored there. TryResolveMonitor turns the adapter's first monitor interface
 * name into an Enum key path and returns that path with the EDID bytes. The other methods take
 * that path, append the Device Parameters subkey, and read or write the custom-mode list and the
 * EDID_OVERRIDE block values. Registry failures come back as false results, log lines or detail
 * strings rather than exceptions.
 */
using DravoLix.Core.Platform;
using Microsoft.Win32;
using static DravoLix.Core.Stretch.Support.DisplayNative;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// <see cref="IEdidRegistryFacade"/> over the monitor's device key (HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\…):
/// the EDID Windows read lives in "Device Parameters\EDID"; the override Windows honours is
/// "Device Parameters\EDID_OVERRIDE", one binary value per 128-byte block named by its index.
/// </summary>
public sealed class Win32EdidRegistryFacade : IEdidRegistryFacade
{
    private const string DeviceParameters = "Device Parameters";
    private const string OverrideKey = DeviceParameters + @"\EDID_OVERRIDE";
    private const string CustomModesValue = "DravoLixCustomModes";
    private readonly ILog _log;

    public Win32EdidRegistryFacade(ILog log)
    {
        _log = log;
    }

    public bool TryResolveMonitor(string? adapterDeviceName, out string keyPath, out byte[] edid)
    {
        // On every false return both outs are null even though their types are non-nullable, so
        // callers must check the result first.
        keyPath = null!;
        edid = null!;
        if (adapterDeviceName is null) return false;

        // The first monitor on the adapter; its interface name is
        // \\?\DISPLAY#<model>#<instance>#{guid}, which names its Enum key.
        var monitor = DisplayDevice.Create();
        // Index 0 takes only the first monitor attached to the adapter. The interface-name flag
        // makes DeviceID hold the \\?\DISPLAY#… form rather than a plain device id.
        if (!EnumDisplayDevices(adapterDeviceName, 0, ref monitor, EddGetDeviceInterfaceName)) return false;
        // For \\?\DISPLAY#ABC1234#5&1a2b&0&UID256#{guid}, stripping the prefix and splitting gives
        // DISPLAY, ABC1234, 5&1a2b&0&UID256 and the guid; only the first three are used.
        var parts = monitor.DeviceID.Replace(@"\\?\", string.Empty).Split('#');
        if (parts.Length < 3)
        {
            _log.Line("[stretch] EDID: unexpected monitor interface name " + monitor.DeviceID);
            return false;
        }

        // The keyPath handed back is the instance key itself, without Device Parameters, which
        // every other method appends.
        string path = $@"SYSTEM\CurrentControlSet\Enum\{parts[0]}\{parts[1]}\{parts[2]}";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path + "\\" + DeviceParameters);
            // A missing key, a missing EDID value or a value that is not REG_BINARY all end in
            // false, with the outs left null.
            if (key?.GetValue("EDID") is not byte[] bytes) return false;
            keyPath = path;
            edid = bytes;
            return true;
        }
        catch (System.Security.SecurityException ex)
        {
            _log.Line("[stretch] EDID: cannot read " + path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string, or when
    /// reading throws SecurityException.
    /// </summary>
    public string? ReadCustomModesList(string keyPath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath + "\\" + DeviceParameters);
            return key?.GetValue(CustomModesValue) as string;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    public void WriteCustomModesList(string keyPath, string list)
    {
        try
        {
            // If Device Parameters does not exist, the null-conditional skips the write and
            // nothing is logged; only access and I/O exceptions are caught.
            using var key = Registry.LocalMachine.OpenSubKey(keyPath + "\\" + DeviceParameters, writable: true);
            key?.SetValue(CustomModesValue, list, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _log.Line("[stretch] EDID: writing the custom-mode list failed: " + ex.Message);
        }
    }

    public bool WriteOverride(string keyPath, IReadOnlyDictionary<int, byte[]> blocks, out string detail)
    {
        detail = string.Empty;
        try
        {
            // Written from scratch so no block of an earlier, longer override stays behind.
            Registry.LocalMachine.DeleteSubKeyTree(keyPath + "\\" + OverrideKey, throwOnMissingSubKey: false);
            using var key = Registry.LocalMachine.CreateSubKey(keyPath + "\\" + OverrideKey, writable: true);
            // Blocks are written in ascending index order, each named by its invariant-culture
            // number, so {1: extension, 0: base} becomes the values "0" and then "1".
            foreach (var (index, bytes) in blocks.OrderBy(b => b.Key))
                key.SetValue(index.ToString(System.Globalization.CultureInfo.InvariantCulture), bytes, RegistryValueKind.Binary);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            detail = "Could not write the EDID override (administrator rights needed): " + ex.Message;
            return false;
        }
    }

    public bool RemoveOverride(string keyPath, out string detail)
    {
        detail = string.Empty;
        try
        {
            // Removing the override also drops the custom-mode list. A missing subkey or value is
            // not an error, so the call can be repeated.
            Registry.LocalMachine.DeleteSubKeyTree(keyPath + "\\" + OverrideKey, throwOnMissingSubKey: false);
            using var key = Registry.LocalMachine.OpenSubKey(keyPath + "\\" + DeviceParameters, writable: true);
            key?.DeleteValue(CustomModesValue, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            detail = "Could not remove the EDID override (administrator rights needed): " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Delegates to DeviceRestarter with the monitor class and a null sub key, returning its error
    /// text unchanged.
    /// </summary>
    public bool RestartMonitors(out string error) =>
        DeviceRestarter.Restart(DeviceRestarter.MonitorClass, null, out error);
}
