using System;

namespace DravoLix.Modules.Monitor.SchedulingLatency
{
    /// <summary>
    /// One point-in-time snapshot, combining the scheduling-latency proxy (populated
    /// from collected, bounded-history data) with the kernel-side
    /// capture status (always unavailable in this build).
    /// </summary>
    public sealed record SchedulingLatencySnapshot(
        LatencyBenchmark.LatencyBenchmarkStats SchedulingProxy,
        KernelDpcCaptureStatus KernelCapture,
        DateTimeOffset CapturedAtUtc);
}
