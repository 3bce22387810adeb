using DravoLix.Core.Platform;
using Microsoft.Win32;

namespace DravoLix.Shell.Services;

/// <summary>The current user's sign-in entry (HKCU Run) that starts this executable.</summary>
public sealed class Win32StartupRegistration
{
    internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "DravoLix";

    private readonly ILog? _log;

    public Win32StartupRegistration(ILog? log)
    {
        _log = log;
    }

    /// <summary>
    /// Writes the entry for this executable (rewriting one that points elsewhere), or removes it.
    /// A failure is logged; the entry is left as it was.
    /// </summary>
    public void Set(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            var current = run.GetValue(ValueName) as string;
            if (!enabled)
            {
                if (current is not null)
                {
                    run.DeleteValue(ValueName, throwOnMissingValue: false);
                    _log?.Line("[startup] sign-in entry removed");
                }

                return;
            }

            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return;
            var command = "\"" + path + "\"";
            if (!string.Equals(current, command, StringComparison.OrdinalIgnoreCase))
            {
                run.SetValue(ValueName, command, RegistryValueKind.String);
                _log?.Line("[startup] sign-in entry set");
            }
        }
        catch (Exception ex)
        {
            _log?.Line("[startup] sign-in entry not changed: " + ex.Message);
        }
    }
}
