/*
 * Samples scheduling latency over a fixed span: a fresh monitor runs for the requested duration,
 * is always stopped, and its scheduling-proxy statistics decide the probe result.
 */
using DravoLix.Core.Jobs;
using DravoLix.Modules.Monitor.SchedulingLatency;

namespace DravoLix.Modules.Monitor;

public sealed class DpcLatencyProbeAdapter : IDpcLatencyProbe
{
    public const double HighThresholdMicroseconds = 1000.0;

    public async Task<DpcProbeResult> SampleAsync(TimeSpan duration, CancellationToken ct = default)
    {
        using var monitor = new DpcLatencyMonitor();
        monitor.Start(DpcLatencyMonitor.DefaultIntervalMs);
        // On cancellation the delay throws, the monitor still stops and the exception propagates.
        try { await Task.Delay(duration, ct).ConfigureAwait(false); }
        finally { monitor.Stop(); }

        var snapshot = monitor.GetSnapshot();
        if (!snapshot.SchedulingProxy.HasData)
            return new DpcProbeResult(DpcProbeVerdict.Unavailable, 0);

        var worst = snapshot.SchedulingProxy.MaxOvershootUs;
        // A mean of exactly 1000 µs counts as High.
        var verdict = snapshot.SchedulingProxy.MeanOvershootUs >= HighThresholdMicroseconds
            ? DpcProbeVerdict.High
            : DpcProbeVerdict.Good;
        return new DpcProbeResult(verdict, worst);
    }
}
