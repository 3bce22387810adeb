/*
 * Runs whole jobs through JobRunner with fakes in place of the system. Each test checks the
 * outcome, the per-step statuses and the values left in the runner's Context. Jobs that need a
 * choice pause: StartAsync or ContinueAsync returns null, and a later ContinueAsync call supplies
 * the answers. UndoAsync then reverts what the job applied through the engine's transactions.
 */
using DravoLix.Core.Diagnostics;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Jobs;
using DravoLix.Core.Timer;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Jobs;

public sealed class JobRunnerTests
{
    private readonly RecordingTelemetry _telemetry = new();
    private readonly FakeEngine _engine = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so the catalog and engine start empty in every
    /// test.
    /// </summary>
    private readonly TweakCatalog _catalog = new();

    /// <summary>
    /// Builds the answer map ContinueAsync takes, keyed by the ids the job reads.
    /// </summary>
    private static Dictionary<string, string> Answer(params (string Key, string Value)[] values) =>
        values.ToDictionary(v => v.Key, v => v.Value);

    [Theory]
    [InlineData(true, JobOutcome.Findings)]
    [InlineData(false, JobOutcome.AllGood)]
    public async Task Crash_diagnosis_reads_the_records_and_reports(bool gpuReset, JobOutcome expected)
    {
        // The "Display" key is what FakeEventLog matches in the job's XPath. Event 4101 an hour
        // old is the only record in the reset case.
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
        Assert.Equal(9, reports.Count);
        // Findings are stored as a pipe-separated string, and a detected reset leads with its id
        // and High severity.
        Assert.Equal(gpuReset, runner.Context!.Values["crash.findings"].StartsWith("gpu_driver_reset|High|"));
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

        // A null outcome means the job paused, here at the review step that waits for a selection.
        Assert.Null(await runner.StartAsync(new JobRequest(JobKind.Stutter, null, JobSource.Picker)));
        Assert.True(runner.IsWaitingForUser);
        Assert.Equal("stutter.review", runner.Steps.Single(s => s.Status == JobStepStatus.NeedsUser).Step.Id);
        // The power plan tweak starts applied, so only the unapplied game DVR tweak is checked in
        // this findings line.
        Assert.Contains("latency.game-dvr|NotApplied|1|1", runner.Context!.Values["stutter.findings"]);

        var outcome = await runner.ContinueAsync(Answer(("stutter.selected", "latency.game-dvr")));

        // Without a game in the request there is no before/after measurement, hence
        // SucceededNotMeasured.
        Assert.Equal(JobOutcome.SucceededNotMeasured, outcome);
        Assert.True(gameDvr.Applied);
        // The first committed batch in FakeEngine is tx1.
        Assert.Equal(new[] { "tx1" }, runner.Context.AppliedTransactionIds);

        // Undo reverts tx1 through FakeEngine, which clears the tweak's flag.
        Assert.Equal(JobOutcome.RolledBack, await runner.UndoAsync());
        Assert.False(gameDvr.Applied);
    }

    [Fact]
    public async Task Stutter_check_measures_the_game_before_and_after()
    {
        var game = KnownGames.FindById("cs2")!;
        var gameDvr = new FakeTweak("latency.game-dvr");
        _catalog.Register(gameDvr);
        var source = new FakeMetricSource(() => gameDvr.Applied ? 15 : 20);
        var job = new StutterCheckJob(_catalog, _engine, new FakeDpcProbe(DpcProbeVerdict.High), new FakeFrameTimeFactory(source));
        var runner = new JobRunner(new IJob[] { job }, _telemetry);

        // With a game id, the job first pauses for the user to start a baseline capture.
        Assert.Null(await runner.StartAsync(new JobRequest(JobKind.StutterCheck, game.Id, JobSource.DeepLink)));
        Assert.Equal("stutter.baseline", runner.Steps.Single(s => s.Status == JobStepStatus.NeedsUser).Step.Id);
        Assert.Null(await runner.ContinueAsync(Answer(("stutter.baselineStarted", "1"))));
        Assert.Equal("High", runner.Context!.Values["stutter.dpcVerdict"]);

        // One answer map carries both the selection and the confirmation that the after capture
        // started.
        var outcome = await runner.ContinueAsync(Answer(("stutter.selected", "latency.game-dvr"), ("stutter.afterStarted", "1")));

        Assert.Equal(JobOutcome.Succeeded, outcome);
        Assert.Equal(Core.Efficacy.EfficacyVerdict.Improvement, runner.Context.Measurement!.Verdict);
        // Frame times of 20 ms and 15 ms are 1000/20 = 50 and 1000/15 ≈ 66.7, shown as 67 FPS.
        Assert.StartsWith("1% lows: 50 → 67 FPS", runner.Steps.Single(s => s.Step.Id == "stutter.after").Message);
        Assert.True(source.Stopped);
    }

    [Theory]
    [InlineData(true, JobOutcome.Succeeded)]
    [InlineData(false, JobOutcome.Failed)]
    public async Task Input_lag_sets_the_timer_turns_features_off_and_is_undone(bool commits, JobOutcome expected)
    {
        var gameDvr = new FakeTweak("latency.game-dvr");
        _catalog.Register(gameDvr);
        // With Commit false, every tweak batch fails and nothing is applied.
        _engine.Commit = commits;
        var timerApi = new FakeTimerApi();
        // Readings halve while the timer resolution is set, so the measurement sees an
        // improvement.
        var source = new FakeMetricSource(() => timerApi.Set ? 500 : 1000);
        var job = new InputLagJob(source, new TimerResolutionService(timerApi, new NullLog()), _catalog, _engine,
            new FakeLicense(), new NoLockGate(), _telemetry);
        var runner = new JobRunner(new IJob[] { job }, _telemetry);

        var outcome = await runner.StartAsync(new JobRequest(JobKind.Latency, null, JobSource.Picker));

        Assert.Equal(expected, outcome);
        if (commits)
        {
            Assert.Equal(Core.Efficacy.EfficacyVerdict.Improvement, runner.Context!.Measurement!.Verdict);
            // The final step is skipped on a successful run.
            Assert.Equal(JobStepStatus.Skipped, runner.Steps[^1].Status);
            Assert.True(timerApi.Set && gameDvr.Applied);
            Assert.Equal(JobOutcome.Reverted, await runner.UndoAsync());
        }
        else
        {
            // A failed batch fails the tweaks step, and the after measurement never runs.
            Assert.Equal(JobStepStatus.Failed, runner.Steps.Single(s => s.Step.Id == "lag.tweaks").Status);
            Assert.Equal(JobStepStatus.Pending, runner.Steps.Single(s => s.Step.Id == "lag.after").Status);
            // The failure reason reaches telemetry inside the job_finished event's properties.
            Assert.Contains(_telemetry.Events, e => e.Name == "job_finished" && e.Properties!.ToString()!.Contains("tweaks_apply"));
        }

        // Both branches end with the timer released and the tweak off: the success branch after
        // UndoAsync, the failure branch without any undo call.
        Assert.False(timerApi.Set);
        Assert.False(gameDvr.Applied);
    }
}
