/*
 * Finds the NVIDIA adapter's driver key in the display class registry, then reads, writes and
 * deletes two binary values on it: CustomDisplay and a stashed template record. Reads return null
 * on failure. CustomDisplay writes report a detail string, while template writes only log. All
 * writes go through TryWrite, which opens the key writable and turns a missing key or an access or
 * I/O error into false. RestartAdapter restarts the display-class device named by the sub key that
 * TryFindAdapter returned.
 */
using DravoLix.Core.Platform;
using Microsoft.Win32;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// <see cref="INvidiaAdapterRegistryFacade"/> over the NVIDIA adapter's driver key in the display
/// class (HKLM): its CustomDisplay value, a stashed copy of one driver record, and the adapter
/// restart through SetupAPI.
/// </summary>
public sealed class Win32NvidiaAdapterRegistryFacade : INvidiaAdapterRegistryFacade
{
    private const string CustomDisplayValue = "CustomDisplay";
    private const string TemplateValue = "DravoLixCustomDisplayTemplate";
    private readonly ILog _log;

    public Win32NvidiaAdapterRegistryFacade(ILog log)
    {
        _log = log;
    }

    public bool TryFindAdapter(string? primaryDeviceString, out string keyPath, out string sub)
    {
        foreach (var adapter in DisplayClassRegistry.Adapters())
        {
            // Only adapters whose provider contains NVIDIA, in any case, are considered; the first
            // that passes both checks, in the order Adapters yields them, wins.
            if (!adapter.Provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) continue;
            // With several NVIDIA adapters, the one driving the primary display is the one whose
            // description matches its label.
            if (!string.IsNullOrWhiteSpace(primaryDeviceString)
                && !string.Equals(adapter.DriverDesc, primaryDeviceString, StringComparison.OrdinalIgnoreCase))
                continue;
            // keyPath is the full class path used by the read and write helpers; sub alone is what
            // RestartAdapter needs.
            keyPath = DisplayClassRegistry.ClassKeyPath + "\\" + adapter.Sub;
            sub = adapter.Sub;
            return true;
        }
        // With no match, both outs are null even though their types are non-nullable.
        keyPath = null!;
        sub = null!;
        return false;
    }

    public byte[]? ReadCustomDisplay(string keyPath) => ReadBinary(keyPath, CustomDisplayValue);

    public bool WriteCustomDisplay(string keyPath, byte[] value, out string detail) =>
        TryWrite(keyPath, key => key.SetValue(CustomDisplayValue, value, RegistryValueKind.Binary), out detail);

    public bool DeleteCustomDisplay(string keyPath, out string detail) =>
        TryWrite(keyPath, key => key.DeleteValue(CustomDisplayValue, throwOnMissingValue: false), out detail);

    public byte[]? ReadTemplate(string keyPath) => ReadBinary(keyPath, TemplateValue);

    public void WriteTemplate(string keyPath, byte[] record)
    {
        // Failure is only logged; the method returns normally either way.
        if (!TryWrite(keyPath, key => key.SetValue(TemplateValue, record, RegistryValueKind.Binary), out var detail))
            _log.Line("[stretch] NvCustom: stashing the record template failed: " + detail);
    }

    public void DeleteTemplate(string keyPath)
    {
        if (!TryWrite(keyPath, key => key.DeleteValue(TemplateValue, throwOnMissingValue: false), out var detail))
            _log.Line("[stretch] NvCustom: deleting the record template failed: " + detail);
    }

    public bool RestartAdapter(string sub, out string error) =>
        DeviceRestarter.Restart(DeviceRestarter.DisplayClass, sub, out error);

    private static byte[]? ReadBinary(string keyPath, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // Returns null for a missing key, a missing value or a value that is not binary; only
            // SecurityException is caught.
            return key?.GetValue(name) as byte[];
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    private static bool TryWrite(string keyPath, Action<RegistryKey> write, out string detail)
    {
        detail = string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
            // A missing adapter key is reported through detail and is not created.
            if (key is null)
            {
                detail = "NVIDIA adapter key not found: " + keyPath;
                return false;
            }
            write(key);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            detail = "Could not write the NVIDIA adapter key (administrator rights needed): " + ex.Message;
            return false;
        }
    }
}
