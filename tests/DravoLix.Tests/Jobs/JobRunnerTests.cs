using DravoLix.Core.Diagnostics;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Jobs;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Tests.Jobs;

public sealed class JobRunnerTests
{
    private readonly RecordingTelemetry _telemetry = new();
    private readonly FakeEngine _engine = new();
    private readonly TweakCatalog _catalog = new();

    private static Dictionary<string, string> Answer(params (string Key, string Value)[] values) =>
        values.ToDictionary(v => v.Key, v => v.Value);

    [Theory]
    [InlineData(true, JobOutcome.Findings)]
    [InlineData(false, JobOutcome.AllGood)]
    public async Task Crash_diagnosis_reads_the_records_and_reports(bool gpuReset, JobOutcome expected)
    {
        var log = new FakeEventLog(new()
        {
            ["Display"] = gpuReset
                ? new[] { CrashDiagnoserTests.Event("System", 4101, DateTimeOffset.UtcNow.AddHours(-1)) }
                : Array.Empty<EventEvidence>(),
        });
        var runner = new JobRunner(new IJob[] { new CrashDiagnosisJob(log, _catalog, _telemetry) }, _telemetry);
        var reports = new List<JobStepView>();
        runner.StepChanged += reports.Add;

        var outcome = await runner.StartAsync(new JobRequest(JobKind.CrashHelp, null, JobSource.Picker));

        Assert.Equal(expected, outcome);
        Assert.All(runner.Steps, s => Assert.Equal(JobStepStatus.Succeeded, s.Status));
        // Each step is announced pending, then running, then done.
        Assert.Equal(9, reports.Count);
        Assert.Equal(gpuReset, runner.Context!.Values["crash.findings"].StartsWith("gpu_driver_reset|High|"));
        Assert.Contains(_telemetry.Events, e => e.Name == "diag_scan_completed");
    }

    [Fact]
    public async Task Stutter_check_waits_for_the_choice_applies_it_and_undoes_it()
    {
        var gameDvr = new FakeTweak("latency.game-dvr");
        _catalog.Register(gameDvr);
        _catalog.Register(new FakeTweak("windows.power-plan", applied: true));
        var source = new FakeMetricSource(() => 20);
        var job = new StutterCheckJob(_catalog, _engine, new FakeDpcProbe(DpcProbeVerdict.Good), new FakeFrameTimeFactory(source));
        var runner = new JobRunner(new IJob[] { job }, _telemetry);

        // No game: scan, driver latency, then the review waits for the user.
        Assert.Null(await runner.StartAsync(new JobRequest(JobKind.Stutter, null, JobSource.Picker)));
        Assert.True(runner.IsWaitingForUser);
        Assert.Equal("stutter.review", runner.Steps.Single(s => s.Status == JobStepStatus.NeedsUser).Step.Id);
        Assert.Contains("latency.game-dvr|NotApplied|1|1", runner.Context!.Values["stutter.findings"]);

        var outcome = await runner.ContinueAsync(Answer(("stutter.selected", "latency.game-dvr")));

        Assert.Equal(JobOutcome.SucceededNotMeasured, outcome);
        Assert.True(gameDvr.Applied);
        Assert.Equal(new[] { "tx1" }, runner.Context.AppliedTransactionIds);

        Assert.Equal(JobOutcome.RolledBack, await runner.UndoAsync());
        Assert.False(gameDvr.Applied);
    }

    [Fact]
    public async Task Stutter_check_measures_the_game_before_and_after()
    {
        var game = KnownGames.FindById("cs2")!;
        var gameDvr = new FakeTweak("latency.game-dvr");
        _catalog.Register(gameDvr);
        // Frame time drops from 20 ms to 15 ms once the fix is applied.
        var source = new FakeMetricSource(() => gameDvr.Applied ? 15 : 20);
        var job = new StutterCheckJob(_catalog, _engine, new FakeDpcProbe(DpcProbeVerdict.High), new FakeFrameTimeFactory(source));
        var runner = new JobRunner(new IJob[] { job }, _telemetry);

        Assert.Null(await runner.StartAsync(new JobRequest(JobKind.StutterCheck, game.Id, JobSource.DeepLink)));
        Assert.Equal("stutter.baseline", runner.Steps.Single(s => s.Status == JobStepStatus.NeedsUser).Step.Id);
        Assert.Null(await runner.ContinueAsync(Answer(("stutter.baselineStarted", "1"))));
        Assert.Equal("High", runner.Context!.Values["stutter.dpcVerdict"]);

        var outcome = await runner.ContinueAsync(Answer(("stutter.selected", "latency.game-dvr"), ("stutter.afterStarted", "1")));

        Assert.Equal(JobOutcome.Succeeded, outcome);
        Assert.Equal(Core.Efficacy.EfficacyVerdict.Improvement, runner.Context.Measurement!.Verdict);
        Assert.StartsWith("1% lows: 50 → 67 FPS", runner.Steps.Single(s => s.Step.Id == "stutter.after").Message);
        Assert.True(source.Stopped);
    }

    [Fact]
    public async Task A_failed_step_stops_the_run_and_undoes_it()
    {
        _catalog.Register(new FakeTweak("latency.game-dvr"));
        _engine.Commit = false;
        var job = new StutterCheckJob(_catalog, _engine, new FakeDpcProbe(DpcProbeVerdict.Unavailable), new FakeFrameTimeFactory(new FakeMetricSource(() => 20)));
        var runner = new JobRunner(new IJob[] { job }, _telemetry);
        await runner.StartAsync(new JobRequest(JobKind.StutterCheck, null, JobSource.Picker));

        var outcome = await runner.ContinueAsync(Answer(("stutter.selected", "latency.game-dvr")));

        Assert.Equal(JobOutcome.Failed, outcome);
        Assert.Equal(JobStepStatus.Skipped, runner.Steps.Single(s => s.Step.Id == "stutter.dpc").Status);
        Assert.Equal(JobStepStatus.Failed, runner.Steps.Single(s => s.Step.Id == "stutter.apply").Status);
        Assert.Equal(JobStepStatus.Pending, runner.Steps.Single(s => s.Step.Id == "stutter.next").Status);
        Assert.Empty(runner.Context!.AppliedTransactionIds);
        Assert.Contains(_telemetry.Events, e => e.Name == "job_finished" && e.Properties!.ToString()!.Contains("tweaks_apply"));
    }
}
