/*
 * Drives the checkup flow end to end and also tests its parts one by one. Coordinator() wires a
 * CheckupCoordinator from a fixed system profile, six fake tweaks, a fake frame capture, a
 * recording engine, a settable fake license and an in-memory report store. Tests then call
 * BeginAsync, CaptureBaselineAsync, ApplyPlanAsync and UndoAsync in that order and check the stage
 * after each call. Separate tests call BottleneckClassifier, CheckupPlanner and
 * FileCheckupReportStore directly. xUnit builds a new instance per test, so the fields and the
 * temporary directory are never shared between tests.
 */
using DravoLix.Core.Advisor;
using DravoLix.Core.Checkup;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Measurement;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Checkup;

public sealed class CheckupTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named temp directory, and Dispose deletes it with its
    /// contents. Only the report store test writes into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-checkup-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Default baseline: 100 fps average, 80 fps 1% low and 9.5 ms of GPU work per frame. At 100
    /// fps a frame lasts 10 ms, so the GPU is 95% busy. The coordinator tests expect that to read
    /// as GPU bound against a goal of 144.
    /// </summary>
    private readonly FakeCapture _capture = new(Captures.Of(avgFps: 100, lowFps: 80, gpuBusyMs: 9.5));
    private readonly MemoryReportStore _store = new();
    /// <summary>
    /// Records each plan handed to it and each transaction id reverted. The undo test expects the
    /// first transaction id to be "tx-1".
    /// </summary>
    private readonly RecordingEngine _engine = new();
    /// <summary>
    /// Starts on the free tier; the apply test raises it to Pro by setting CurrentStatus.
    /// </summary>
    private readonly FakeLicense _license = new();

    /// <summary>
    /// Builds a fresh coordinator over the same shared fakes, optionally with another capture. Of
    /// the six tweaks, game-mode is already applied. Hags is Moderate risk and only enters the plan
    /// once the baseline shows a GPU bound. Vbs appears in neither asserted plan.
    /// </summary>
    private CheckupCoordinator Coordinator(FakeCapture? capture = null)
    {
        var catalog = new TweakCatalog();
        foreach (var tweak in new ITweak[]
                 {
                     new FakeTweak("windows.power-plan", TweakState.NotApplied),
                     new FakeTweak("windows.game-mode", TweakState.Applied),
                     new FakeTweak("latency.hags", TweakState.NotApplied, TweakRisk.Moderate),
                     new FakeTweak("latency.game-dvr", TweakState.PartiallyApplied),
                     new FakeTweak("windows.background-apps", TweakState.NotApplied),
                     new FakeTweak("windows.vbs", TweakState.NotApplied),
                 })
            catalog.Register(tweak);
        // The profile runs a 144 Hz display at 60 Hz with one RAM stick, which yields the
        // RefreshBelowMonitorMax and SingleStickRam findings. Elevation is reported as false.
        return new CheckupCoordinator(
            new FixedProfile(Captures.Profile(displayHz: 60, displayMaxHz: 144, ramSticks: 1)),
            catalog, new Advisor(new FakeElevation(false)), capture ?? _capture, _engine, _license, _store,
            new NullTelemetry(), new NullLog());
    }

    [Fact]
    public async Task CheckupTurnsAProfileAndABaselineIntoFindingsAndAPlan()
    {
        var coordinator = Coordinator();

        // Begins with a goal of 144, no known game and an explicit exe, so the later capture is
        // asked for that exe alone. Before any capture the analysis is unmeasured.
        var begun = await coordinator.BeginAsync(144, game: null, "test", gameExe: "game.exe");
        Assert.Equal(CheckupStage.AwaitingBaseline, begun.Stage);
        Assert.False(begun.Analysis.Measured);
        // Not measured: the general knobs lead, only applicable problems, never an excluded id.
        Assert.Equal(["windows.power-plan", "latency.game-dvr", "windows.background-apps"], begun.PlanTweakIds);

        // Capturing moves the stage to Reported and saves the report. The store's last entry must
        // be this same instance, not a copy.
        var report = await coordinator.CaptureBaselineAsync();

        Assert.Equal(["game.exe"], _capture.Requested);
        Assert.Equal(CheckupStage.Reported, report.Stage);
        // Findings come in this order: the refresh finding, then the GPU bound from the baseline,
        // then RAM.
        Assert.Equal(
            [CheckupFindingKind.RefreshBelowMonitorMax, CheckupFindingKind.GpuBound, CheckupFindingKind.SingleStickRam],
            report.Analysis.Findings.Select(f => f.Kind));
        Assert.Equal("game.exe", report.BaselineExeName);
        // GPU-bound focus first, in its own order; the rest of the applicable set follows as extras.
        Assert.Equal(["latency.hags", "latency.game-dvr", "windows.power-plan", "windows.background-apps"],
            report.PlanTweakIds);
        Assert.Same(report, _store.Saved[^1]);
        // HardwareFindings keeps only the hardware finding and drops the refresh and bound
        // findings.
        Assert.Equal([CheckupFindingKind.SingleStickRam], report.HardwareFindings.Select(f => f.Kind));
    }

    [Fact]
    public async Task LiveBaselineOfAChosenGameThatIsNotRunningKeepsWaiting()
    {
        // The capture reports itself unavailable because the process is not running.
        var capture = new FakeCapture(FrameCaptureSummary.Unavailable("process_not_running"));
        var coordinator = Coordinator(capture);
        // With a known game chosen, the capture is asked for every exe name that game lists. An
        // unavailable capture leaves the stage at AwaitingBaseline instead of producing a report.
        var game = KnownGames.FindById("cs2")!;
        await coordinator.BeginAsync(144, game, "test");

        var report = await coordinator.CaptureBaselineAsync();

        Assert.Equal(CheckupStage.AwaitingBaseline, report.Stage);
        Assert.Equal(game.ExeNames, capture.Requested);
    }

    [Fact]
    public async Task PlanIsAppliedAsOneTransactionForProOnlyAndUndoneInOne()
    {
        var coordinator = Coordinator();
        await coordinator.BeginAsync(144, game: null, "test", gameExe: "game.exe");
        var plan = (await coordinator.CaptureBaselineAsync()).PlanTweakIds;

        // On the free tier the apply is refused and nothing reaches the engine.
        Assert.Equal(CheckupApplyOutcome.RequiresPro, await coordinator.ApplyPlanAsync());
        Assert.Empty(_engine.Applied);

        // Same coordinator, now on Pro: the same plan is applied as exactly one batch. The
        // engine's transaction id is kept on the current report so UndoAsync can revert by it.
        _license.CurrentStatus = new LicenseStatus(LicenseTier.Pro, DateTime.UtcNow, false);
        Assert.Equal(CheckupApplyOutcome.Applied, await coordinator.ApplyPlanAsync());
        Assert.Equal(plan, _engine.Applied.Single());
        Assert.Equal((CheckupStage.Applied, "tx-1"), (coordinator.Current!.Stage, coordinator.Current.AppliedTransactionId));

        // Undo reverts that one transaction id and moves the stage to Undone.
        Assert.True(await coordinator.UndoAsync());
        Assert.Equal(["tx-1"], _engine.Reverted);
        Assert.Equal(CheckupStage.Undone, coordinator.Current!.Stage);
    }

    /// <summary>
    /// Columns are average fps, 1% low fps, GPU busy ms, goal, user cap and the expected finding
    /// kinds joined by commas, empty for none. Worked rows: 5.0 ms of a 10 ms frame is 50%. In the
    /// stutter row, 60 is 40% of 150, and 60 meets a goal of 60 yet still counts as stutter.
    /// </summary>
    [Theory]
    // 95% GPU busy below the goal: GPU bound.
    [InlineData(100, 80, 9.5, 144, null, "GpuBound")]
    // 50% GPU busy below the goal: CPU bound.
    [InlineData(100, 80, 5.0, 144, null, "CpuBound")]
    // Goal met on the 1% low: no bound finding even with a busy GPU.
    [InlineData(160, 150, 6.0, 144, null, "")]
    // 1% low under 60% of the average: stutter, whatever the goal.
    [InlineData(150, 60, 6.5, 60, null, "Stutter")]
    public void ClassifierNamesTheBottleneckOfACapture(
        double avg, double low, double gpuMs, int goal, int? cap, string expected)
    {
        // The default profile adds no hardware findings here, since each row expects only the
        // bound or stutter kind.
        var analysis = BottleneckClassifier.Classify(Captures.Profile(), goal, Captures.Of(avg, low, gpuMs), cap);

        Assert.True(analysis.Measured);
        Assert.Equal(expected, string.Join(",", analysis.Findings.Select(f => f.Kind)));
        // GoalMet follows the 1% low against the goal in every row: 150 >= 144 and 60 >= 60 are
        // met, 80 < 144 is not.
        Assert.Equal(low >= goal, analysis.GoalMet);
    }

    [Fact]
    public void ClassifierReportsTheLimitItFoundAndTheProfileWithoutACapture()
    {
        // An idle GPU at the user's cap or at the refresh rate is that limit, not the CPU.
        var capped = BottleneckClassifier.Classify(Captures.Profile(), 144, Captures.Of(58, 50, 3.0), capFps: 60);
        // At 58 fps a frame lasts about 17.2 ms, so 3 ms is about 17% GPU busy. With the average
        // just under the 60 cap, the limit is the user's cap and no bound finding is raised.
        Assert.Equal(((double?)60.0, true, 0), (capped.LimitFps, capped.LimitIsUserCap, capped.Findings.Count));

        // No cap is given and the goal of 240 is not met. The average of 143 is just under 144, so
        // the reported limit is the refresh limit of 144 with LimitIsUserCap false, again with no
        // findings.
        var refresh = BottleneckClassifier.Classify(Captures.Profile(), 240, Captures.Of(143, 120, 3.0));
        Assert.Equal(((double?)144.0, false, 0), (refresh.LimitFps, refresh.LimitIsUserCap, refresh.Findings.Count));

        // Without a capture only hardware findings come out, the HDD one before low RAM. A 60 Hz
        // display whose max is 60 gives no refresh finding, and one stick with 8 GB gives no
        // SingleStickRam finding.
        var profileOnly = BottleneckClassifier.Classify(
            Captures.Profile(displayHz: 60, displayMaxHz: 60, ramGb: 8, ramSticks: 1, driveType: "hdd"), 60,
            FrameCaptureSummary.Unavailable("process_not_running"));
        Assert.False(profileOnly.Measured);
        Assert.Equal([CheckupFindingKind.SystemDriveHdd, CheckupFindingKind.LowRam],
            profileOnly.Findings.Select(f => f.Kind));
        Assert.All(profileOnly.Findings, f => Assert.Equal(FindingSource.Hardware, f.Source));
    }

    [Fact]
    public void PlannerFollowsTheBottleneckLaneAndKeepsOutWhatItMustNot()
    {
        // Twelve tweaks in list order. The asserted plan leaves out the Advanced one, the
        // report-only one, the network one, hpet even though it is Safe, Moderate storage.b, and
        // storage.e after storage.d. Moderate power-plan still leads as part of the CPU focus.
        var tweaks = new ITweak[]
        {
            new FakeTweak("windows.background-apps", TweakState.NotApplied),
            new FakeTweak("windows.power-plan", TweakState.NotApplied, TweakRisk.Moderate),
            new FakeTweak("latency.system-responsiveness", TweakState.NotApplied, TweakRisk.Advanced),
            new FakeReportOnlyTweak("windows.game-mode", TweakState.NotApplied),
            new FakeTweak("latency.hpet", TweakState.NotApplied),
            new FakeTweak("network.nagle", TweakState.NotApplied, category: TweakCategory.Network),
            new FakeTweak("windows.game-bar-capture", TweakState.NotApplied),
            new FakeTweak("storage.a", TweakState.NotApplied),
            new FakeTweak("storage.b", TweakState.NotApplied, TweakRisk.Moderate),
            new FakeTweak("storage.c", TweakState.NotApplied),
            new FakeTweak("storage.d", TweakState.NotApplied),
            new FakeTweak("storage.e", TweakState.NotApplied),
        };
        // Each recommendation gets its list position as its first argument, and the Safe storage
        // extras come out in that order.
        var recommendations = tweaks.Select((t, i) => new Recommendation(i, t, "", new(TweakState.NotApplied, "", default), false)).ToList();
        // A measured analysis with one CPU-bound finding in the Tweaks lane, no metrics and the
        // goal not met.
        var cpuBound = new BottleneckAnalysis(
            [new CheckupFinding(CheckupFindingKind.CpuBound, CheckupLane.Tweaks, HardwareClass.Cpu, new Dictionary<string, double>())],
            Measured: true, GoalMet: false);

        var plan = CheckupPlanner.Plan(cpuBound, recommendations);

        // CPU focus order, then at most three Safe extras by rank; never Advanced, report-only,
        // excluded or network.
        Assert.Equal(["windows.power-plan", "windows.background-apps", "windows.game-bar-capture",
            "storage.a", "storage.c", "storage.d"], plan);
    }

    [Fact]
    public void ReportStoreKeepsTheLastReportAcrossARestart()
    {
        // Builds a report with the current schema version, a one-tweak plan and a cap of 120.
        // Every Save and Load below uses a new store instance over the same paths, so the round
        // trip goes through the file and not through memory.
        var analysis = BottleneckClassifier.Classify(Captures.Profile(ramSticks: 1), 144, Captures.Of(100, 80, 9.5));
        var report = new CheckupReport(
            CheckupReport.CurrentSchemaVersion, DateTimeOffset.UtcNow, CheckupStage.Reported, "cs2", 144,
            Captures.Profile(ramSticks: 1), 5, CheckupBaselineMode.Live, Captures.Of(100, 80, 9.5),
            DateTimeOffset.UtcNow, "cs2", analysis, ["latency.hags"], null, null, null, null, CapFps: 120);
        var paths = new TempAppPaths(_dir);
        // Before anything is saved, Load returns null.
        Assert.Null(new FileCheckupReportStore(paths).Load());

        new FileCheckupReportStore(paths).Save(report);
        var loaded = new FileCheckupReportStore(paths).Load();

        Assert.NotNull(loaded);
        Assert.Equal((CheckupStage.Reported, (int?)120, "latency.hags"), (loaded.Stage, loaded.CapFps, loaded.PlanTweakIds.Single()));
        // Findings are compared by kind, lane and upgrade, which must survive serialization.
        Assert.Equal(report.Analysis.Findings.Select(f => (f.Kind, f.Lane, f.Upgrade)),
            loaded.Analysis.Findings.Select(f => (f.Kind, f.Lane, f.Upgrade)));
        Assert.Equal(80, loaded.Baseline!.OnePercentLowFps);

        // A report written under another schema version loads as none.
        new FileCheckupReportStore(paths).Save(report with { SchemaVersion = 99 });
        Assert.Null(new FileCheckupReportStore(paths).Load());
    }

    /// <summary>
    /// Hands back the same profile on every call.
    /// </summary>
    private sealed class FixedProfile(SystemProfile profile) : ISystemProfileProvider
    {
        public SystemProfile GetProfile() => profile;
    }
}
