/*
 * Holds the classifier's output: each finding carries its kind, lane, optional upgrade class and
 * named evidence numbers, and the analysis groups the findings with the measured, goal-met and
 * frame-limit results.
 */
using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

public sealed record CheckupFinding(
    CheckupFindingKind Kind,
    CheckupLane Lane,
    HardwareClass? Upgrade,
    IReadOnlyDictionary<string, double> Evidence)
{
    /// <summary>A finding in the hardware lane points at the hardware; every other lane is a software fix.</summary>
    [JsonIgnore]
    public FindingSource Source => Lane == CheckupLane.Hardware ? FindingSource.Hardware : FindingSource.Software;
}

public sealed record BottleneckAnalysis(
    IReadOnlyList<CheckupFinding> Findings,
    bool Measured,
    bool GoalMet,
    double? LimitFps = null,
    bool LimitIsUserCap = false)
{
    /// <summary>
    /// Takes the first GPU-bound, CPU-bound or stutter finding in list order; the nullable cast
    /// makes the result null, not the enum default, when none exists.
    /// </summary>
    [JsonIgnore]
    public CheckupFindingKind? PrimaryBottleneck =>
        Findings.Select(f => (CheckupFindingKind?)f.Kind)
            .FirstOrDefault(k => k is CheckupFindingKind.GpuBound
                or CheckupFindingKind.CpuBound
                or CheckupFindingKind.Stutter);
}
