/*
 * Reads and writes power-scheme values through powrprof.dll so PowerPlanTweakBase can work against
 * an interface. Each call passes a null root power key and turns the Win32 error code into a bool
 * or a PowerPlanReadResult, so failures come back as values rather than exceptions. AC and DC
 * values are read and written separately. ActivateScheme is what makes Windows pick up newly
 * written values. The active-scheme lookup returns memory that this code frees itself.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Core.TweakEngine;

/// <summary>One AC or DC value index as read: <see cref="Found"/> is false when it could not be read.</summary>
public sealed record PowerPlanReadResult(bool Found, uint Value)
{
    /// <summary>
    /// This is the shared value for any failed read; its Value of 0 carries no meaning.
    /// </summary>
    public static PowerPlanReadResult NotFound { get; } = new(false, 0);
}

/// <summary>The power-scheme reads and writes <see cref="PowerPlanTweakBase"/> makes.</summary>
public interface IPowerPlanFacade
{
    Guid? TryGetActiveSchemeGuid();

    PowerPlanReadResult TryReadAcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid);

    PowerPlanReadResult TryReadDcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid);

    bool WriteAcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid, uint value);

    bool WriteDcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid, uint value);

    /// <summary>Makes the scheme active, which also makes Windows pick up values just written to it.</summary>
    bool ActivateScheme(Guid schemeGuid);
}

/// <summary><see cref="IPowerPlanFacade"/> over the powrprof.dll power-scheme API.</summary>
public sealed class Win32PowerPlanFacade : IPowerPlanFacade
{
    /// <summary>
    /// One instance serves all callers, since the class holds no per-instance state.
    /// </summary>
    public static readonly Win32PowerPlanFacade Instance = new();

    private const uint ErrorSuccess = 0;

    public Guid? TryGetActiveSchemeGuid()
    {
        // A non-zero return and a null pointer both mean there is no scheme to report, so the
        // caller gets null.
        if (PowerGetActiveScheme(IntPtr.Zero, out IntPtr pointer) != ErrorSuccess || pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Copies the GUID out of Windows-allocated memory before that memory is freed below.
            return Marshal.PtrToStructure<Guid>(pointer);
        }
        finally
        {
            // PowerGetActiveScheme allocates the GUID for the caller, which must release it with
            // LocalFree; finally runs even if the copy throws.
            LocalFree(pointer);
        }
    }

    /// <summary>
    /// The GUIDs arrive by value, so the ref arguments point at local copies and the caller's
    /// values are never touched. Any non-zero code becomes NotFound, with no split between a
    /// missing setting and a refused read.
    /// </summary>
    public PowerPlanReadResult TryReadAcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid)
        => PowerReadACValueIndex(IntPtr.Zero, ref schemeGuid, ref subGroupGuid, ref settingGuid, out uint value) == ErrorSuccess
            ? new PowerPlanReadResult(true, value)
            : PowerPlanReadResult.NotFound;

    public PowerPlanReadResult TryReadDcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid)
        => PowerReadDCValueIndex(IntPtr.Zero, ref schemeGuid, ref subGroupGuid, ref settingGuid, out uint value) == ErrorSuccess
            ? new PowerPlanReadResult(true, value)
            : PowerPlanReadResult.NotFound;

    /// <summary>
    /// A write only stores the value in the scheme; ActivateScheme is what makes it take effect.
    /// </summary>
    public bool WriteAcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid, uint value)
        => PowerWriteACValueIndex(IntPtr.Zero, ref schemeGuid, ref subGroupGuid, ref settingGuid, value) == ErrorSuccess;

    public bool WriteDcValueIndex(Guid schemeGuid, Guid subGroupGuid, Guid settingGuid, uint value)
        => PowerWriteDCValueIndex(IntPtr.Zero, ref schemeGuid, ref subGroupGuid, ref settingGuid, value) == ErrorSuccess;

    public bool ActivateScheme(Guid schemeGuid)
        => PowerSetActiveScheme(IntPtr.Zero, ref schemeGuid) == ErrorSuccess;

    [DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerSetActiveScheme")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerReadACValueIndex")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint acValueIndex);

    [DllImport("powrprof.dll", EntryPoint = "PowerReadDCValueIndex")]
    private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint dcValueIndex);

    [DllImport("powrprof.dll", EntryPoint = "PowerWriteACValueIndex")]
    private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, uint acValueIndex);

    [DllImport("powrprof.dll", EntryPoint = "PowerWriteDCValueIndex")]
    private static extern uint PowerWriteDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, uint dcValueIndex);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern IntPtr LocalFree(IntPtr handle);
}
