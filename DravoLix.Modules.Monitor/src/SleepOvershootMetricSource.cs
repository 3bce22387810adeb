using System;
using System.Threading;
using System.Threading.Tasks;

namespace DravoLix.Modules.Monitor
{
    /// <summary>
    /// Efficacy source built from the <see cref="LatencyBenchmark.LatencyBenchmark"/> thread
    /// latency proxy: each sample reads the benchmark's mean sleep-overshoot over its rolling
    /// history, measured across a short window per call.
    /// </summary>
    public sealed class SleepOvershootMetricSource : DravoLix.Core.Jobs.IInputLagMetricSource
    {
        /// <summary>Length of each measurement window sampled per call.</summary>
        private static readonly TimeSpan WindowDuration = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Lower is better: fewer µs of mean sleep overshoot over a fixed probe window means a
        /// truer timer resolution.
        /// </summary>
        public DravoLix.Core.Efficacy.EfficacyMetricDescriptor Descriptor { get; } =
            new("sleep-overshoot-us", "Timer sleep-overshoot (mean)", "µs", LowerIsBetter: true);

        private readonly DravoLix.Modules.Monitor.LatencyBenchmark.LatencyBenchmark _benchmark;

        public SleepOvershootMetricSource(DravoLix.Modules.Monitor.LatencyBenchmark.LatencyBenchmark? benchmark = null)
        {
            // Without an injected benchmark, a default one uses the Stopwatch clock, Thread.Sleep
            // and the Win32 priority booster.
            _benchmark = benchmark ?? new DravoLix.Modules.Monitor.LatencyBenchmark.LatencyBenchmark();
        }

        /// <summary>
        /// The proxy runs in user mode with no elevation, so this source never reports itself
        /// unavailable.
        /// </summary>
        public bool IsAvailable => true;
        public string? UnavailableReason => null;

        /// <summary>
        /// Nothing to prepare here, because each SampleAsync starts and stops the benchmark itself.
        /// </summary>
        public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

        public async Task<DravoLix.Core.Efficacy.EfficacySample> SampleAsync(CancellationToken ct = default)
        {
            // Start clears the benchmark history, so the returned mean covers only this window's
            // samples.
            _benchmark.Start();
            try
            {
                await Task.Delay(WindowDuration, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stop the background thread before rethrowing, so a cancelled sample leaves
                // nothing running.
                _benchmark.Stop();
                throw;
            }
            _benchmark.Stop();

            // HasData is false when no sleep completed within the window.
            var stats = _benchmark.GetStats();
            return stats.HasData
                ? DravoLix.Core.Efficacy.EfficacySample.Measured(stats.MeanOvershootUs, DateTimeOffset.UtcNow)
                : DravoLix.Core.Efficacy.EfficacySample.Unavailable("No samples collected in this window.", DateTimeOffset.UtcNow);
        }

        public Task StopAsync(CancellationToken ct = default)
        {
            _benchmark.Stop();
            return Task.CompletedTask;
        }
    }
}
