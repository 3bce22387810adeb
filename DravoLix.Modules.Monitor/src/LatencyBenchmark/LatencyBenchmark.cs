/*
 * Measures how far timed sleeps overrun their requested length, as a user-mode proxy for
 * scheduling latency. Start launches a background thread that raises its own priority, repeatedly
 * sleeps, times each sleep with the clock and records the overshoot in microseconds into a bounded
 * queue. Stop clears the running flag and joins that thread. One lock guards the queue and target,
 * so GetStats and GetHistory can run on other threads during sampling and work on copied arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DravoLix.Modules.Monitor.Support;

namespace DravoLix.Modules.Monitor.LatencyBenchmark
{
    public sealed class LatencyBenchmark : IDisposable
    {
        private readonly int _historySize;
        private readonly IHighResolutionClock _clock;
        private readonly ISleeper _sleeper;
        private readonly IThreadPriorityBooster _priorityBooster;

        /// <summary>
        /// Start and Stop write this, and the sampling loop reads it without the lock; volatile
        /// makes the loop see Stop's write.
        /// </summary>
        private volatile bool _running;
        private Thread? _thread;
        private readonly object _lock = new();
        private readonly Queue<double> _history = new();
        private double _targetSleepMs;

        public LatencyBenchmark(
            IHighResolutionClock? clock = null,
            ISleeper? sleeper = null,
            IThreadPriorityBooster? priorityBooster = null,
            int historySize = 256)
        {
            if (historySize <= 0) throw new ArgumentOutOfRangeException(nameof(historySize), "History size must be positive.");
            _historySize = historySize;
            _clock = clock ?? new StopwatchHighResolutionClock();
            _sleeper = sleeper ?? new ThreadSleeper();
            _priorityBooster = priorityBooster ?? new Win32ThreadPriorityBooster();
        }

        public bool IsRunning => _running;

        public void Start(double targetSleepMs = 1.0)
        {
            if (targetSleepMs <= 0) throw new ArgumentOutOfRangeException(nameof(targetSleepMs), "Target sleep must be positive.");

            lock (_lock)
            {
                // A second Start while running returns without changing the target or clearing
                // history.
                if (_running) return;
                _running = true;
                _targetSleepMs = targetSleepMs;
                _history.Clear();
            }

            _thread = new Thread(() => BenchThread(targetSleepMs))
            {
                IsBackground = true,
                Name = "Tier1Monitor-LatencyBench"
            };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            // Join waits for the loop to finish its current sleep and restore the thread priority.
            _thread?.Join();
            _thread = null;
        }

        private void BenchThread(double targetMs)
        {
            // The cast truncates, so a 1.7 ms target sleeps 1 ms and a 0.5 ms target sleeps 0 ms,
            // while overshoot is still measured against the unrounded target.
            int sleepMs = (int)targetMs;
            // Boost and Restore both run on this thread, because the priority change applies to
            // the calling thread.
            var priorityToken = _priorityBooster.Boost();
            try
            {
                while (_running)
                {
                    long start = _clock.GetTimestamp();
                    _sleeper.Sleep(sleepMs);
                    long end = _clock.GetTimestamp();

                    double elapsedMs = _clock.GetElapsedMilliseconds(start, end);
                    // Example: a 1 ms target measured at 1.8 ms gives (1.8 - 1) × 1000 = 800 µs.
                    double overshootUs = (elapsedMs - targetMs) * 1000.0;
                    if (overshootUs < 0) overshootUs = 0; // Cannot wake up faster than requested

                    lock (_lock)
                    {
                        _history.Enqueue(overshootUs);
                        // Trimming after each enqueue keeps the queue as a rolling window: with
                        // size 256, the 257th sample evicts the oldest.
                        while (_history.Count > _historySize)
                        {
                            _history.Dequeue();
                        }
                    }
                }
            }
            finally
            {
                _priorityBooster.Restore(priorityToken);
            }
        }

        public LatencyBenchmarkStats GetStats()
        {
            double[] arr;
            double targetMs;
            double measuredEffectiveIntervalHz;

            lock (_lock)
            {
                if (_history.Count == 0)
                {
                    return LatencyBenchmarkStats.Empty;
                }
                arr = _history.ToArray();
                targetMs = _targetSleepMs;
            }

            int count = arr.Length;
            double mean = arr.Sum() / count;
            // Divides by count rather than count - 1, so a single sample gives a standard
            // deviation of 0.
            double variance = arr.Sum(v => (v - mean) * (v - mean)) / count;
            double stdDev = Math.Sqrt(variance);
            double min = arr.Min();
            double max = arr.Max();

            // Estimate effective sleep tick rate
            // If target is 1ms, and we have 1.2ms overshoot on average, then effective delay = 2.2ms = 454.54 Hz
            double effectiveDelayMs = targetMs + (mean / 1000.0);
            // targetMs is positive and overshoot is clamped to be non-negative, so the divisor is
            // normally above zero.
            measuredEffectiveIntervalHz = effectiveDelayMs > 0 ? 1000.0 / effectiveDelayMs : 0.0;

            return new LatencyBenchmarkStats(mean, stdDev, min, max, measuredEffectiveIntervalHz, count, targetMs);
        }

        public IReadOnlyList<double> GetHistory()
        {
            lock (_lock)
            {
                // Returns a copy, so samples added later don't appear in it.
                return _history.ToArray();
            }
        }

        /// <summary>
        /// Calling this when the benchmark isn't running does nothing, because Stop returns early.
        /// </summary>
        public void Dispose() => Stop();
    }
}
