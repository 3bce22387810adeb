using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Monitor.LatencyBenchmark;
using DravoLix.Modules.Monitor.SchedulingLatency;

namespace DravoLix.Modules.Monitor;

/// <summary>
/// Builds <see cref="TweakImpact"/> records from benchmark statistics.
/// </summary>
public static class MonitorImpactFactory
{
    /// <summary>
    /// Builds a <see cref="TweakImpact"/> comparing two
    /// <see cref="LatencyBenchmarkStats"/> snapshots by mean overshoot.
    /// Returns <see langword="null"/> if either snapshot has no data.
    /// </summary>
    public static TweakImpact? FromLatencyBenchmark(
        LatencyBenchmarkStats? before,
        LatencyBenchmarkStats? after,
        string metric = "Timer sleep-overshoot (mean)")
    {
        // A missing or empty snapshot on either side yields no impact at all, rather than a
        // comparison against zero.
        if (before is null || !before.HasData || after is null || !after.HasData)
            return null;

        // Equal means count as "improved". F0 rounds to whole microseconds for display, e.g.
        // 1234.6 shows as 1235.
        var note = $"Mean sleep overshoot: {before.MeanOvershootUs:F0} µs → {after.MeanOvershootUs:F0} µs " +
                   $"({(after.MeanOvershootUs <= before.MeanOvershootUs ? "improved" : "regressed")}, " +
                   $"{before.SampleCount} vs {after.SampleCount} samples)";

        // The record carries the unrounded means, so its values can differ slightly from the note
        // text.
        return new TweakImpact(metric, before.MeanOvershootUs, after.MeanOvershootUs, "µs", note);
    }

    /// <summary>
    /// Builds a <see cref="TweakImpact"/> comparing two
    /// <see cref="SchedulingLatencySnapshot"/> proxy values.
    /// Returns <see langword="null"/> if either snapshot has no data.
    /// </summary>
    public static TweakImpact? FromSchedulingLatency(
        SchedulingLatencySnapshot? before,
        SchedulingLatencySnapshot? after,
        string metric = "Scheduling latency proxy (mean)")
        => FromLatencyBenchmark(before?.SchedulingProxy, after?.SchedulingProxy, metric);
}
