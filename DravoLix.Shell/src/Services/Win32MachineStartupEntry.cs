using Microsoft.Win32;

namespace DravoLix.Shell.Services;

/// <summary>The installer's all-users sign-in entry (HKLM Run), read only.</summary>
public sealed class Win32MachineStartupEntry
{
    /// <summary>True when the machine-wide Run key holds the DravoLix value.</summary>
    public bool Exists()
    {
        try
        {
            using var run = Registry.LocalMachine.OpenSubKey(Win32StartupRegistration.RunKeyPath);
            return run?.GetValue(Win32StartupRegistration.ValueName) is string command && command.Length > 0;
        }
        catch
        {
            // An unreadable key counts as no entry; the per-user entry then starts DravoLix.
            return false;
        }
    }
}
