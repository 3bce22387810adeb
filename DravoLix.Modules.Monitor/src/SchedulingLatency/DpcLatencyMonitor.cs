using System;
using System.Collections.Generic;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Monitor.LatencyBenchmark;

namespace DravoLix.Modules.Monitor.SchedulingLatency
{
    /// <summary>
    /// The status of a kernel-side DPC/ISR event capture.
    /// Always reported as not available in this build; the detail text states whether
    /// missing elevation is an additional blocker.
    /// </summary>
    public sealed record KernelDpcCaptureStatus(bool Available, string Detail)
    {
        /// <summary>
        /// Available is false on both paths; elevation only changes which blockers the detail text
        /// names.
        /// </summary>
        public static KernelDpcCaptureStatus NotMeasured(bool isElevated)
        {
            if (!isElevated)
            {
                return new KernelDpcCaptureStatus(
                    Available: false,
                    Detail: "Kernel DPC/ISR event capture requires administrator privileges to start a kernel trace " +
                            "session, and this session is not elevated. It is also not implemented in this build. " +
                            "Relaunching elevated would remove one blocker, not both.");
            }
            return new KernelDpcCaptureStatus(
                Available: false,
                Detail: "Kernel DPC/ISR event capture (via the OS's NT Kernel Logger ETW session) is not " +
                        "implemented in this build. This session is elevated, so the blocker is implementation, " +
                        "not privilege — deferred to a future pass.");
        }
    }

    /// <summary>
    /// DPC/ISR latency monitor. Provides a scheduling-latency metric with two
    /// strictly separate halves:
    ///
    /// <para>
    /// 1. <b>Scheduling proxy.</b> Works in user mode, with no kernel driver and no ETW session:
    /// delegates to the <see cref="LatencyBenchmark"/> thread-sleep "sleep-overshoot" proxy.
    /// </para>
    /// <para>
    /// 2. <b>Kernel DPC/ISR event capture (not measured here).</b> Always reported as
    /// unavailable, with the blockers stated; it is never filled with a made-up number.
    /// </para>
    /// </summary>
    public sealed class DpcLatencyMonitor : IDisposable
    {
        /// <summary>
        /// Default target sleep passed to the benchmark, in milliseconds.
        /// </summary>
        public const double DefaultIntervalMs = 0.5;

        private readonly LatencyBenchmark.LatencyBenchmark _proxySampler;
        private readonly IElevationService _elevationService;
        private readonly Func<DateTimeOffset> _utcNow;

        /// <summary>
        /// historySize goes to the benchmark, which throws for zero or negative values. Null
        /// dependencies fall back to the real clock, sleeper, booster, elevation service and system
        /// UTC time.
        /// </summary>
        public DpcLatencyMonitor(
            DravoLix.Modules.Monitor.Support.IHighResolutionClock? clock = null,
            DravoLix.Modules.Monitor.Support.ISleeper? sleeper = null,
            DravoLix.Modules.Monitor.Support.IThreadPriorityBooster? priorityBooster = null,
            IElevationService? elevationService = null,
            Func<DateTimeOffset>? utcNowProvider = null,
            int historySize = 512)
        {
            _proxySampler = new LatencyBenchmark.LatencyBenchmark(clock, sleeper, priorityBooster, historySize);
            _elevationService = elevationService ?? WindowsElevationService.Instance;
            _utcNow = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
        }

        public bool IsRunning => _proxySampler.IsRunning;

        /// <summary>
        /// If the sampler is already running, this call is ignored and the first interval stays in
        /// effect.
        /// </summary>
        public void Start(double intervalMs = DefaultIntervalMs) => _proxySampler.Start(intervalMs);

        public void Stop() => _proxySampler.Stop();

        /// <summary>
        /// Builds a point-in-time snapshot. The proxy half reflects the samples gathered
        /// by the sampler (or an empty result when none exist yet); the kernel-capture half is always
        /// reported as not measured.
        /// </summary>
        public SchedulingLatencySnapshot GetSnapshot()
        {
            var proxy = _proxySampler.GetStats();
            // Elevation is read on every call, so the detail text follows the current process
            // state.
            var kernelStatus = KernelDpcCaptureStatus.NotMeasured(_elevationService.IsElevated);
            // The timestamp comes from the injected provider, not from the benchmark.
            return new SchedulingLatencySnapshot(proxy, kernelStatus, _utcNow());
        }

        /// <summary>Copy of the recorded proxy samples.</summary>
        public IReadOnlyList<double> GetProxyHistory() => _proxySampler.GetHistory();

        /// <summary>
        /// Stops the sampler and waits for its thread to exit.
        /// </summary>
        public void Dispose() => _proxySampler.Dispose();
    }
}
