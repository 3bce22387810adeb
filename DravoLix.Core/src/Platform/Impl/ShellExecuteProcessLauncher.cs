using System.Diagnostics;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// Production launcher: <see cref="ProcessStartInfo.UseShellExecute"/> plus
/// <c>runas</c> is the documented .NET way to raise the elevation prompt for
/// a new process.
/// </summary>
public sealed class ShellExecuteProcessLauncher : IProcessLauncher
{
    public static readonly ShellExecuteProcessLauncher Instance = new();

    public void StartElevated(string fileName, string arguments)
    {
        // The returned Process is not kept and nothing waits for it. A declined prompt surfaces
        // here as a Win32Exception.
        Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
        });
    }
}
