/*
 * Lists display-class adapters with a readable label and writes a DWORD Scaling value onto one
 * adapter's class key. A missing key, an access error or an I/O error is reported through the
 * error text.
 */
using Microsoft.Win32;

namespace DravoLix.Core.Stretch.Support;

/// <summary><see cref="IScalingRegistryFacade"/> over the display class key's "Scaling" value.</summary>
public sealed class Win32ScalingRegistryFacade : IScalingRegistryFacade
{
    public static Win32ScalingRegistryFacade Instance { get; } = new();

    private Win32ScalingRegistryFacade() { }

    public IReadOnlyList<DisplayAdapterRegistryKey> ListDisplayClassAdapters() =>
        DisplayClassRegistry.Adapters()
            .Select(a => new DisplayAdapterRegistryKey(a.Sub, (a.Provider + " " + a.DriverDesc).Trim()))
            .ToList();

    public bool TrySetScaling(string sub, int value, out string error)
    {
        error = string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(DisplayClassRegistry.ClassKeyPath + "\\" + sub, writable: true);
            if (key is null)
            {
                error = $"Display adapter key {sub} was not found.";
                return false;
            }
            // The value is written as given; no range is checked here.
            key.SetValue("Scaling", value, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            error = $"Could not write the scaling value of adapter {sub}: {ex.Message}";
            return false;
        }
    }
}
