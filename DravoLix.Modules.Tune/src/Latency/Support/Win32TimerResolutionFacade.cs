using System.Runtime.InteropServices;

namespace DravoLix.Modules.Tune.Tweaks.Latency.Support;

/// <summary>
/// The system timer's resolution at one instant, in milliseconds. <see cref="CoarsestMs"/> is the
/// default tick (15.625 ms on most PCs), <see cref="FinestMs"/> the finest the hardware allows
/// (usually 0.5 ms), <see cref="CurrentMs"/> what some process is holding it at right now.
/// </summary>
public sealed record TimerResolutionReading(bool Found, double CoarsestMs, double FinestMs, double CurrentMs)
{
    /// <summary>The value returned when the query failed.</summary>
    public static TimerResolutionReading NotFound { get; } = new(false, 0, 0, 0);
}

/// <summary>
/// Production <see cref="ITimerResolutionFacade"/> over <c>NtQueryTimerResolution</c> (ntdll.dll),
/// which reports the three resolutions in 100-nanosecond units. Read-only; any failure returns
/// <see cref="TimerResolutionReading.NotFound"/>.
/// </summary>
public sealed class Win32TimerResolutionFacade : ITimerResolutionFacade
{
    public static readonly Win32TimerResolutionFacade Instance = new();

    /// <inheritdoc/>
    public TimerResolutionReading TryQuery()
    {
        try
        {
            // NTSTATUS 0 is STATUS_SUCCESS. "Minimum" is the coarsest period, "Maximum" the finest.
            int status = NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);
            return status == 0
                ? new TimerResolutionReading(true, coarsest / 10_000.0, finest / 10_000.0, current / 10_000.0)
                : TimerResolutionReading.NotFound;
        }
        catch
        {
            // Also covers a missing ntdll export off Windows.
            return TimerResolutionReading.NotFound;
        }
    }

    [DllImport("ntdll.dll", EntryPoint = "NtQueryTimerResolution")]
    private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);
}
