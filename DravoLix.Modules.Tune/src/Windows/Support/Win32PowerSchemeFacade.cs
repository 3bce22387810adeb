using System.Runtime.InteropServices;

namespace DravoLix.Modules.Tune.Tweaks.Windows.Support;

/// <summary>
/// Production <see cref="IPowerSchemeFacade"/>: a thin P/Invoke wrapper over the public Microsoft
/// <c>powrprof.dll</c> power-scheme API (<c>PowerGetActiveScheme</c>, <c>PowerSetActiveScheme</c>,
/// <c>PowerReadFriendlyName</c>, <c>PowerDuplicateScheme</c>, <c>PowerDeleteScheme</c>). Every method
/// swallows its own failure and returns a <c>null</c>/<c>false</c> sentinel rather than throwing; the caller
/// (<see cref="PerformancePowerPlanTweak"/>) treats a failed probe as "could not read" without aborting
/// anything else.
/// </summary>
public sealed class Win32PowerSchemeFacade : IPowerSchemeFacade
{
    /// <summary>Shared default instance.</summary>
    public static readonly Win32PowerSchemeFacade Instance = new();

    /// <summary>
    /// These powrprof functions return a Win32 error code, and zero means success.
    /// </summary>
    private const uint ErrorSuccess = 0;

    /// <inheritdoc/>
    public Guid? TryGetActiveSchemeGuid()
    {
        try
        {
            var status = PowerGetActiveScheme(System.IntPtr.Zero, out var pointer);
            // A success status with a null pointer is still treated as failure, so a null pointer
            // is never read.
            if (status != ErrorSuccess || pointer == System.IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStructure<Guid>(pointer);
            }
            finally
            {
                // The GUID has already been copied into managed memory. The native block is freed
                // even if that copy throws.
                LocalFree(pointer);
            }
        }
        catch
        {
            // This also covers a missing powrprof.dll or entry point, so every failure becomes the
            // null sentinel.
            return null;
        }
    }

    /// <inheritdoc/>
    public bool TrySetActiveScheme(Guid schemeGuid)
    {
        try
        {
            var guid = schemeGuid;
            return PowerSetActiveScheme(System.IntPtr.Zero, ref guid) == ErrorSuccess;
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc/>
    public string? TryGetSchemeFriendlyName(Guid schemeGuid)
    {
        try
        {
            var guid = schemeGuid;
            var bufferSize = 0u;
            // The first call passes no buffer and only asks for the required size in bytes.
            var sizeStatus = PowerReadFriendlyName(System.IntPtr.Zero, ref guid, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, ref bufferSize);
            if (sizeStatus != ErrorSuccess || bufferSize == 0)
            {
                return null;
            }

            // The checked cast throws for a size beyond int.MaxValue, and the outer catch turns
            // that into null.
            var buffer = Marshal.AllocHGlobal(checked((int)bufferSize));
            try
            {
                // bufferSize now tells the API how much capacity it may write into.
                var readStatus = PowerReadFriendlyName(System.IntPtr.Zero, ref guid, System.IntPtr.Zero, System.IntPtr.Zero, buffer, ref bufferSize);
                // Reads UTF-16 characters up to the terminating null.
                return readStatus == ErrorSuccess ? Marshal.PtrToStringUni(buffer) : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public Guid? TryDuplicateScheme(Guid sourceSchemeGuid)
    {
        try
        {
            var source = sourceSchemeGuid;
            // Starting at zero asks the API to allocate the new scheme's GUID, which is freed with
            // LocalFree below.
            var destination = System.IntPtr.Zero;
            var status = PowerDuplicateScheme(System.IntPtr.Zero, ref source, ref destination);
            if (status != ErrorSuccess || destination == System.IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStructure<Guid>(destination);
            }
            finally
            {
                LocalFree(destination);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public bool TryDeleteScheme(Guid schemeGuid)
    {
        try
        {
            var guid = schemeGuid;
            return PowerDeleteScheme(System.IntPtr.Zero, ref guid) == ErrorSuccess;
        }
        catch
        {
            return false;
        }
    }

    // powrprof.dll - the public Microsoft power-management library. Every entry point here is documented on
    // Microsoft Learn (Power Policy API). IntPtr.Zero for the UserRootPowerKey/RootPowerKey argument means
    // "use the current user/root configuration".
    [DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static extern uint PowerGetActiveScheme(System.IntPtr userRootPowerKey, out System.IntPtr activePolicyGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerSetActiveScheme")]
    private static extern uint PowerSetActiveScheme(System.IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerReadFriendlyName")]
    private static extern uint PowerReadFriendlyName(
        System.IntPtr rootPowerKey,
        ref Guid schemeGuid,
        System.IntPtr subGroupOfPowerSettingsGuid,
        System.IntPtr powerSettingGuid,
        System.IntPtr buffer,
        ref uint bufferSize);

    [DllImport("powrprof.dll", EntryPoint = "PowerDuplicateScheme")]
    private static extern uint PowerDuplicateScheme(System.IntPtr rootPowerKey, ref Guid sourceSchemeGuid, ref System.IntPtr destinationSchemeGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerDeleteScheme")]
    private static extern uint PowerDeleteScheme(System.IntPtr rootPowerKey, ref Guid schemeGuid);

    // kernel32.dll - the public Win32 heap-free API; PowerGetActiveScheme/PowerDuplicateScheme return memory
    // powrprof.dll allocated (with LocalAlloc) that the caller is responsible for freeing.
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern System.IntPtr LocalFree(System.IntPtr handle);
}
