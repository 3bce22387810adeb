using DravoLix.Core.Advisor;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Checkup;

/// <summary>
/// Deterministic selection of the ≤10 one-click tweak candidates for a checkup run (SRS §5.1).
/// The advisor already ranks tweaks; this orders them by applicability to the measured bottleneck,
/// excludes advanced risk and a fixed set of never-planned tweaks, and caps the plan — so the
/// one-click set is explainable.
/// </summary>
public static class CheckupPlanner
{
    /// <summary>Hard ceiling on the one-click plan size (SRS §5.1).</summary>
    public const int MaxPlanSize = 10;

    /// <summary>Maximum number of generally fitting extras appended after the focused tweaks.</summary>
    public const int MaxGeneralExtras = 3;

    // Focus tweaks per diagnosed bottleneck, in rank order.
    private static readonly string[] CpuBoundIds =
        ["windows.power-plan", "windows.game-mode", "windows.power-throttling",
            "latency.core-parking-min-cores", "windows.background-apps", "latency.system-responsiveness",
            "latency.games-gpu-priority", "latency.game-dvr", "windows.game-bar-capture"];

    private static readonly string[] GpuBoundIds =
        ["latency.hags", "latency.game-dvr", "windows.game-bar-capture", "windows.game-mode",
            "windows.power-plan", "latency.fullscreen-optimizations"];

    private static readonly string[] StutterIds =
        ["windows.power-plan", "latency.game-dvr", "windows.game-bar-capture", "latency.hags",
            "windows.background-apps", "windows.power-throttling", "storage.standby-list"];

    // Generally fitting tweaks that lead the plan when no specific bottleneck was measured.
    private static readonly string[] GeneralIds =
        ["windows.power-plan", "windows.game-mode", "latency.game-dvr",
            "windows.game-bar-capture", "windows.background-apps"];

    // Never planned automatically: powerful or niche tweaks a checkup has no business applying live.
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "windows.vbs", "windows.hvci-memory-integrity", "latency.c-states-idle-disable", "latency.hpet"
    };

    /// <summary>
    /// Orders the applicable tweaks for the diagnosed bottleneck and caps the plan at
    /// <see cref="MaxPlanSize"/>. The focused tweaks come first; at most
    /// <see cref="MaxGeneralExtras"/> further Safe-risk tweaks top up the remainder. Advanced-risk
    /// tweaks, excluded ids and network tweaks are never included.
    /// Returns the applicable tweak ids in apply order.
    /// </summary>
    public static IReadOnlyList<string> Plan(BottleneckAnalysis analysis, IReadOnlyList<Recommendation> recommendations)
    {
        // Fails fast on null inputs, so an empty recommendation list yields an empty plan rather
        // than an exception.
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(recommendations);

        // Only advisor-ranked tweaks that can be applied, are not Advanced risk, are not in the
        // excluded set and are not network tweaks survive. No later step can add anything outside
        // this set.
        var applicable = recommendations
            .Where(r => r.Tweak is IApplicableTweak &&
                        r.Tweak.Risk != TweakRisk.Advanced && IsPlannable(r.Tweak))
            .OrderBy(r => r.Rank)
            .ToList();
        var applicableIds = applicable.Select(r => r.Tweak.Id).ToHashSet(StringComparer.Ordinal);

        var focusIds = FocusIds(analysis);
        // The plan follows focus-list order, not advisor rank. Focus ids that did not survive the
        // filter are dropped silently.
        var plan = focusIds.Where(applicableIds.Contains).Distinct(StringComparer.Ordinal).ToList();
        var focusedCount = plan.Count;

        // Extras are Safe-risk only and follow advisor rank. Focus entries may be any non-Advanced
        // risk.
        foreach (var r in applicable.Where(r => r.Tweak.Risk == TweakRisk.Safe))
        {
            if (plan.Count >= MaxPlanSize) break;
            // The extras budget is measured against the applicable focus count. For example, if 5
            // of 9 CPU focus ids are applicable, the limit is 5 + 3 = 8, so the plan stops after
            // 3 extras.
            if (plan.Count >= focusedCount + MaxGeneralExtras) break;
            if (!plan.Contains(r.Tweak.Id, StringComparer.Ordinal))
                plan.Add(r.Tweak.Id);
        }

        // Several bottlenecks can produce more than 10 focus ids (CPU + GPU + Stutter gives 12
        // distinct). This trim drops the tail of the last-listed bottleneck.
        return plan.Take(MaxPlanSize).ToList();
    }

    private static List<string> FocusIds(BottleneckAnalysis analysis)
    {
        // Duplicate findings of one kind add that kind's list only once.
        var kinds = analysis.Findings.Select(f => f.Kind).ToHashSet();
        var focus = new List<string>();
        // Lists are concatenated in CPU, GPU, Stutter order, so CPU-bound ids lead when several
        // bottlenecks are found.
        if (kinds.Contains(CheckupFindingKind.CpuBound)) focus.AddRange(CpuBoundIds);
        if (kinds.Contains(CheckupFindingKind.GpuBound)) focus.AddRange(GpuBoundIds);
        if (kinds.Contains(CheckupFindingKind.Stutter)) focus.AddRange(StutterIds);
        // No specific bottleneck measured (healthy / insufficient data): lead with the generally safe knobs.
        if (focus.Count == 0) focus.AddRange(GeneralIds);
        // Distinct keeps the first occurrence, so a shared id such as windows.power-plan stays
        // where the earliest list put it.
        return [.. focus.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Whether <paramref name="tweak"/> is eligible for automatic plan selection.</summary>
    private static bool IsPlannable(ITweak tweak) =>
        !Excluded.Contains(tweak.Id) && tweak.Category != TweakCategory.Network;
}
