/*
 * Reads and changes Windows service start modes for ServiceTweakBase. Reads go through
 * ServiceController and map its start type onto TweakServiceStartMode, turning a missing or
 * unqueryable service into NotFound. Writes map the mode to the native start-type number and call
 * ChangeServiceConfigW with every other setting left unchanged. Both directions report failure as
 * a value. The write path opens and closes its own Service Control Manager and service handles on
 * each call.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DravoLix.Core.TweakEngine;

/// <summary>A service's start mode as read: <see cref="Found"/> is false when the service is missing or could not be queried.</summary>
public sealed record ServiceReadResult(bool Found, TweakServiceStartMode Mode)
{
    /// <summary>
    /// Returned for any failed read; its Unknown mode is not a real reading.
    /// </summary>
    public static ServiceReadResult NotFound { get; } = new(false, TweakServiceStartMode.Unknown);
}

/// <summary>The service start-mode reads and writes <see cref="ServiceTweakBase"/> makes.</summary>
public interface IServiceControlFacade
{
    ServiceReadResult TryReadStartMode(string serviceName);

    /// <summary>Sets the start mode; false when the service is missing or the change was refused.</summary>
    bool WriteStartMode(string serviceName, TweakServiceStartMode mode);
}

/// <summary>
/// <see cref="IServiceControlFacade"/> over the Service Control Manager: reads through
/// <see cref="ServiceController"/>, writes through <c>ChangeServiceConfigW</c>.
/// </summary>
public sealed class Win32ServiceControlFacade : IServiceControlFacade
{
    public static readonly Win32ServiceControlFacade Instance = new();

    private const uint ScManagerConnect = 0x0001;
    /// <summary>
    /// The change-config right on the service is the least access needed to alter its start type.
    /// </summary>
    private const uint ServiceChangeConfig = 0x0002;
    /// <summary>
    /// SERVICE_NO_CHANGE is passed for the type and error-control arguments so they stay as they
    /// are. It also marks a mode that has no native number.
    /// </summary>
    private const uint ServiceNoChange = 0xFFFFFFFF;

    public ServiceReadResult TryReadStartMode(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            // Modes outside the five known ones read as Unknown but still count as found.
            TweakServiceStartMode mode = controller.StartType switch
            {
                ServiceStartMode.Boot => TweakServiceStartMode.Boot,
                ServiceStartMode.System => TweakServiceStartMode.System,
                ServiceStartMode.Automatic => TweakServiceStartMode.Automatic,
                ServiceStartMode.Manual => TweakServiceStartMode.Manual,
                ServiceStartMode.Disabled => TweakServiceStartMode.Disabled,
                _ => TweakServiceStartMode.Unknown,
            };
            return new ServiceReadResult(true, mode);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // InvalidOperationException is how ServiceController reports a service that does not
            // exist.
            return ServiceReadResult.NotFound;
        }
    }

    public bool WriteStartMode(string serviceName, TweakServiceStartMode mode)
    {
        uint startType = mode switch
        {
            TweakServiceStartMode.Boot => 0,
            TweakServiceStartMode.System => 1,
            TweakServiceStartMode.Automatic => 2,
            TweakServiceStartMode.Manual => 3,
            TweakServiceStartMode.Disabled => 4,
            _ => ServiceNoChange,
        };
        // Unknown and any other unmapped mode land on the no-change marker, so the write is
        // refused here rather than sent.
        if (startType == ServiceNoChange)
        {
            return false;
        }

        // Null machine and database names open the local machine's active services database.
        IntPtr manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // A missing service and refused access both give a null handle and a plain false.
            IntPtr service = OpenServiceW(manager, serviceName, ServiceChangeConfig);
            if (service == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                // Null strings leave path, group, dependencies, account, password and display name
                // unchanged, and the zero pointer asks for no tag back. The API's bool is returned
                // as is.
                return ChangeServiceConfigW(
                    service, ServiceNoChange, startType, ServiceNoChange,
                    null, null, IntPtr.Zero, null, null, null, null);
            }
            finally
            {
                // The service handle is closed before the manager handle, in reverse order of
                // opening, even when the change fails or throws.
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfigW(
        IntPtr service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        IntPtr tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
