using System;
using System.Globalization;
using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// A safe, read-only <see cref="IStandbyListFacade"/> that declines to perform any purge.
///
/// The real native purge (<c>NtSetSystemInformation</c> / the Sysinternals
/// <c>EmptyStandbyList.exe</c> equivalent) is a privileged, kernel-facing call that has not yet
/// been verified against a real elevated build on real Windows hardware, and this suite does not
/// ship unverified kernel code into a background service that runs as LocalSystem.
/// <see cref="TryClear"/> therefore declines with <see cref="PurgeDeferredDetail"/> - a true
/// statement about this build, not a feature gap - rather than attempting or faking a purge.
///
/// The read side is still fully live: <see cref="TryGetStandbyBytes"/> sums the three standby
/// cache priority levels from the <c>Win32_PerfRawData_PerfOS_Memory</c> counters, so callers
/// can see the current standby size and can wire/test their threshold policy, without anything
/// ever being cleared. Every read is one bounded WMI query, and only the first row it returns
/// is used.
/// </summary>
public sealed class DeferredStandbyListFacade : IStandbyListFacade
{
    /// <summary>Shared instance; the facade is stateless, so one is enough.</summary>
    public static readonly DeferredStandbyListFacade Instance = new();

    /// <summary>
    /// The exact reason <see cref="TryClear"/> declines: purging is unverified on real hardware
    /// and this suite does not ship unverified kernel calls. State it as opposed to simulating it.
    /// </summary>
    public const string PurgeDeferredDetail =
        "Standby list purging is not enabled in this build. The threshold monitor is live and will tell " +
        "you when a purge would be warranted, but the privileged call that performs it has not yet been " +
        "verified against an elevated build on real hardware, and this app does not ship unverified kernel " +
        "calls into a background service.";

    // Three separate Win32_PerfRawData_PerfOS_Memory properties, one per standby priority level.
    // Summed to the same "Standby" total Task Manager's memory breakdown reports.
    private const string StandbyCounterQuery =
        "SELECT StandbyCacheCoreBytes, StandbyCacheNormalPriorityBytes, StandbyCacheReserveBytes FROM Win32_PerfRawData_PerfOS_Memory";

    /// <inheritdoc />
    public ulong? TryGetStandbyBytes()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(StandbyCounterQuery);
            using var collection = searcher.Get();
            // Only the first row is used. Returning from inside the loop ends enumeration, and the
            // using statements dispose the row, collection and searcher on the way out.
            foreach (ManagementBaseObject row in collection)
            {
                using (row)
                {
                    ulong? core = ReadUInt64(row, "StandbyCacheCoreBytes");
                    ulong? normalPriority = ReadUInt64(row, "StandbyCacheNormalPriorityBytes");
                    ulong? reserve = ReadUInt64(row, "StandbyCacheReserveBytes");
                    // When all three levels are unreadable the result is null rather than 0, so
                    // the policy sees an unknown standby size instead of an empty list.
                    if (!core.HasValue && !normalPriority.HasValue && !reserve.HasValue) return null;

                    // A single unreadable level counts as 0, so the total can undercount. For
                    // example, 256 MiB core plus 768 MiB normal with reserve missing reports 1
                    // GiB.
                    return (core ?? 0) + (normalPriority ?? 0) + (reserve ?? 0);
                }
            }

            // A query that returns no rows also gives null.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public StandbyListClearResult TryClear() =>
        // Report a purge outcome honestly: this build cannot perform one, so it declines and says
        // exactly why - rather than returning Success in a loop or simulating a clear.
        StandbyListClearResult.Failed(PurgeDeferredDetail);

    /// <summary>Reads one WMI property as <see cref="ulong"/>, or null if the row lacks it or it is unreadable.</summary>
    private static ulong? ReadUInt64(ManagementBaseObject row, string propertyName)
    {
        try
        {
            var raw = row[propertyName];
            // A negative or non-numeric value makes Convert throw, and the catch turns that into
            // null. InvariantCulture keeps any string form from depending on the machine's locale.
            return raw is null ? null : Convert.ToUInt64(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }
}
