/*
 * Forwards timer-resolution requests straight to ntdll's NtSetTimerResolution through one shared
 * instance, with values in 100-nanosecond units.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Core.Timer;

/// <summary>The live <see cref="ITimerResolutionApi"/> over ntdll.</summary>
public sealed class Win32TimerResolutionApi : ITimerResolutionApi
{
    public static Win32TimerResolutionApi Instance { get; } = new();

    private Win32TimerResolutionApi()
    {
    }

    public int SetTimerResolution(uint desired100ns, bool set, out uint current100ns) =>
        NtSetTimerResolution(desired100ns, set, out current100ns);

    /// <summary>
    /// U1 marshals the flag as a one-byte boolean, matching the native parameter.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desiredResolution, [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);
}
