using System.Runtime.InteropServices;
using System.ServiceProcess;
using DravoLix.Core.Broker;

namespace DravoLix.Shell.Services;

/// <summary>
/// A product opened while the installed service is still starting must not conclude the
/// service is absent. The wait is one bounded budget: a <see cref="BrokerStatus.Stopped"/>
/// answer is re-probed while the service is still start-pending.
/// </summary>
public static class BrokerStartupWait
{
    /// <summary>The bounded reconnect budget.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(5);

    /// <summary>The pipe-probe interval while the budget runs.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    /// <summary>Win32 error 1077 — no attempt to start the service has been made.</summary>
    public const int ServiceNeverStarted = 1077;

    /// <summary>
    /// Probe until the service answers, the budget expires, or the service is no longer
    /// start-pending. <paramref name="connect"/> probes the service;
    /// <paramref name="startPending"/> reports whether it is still starting;
    /// <paramref name="delay"/> is injected so callers control the waiting.
    /// Returns the last probe's status plus how long the loop waited.
    /// </summary>
    public static async Task<(BrokerStatus Status, TimeSpan Waited)> ConnectAsync(
        Func<Task<BrokerStatus>> connect,
        Func<bool> startPending,
        Func<TimeSpan, Task> delay,
        TimeSpan budget,
        TimeSpan interval)
    {
        // At least one probe always runs, even with a zero budget.
        var status = await connect().ConfigureAwait(false);
        var waited = TimeSpan.Zero;

        // Only Stopped is re-probed; any other status returns at once. Waited counts intervals,
        // not wall-clock time. For example, a 5-minute budget with 10-second intervals allows 30
        // delays and 31 probes.
        while (status == BrokerStatus.Stopped && waited < budget && startPending())
        {
            await delay(interval).ConfigureAwait(false);
            waited += interval;
            status = await connect().ConfigureAwait(false);
        }

        return (status, waited);
    }

    /// <summary>
    /// The installed service is still starting: start-pending, or set to start automatically
    /// and not started yet since boot (stopped with <see cref="ServiceNeverStarted"/>, as a
    /// delayed automatic start reports until its turn). False when it can't be read.
    /// </summary>
    public static bool IsServiceStartPending()
    {
        try
        {
            using var service = new ServiceController(BrokerClient.ServiceName);
            return service.Status == ServiceControllerStatus.StartPending
                || (service.Status == ServiceControllerStatus.Stopped
                    && service.StartType == ServiceStartMode.Automatic
                    && ExitCode(BrokerClient.ServiceName) == ServiceNeverStarted);
        }
        catch
        {
            return false;
        }
    }

    // The service's last Win32 exit code, read with query-status rights only.
    private static int ExitCode(string serviceName)
    {
        IntPtr manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) return 0;
        try
        {
            IntPtr service = OpenService(manager, serviceName, ServiceQueryStatus);
            if (service == IntPtr.Zero) return 0;
            try
            {
                return QueryServiceStatus(service, out var status) ? status.Win32ExitCode : 0;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private const int ScManagerConnect = 0x0001;
    private const int ServiceQueryStatus = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, int access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
