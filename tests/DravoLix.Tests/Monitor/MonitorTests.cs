/*
 * Tests the latency benchmark, the DPC monitor, the probe adapter, the overshoot metric source and
 * the measurement history store. The timing tests drive a ScriptedSleepClock, whose time only
 * moves when the code under test sleeps. This makes every overshoot exact. BlockAfter parks the
 * worker thread inside a sleep, so the test can read stats or history at a fixed sample count.
 * Release must come before Stop, or the worker never leaves the parked sleep. The store tests run
 * against a temporary folder that Dispose removes.
 */
using DravoLix.Core.Jobs;
using DravoLix.Modules.Monitor;
using DravoLix.Modules.Monitor.SchedulingLatency;
using DravoLix.Tests.Fakes;
using Bench = DravoLix.Modules.Monitor.LatencyBenchmark.LatencyBenchmark;

namespace DravoLix.Tests.Monitor;

public sealed class LatencyBenchmarkTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Overshoot is each step minus the target in µs, floored at 0. First row: mean
    /// (200+1000+0+400)/4 = 400. Deviations are -200, 600, -400 and 0, so the spread is
    /// sqrt(560000/4) ≈ 374.166.
    /// </summary>
    [Theory]
    // 1.0 ms target: overshoots 200, 1000, 0 (woke early, clamped), 400 µs.
    [InlineData(1.0, new long[] { 1200, 2000, 800, 1400 }, 1, 400.0, 374.166, 0.0, 1000.0)]
    // 1.9 ms target sleeps 1 ms but is measured against 1.9.
    [InlineData(1.9, new long[] { 2500 }, 1, 600.0, 0.0, 600.0, 600.0)]
    public void Stats_come_from_the_measured_overshoots(double targetMs, long[] stepsUs, int sleptMs,
        double mean, double stdDev, double min, double max)
    {
        // Parks the bench on its sleep after exactly stepsUs.Length samples, so SampleCount equals
        // the scripted step count.
        var clock = new ScriptedSleepClock(stepsUs) { BlockAfter = stepsUs.Length };
        var booster = new RecordingBooster();
        using var bench = new Bench(clock, clock, booster);

        bench.Start(targetMs);
        Assert.True(clock.Reached.Wait(Wait));
        var stats = bench.GetStats();
        // Release before Stop so the parked thread can finish and restore its priority.
        clock.Release();
        bench.Stop();

        Assert.Equal(stepsUs.Length, stats.SampleCount);
        Assert.Equal(mean, stats.MeanOvershootUs, 3);
        Assert.Equal(stdDev, stats.StdDevUs, 3);
        Assert.Equal(min, stats.MinOvershootUs, 3);
        Assert.Equal(max, stats.MaxOvershootUs, 3);
        // First row: 1000 / (1.0 + 0.4) ≈ 714.286 Hz, the rate implied by the target plus the mean
        // overshoot in ms.
        Assert.Equal(1000.0 / (targetMs + mean / 1000.0), stats.InterruptHz, 3);
        Assert.All(clock.Requested, ms => Assert.Equal(sleptMs, ms));
        // The priority is restored on the bench thread that boosted it, with its token.
        Assert.NotNull(booster.BoostThread);
        Assert.Equal(booster.BoostThread, booster.RestoreThread);
        Assert.Equal("token", booster.RestoredToken);
        Assert.False(bench.IsRunning);
    }

    [Fact]
    public void History_keeps_only_the_newest_samples()
    {
        // With a 1.0 ms target these steps give overshoots of 100 to 500 µs; a history of 3 keeps
        // only the last three.
        var clock = new ScriptedSleepClock(1100, 1200, 1300, 1400, 1500) { BlockAfter = 5 };
        using var bench = new Bench(clock, clock, new RecordingBooster(), historySize: 3);

        bench.Start(1.0);
        Assert.True(clock.Reached.Wait(Wait));
        var history = bench.GetHistory();
        clock.Release();
        bench.Stop();

        // Rounded because the overshoots come out of double arithmetic on µs.
        Assert.Equal(new[] { 300.0, 400.0, 500.0 }, history.Select(v => Math.Round(v, 3)));
    }

}

public sealed class DpcLatencyTests
{
    [Fact]
    public void Snapshot_holds_the_proxy_and_an_unmeasured_kernel_capture()
    {
        var at = new DateTimeOffset(2026, 12, 14, 2, 0, 0, TimeSpan.Zero);
        // A 0.5 ms interval sleeps 0 ms; overshoots 200 and 1200 µs.
        var clock = new ScriptedSleepClock(700, 1700) { BlockAfter = 2 };
        // Not elevated, so the kernel capture reports itself unavailable; the delegate fixes
        // CapturedAtUtc to the given time.
        using var monitor = new DpcLatencyMonitor(clock, clock, new RecordingBooster(), new FakeElevation(false), () => at);

        Assert.False(monitor.GetSnapshot().SchedulingProxy.HasData);
        monitor.Start();
        Assert.True(clock.Reached.Wait(TimeSpan.FromSeconds(10)));
        var snapshot = monitor.GetSnapshot();
        clock.Release();
        monitor.Stop();

        // Mean of the two overshoots: (200 + 1200) / 2 = 700.
        Assert.Equal(700, snapshot.SchedulingProxy.MeanOvershootUs, 3);
        Assert.Equal(1200, snapshot.SchedulingProxy.MaxOvershootUs, 3);
        Assert.All(clock.Requested, ms => Assert.Equal(0, ms));
        Assert.False(snapshot.KernelCapture.Available);
        Assert.Contains("not elevated", snapshot.KernelCapture.Detail);
        Assert.Equal(at, snapshot.CapturedAtUtc);
    }

