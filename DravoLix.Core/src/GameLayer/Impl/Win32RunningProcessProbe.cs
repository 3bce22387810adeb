using System.Diagnostics;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
/// The normalized exe names of the running processes, from System.Diagnostics.
/// </summary>
public sealed class Win32RunningProcessProbe : IRunningProcessProbe
{
    public static Win32RunningProcessProbe Instance { get; } = new();

    private Win32RunningProcessProbe()
    {
    }

    public IReadOnlyCollection<string> GetRunningExeNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var key = ProcessGameDetectionService.Normalize(process.ProcessName);
                    if (key is not null) names.Add(key);
                }
                catch (InvalidOperationException) { /* exited meanwhile */ }
            }
        }
        return names;
    }
}
