/*
 * Maps a stated concern to the finding kinds that matter for it; any string other than the three
 * exact lowercase constants normalizes to null.
 */
namespace DravoLix.Core.Checkup;

public static class CheckupConcern
{
    public const string LowFps = "lowfps";
    public const string Stutter = "stutter";
    public const string InputLag = "inputlag";

    public static string? Normalize(string? concern) =>
        concern is LowFps or Stutter or InputLag ? concern : null;

    /// <summary>
    /// An unknown or null concern yields an empty list; CpuBound is relevant to all three concerns.
    /// </summary>
    public static IReadOnlyList<CheckupFindingKind> Relevant(string? concern) => Normalize(concern) switch
    {
        LowFps => [
            CheckupFindingKind.GpuBound,
            CheckupFindingKind.CpuBound,
            CheckupFindingKind.DisplayCapped,
            CheckupFindingKind.RefreshBelowMonitorMax,
        ],
        Stutter => [
            CheckupFindingKind.Stutter,
            CheckupFindingKind.CpuBound,
            CheckupFindingKind.SingleStickRam,
            CheckupFindingKind.LowRam,
            CheckupFindingKind.SystemDriveHdd,
        ],
        InputLag => [
            CheckupFindingKind.RefreshBelowMonitorMax,
            CheckupFindingKind.CpuBound,
        ],
        _ => [],
    };
}