    [Fact]
    public async Task Probe_samples_for_the_duration_and_judges_what_it_saw()
    {
        // Runs the real adapter on the real clock, so it asserts only that some verdict other than
        // Unavailable comes back.
        var result = await new DpcLatencyProbeAdapter().SampleAsync(TimeSpan.FromMilliseconds(200));

        Assert.NotEqual(DpcProbeVerdict.Unavailable, result.Verdict);
    }

    [Fact]
    public async Task Probe_cancelled_throws_without_a_result()
    {
        // The token fires at 50 ms, long before the 30 s sampling window would end.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new DpcLatencyProbeAdapter().SampleAsync(TimeSpan.FromSeconds(30), cts.Token));
    }
}

public sealed class SleepOvershootMetricSourceTests
{
    [Fact]
    public async Task Sample_is_the_mean_overshoot_of_its_window()
    {
        // Each step is 1500 µs, so every sample overshoots a 1 ms target by 500 µs. RealSleepMs
        // makes each sleep take real time, so the window does not spin.
        var clock = new ScriptedSleepClock(1500) { RealSleepMs = 1 };
        var bench = new Bench(clock, clock, new RecordingBooster());
        var source = new SleepOvershootMetricSource(bench);

        var sample = await source.SampleAsync();

        Assert.True(sample.IsValid);
        // Every sample is 500 µs, so the mean over any window is 500.
        Assert.Equal(500, sample.Value, 3);
        Assert.False(bench.IsRunning);
    }

    [Fact]
    public async Task Cancelled_sample_stops_the_benchmark()
    {
        var clock = new ScriptedSleepClock(1500) { RealSleepMs = 1 };
        var bench = new Bench(clock, clock, new RecordingBooster());
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(20));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new SleepOvershootMetricSource(bench).SampleAsync(cts.Token));
        // Even when the sample is cancelled, the source leaves the benchmark stopped.
        Assert.False(bench.IsRunning);
    }
}

public sealed class MonitorHistoryStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dravolix-monitor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each field varies with i, so every record is distinct and equality checks catch reordering
    /// or loss.
    /// </summary>
    private static MonitorMeasurementRecord Run(int i) =>
        new(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero).AddMinutes(i), 6000 + i, 100 + i, 80 + i, 12.5);

    [Fact]
    public async Task History_survives_a_restart_and_keeps_the_newest_fifty()
    {
        var store = new FileMonitorMeasurementHistoryStore(new TempAppPaths(_root));
        for (int i = 0; i < 52; i++)
        {
            await store.AppendAsync("cs2", Run(i));
        }

        var reloaded = await new FileMonitorMeasurementHistoryStore(new TempAppPaths(_root)).LoadAsync("cs2");

        // 52 appends with a cap of 50 drop runs 0 and 1; a fresh store reads the same file, so the
        // history is on disk.
        Assert.Equal(Enumerable.Range(2, 50).Select(Run), reloaded);
        Assert.Empty(await store.LoadAsync("valorant"));
    }

    [Fact]
    public async Task Damaged_file_reads_empty_and_the_next_run_rewrites_it()
    {
        var paths = new TempAppPaths(_root);
        // Writes broken JSON straight into the monitor data folder under the game's key.
        await File.WriteAllTextAsync(Path.Combine(paths.GetModuleDataDirectory("monitor"), "cs2.json"), "{ not json");
        var store = new FileMonitorMeasurementHistoryStore(paths);

        Assert.Empty(await store.LoadAsync("cs2"));
        await store.AppendAsync("cs2", Run(7));
        Assert.Equal(new[] { Run(7) }, await store.LoadAsync("cs2"));
    }

    [Fact]
    public async Task A_locked_file_fails_the_append_and_keeps_the_runs_it_holds()
    {
        var paths = new TempAppPaths(_root);
        var store = new FileMonitorMeasurementHistoryStore(paths);
        await store.AppendAsync("cs2", Run(1));

        // FileShare.None locks the file, so the append throws IOException and the runs already in
        // it remain.
        using (File.Open(Path.Combine(paths.GetModuleDataDirectory("monitor"), "cs2.json"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() => store.AppendAsync("cs2", Run(2)));
        }

        Assert.Equal(new[] { Run(1) }, await store.LoadAsync("cs2"));
    }
}
