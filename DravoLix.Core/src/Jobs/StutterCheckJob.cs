/*
 * Runs the stutter check as an ordered list of job steps, built fresh for each context. The steps
 * talk to each other through string keys in context.Values. ScanStep writes "stutter.findings" and
 * DpcCheckStep writes "stutter.dpcVerdict". ReviewStep, ApplyStep and both measure steps wait on
 * keys set outside these steps: "stutter.selected", "stutter.baselineStarted" and
 * "stutter.afterStarted". ApplyStep records each committed transaction id in
 * context.AppliedTransactionIds, and UndoAsync reverts those ids newest first.
 */
using DravoLix.Core.Efficacy;
using DravoLix.Core.GameLayer;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Jobs;

/// <summary>
/// "Stutter Check" mode as a <see cref="IJob"/>: run the catalog's common-cause detection, check
/// driver latency, apply what the user selects through the transactional <see cref="ITweakEngine"/>,
/// and — when a game is provided — a before/after 1%-low comparison.
/// </summary>
public sealed class StutterCheckJob : IJob
{
    /// <summary>
    /// Catalog ids scanned for "what's causing stutter on this specific PC" — the catalog's
    /// "common causes" set, not filtered per game.
    /// </summary>
    private static readonly string[] ScanIds =
    [
        "windows.power-plan",
        "latency.game-dvr",
        "windows.game-bar-capture",
        "latency.hags",
        "storage.shader-cache",
        "detect.memory-profile",
        "detect.storage-type",
        "detect.gpu-driver",
    ];

    /// <summary>
    /// Only these game ids have a published stutter fix guide. Guarded by
    /// <see cref="HashSet{T}.Contains"/> so a guide url is never constructed blindly.
    /// </summary>
    private static readonly HashSet<string> GamesWithStutterGuide = new(StringComparer.Ordinal)
    {
        "fortnite", "valorant", "apex-legends", "cs2"
    };

    /// <summary>
    /// Injected dependencies, handed on to the step objects that BuildPlan creates; the job itself
    /// keeps no per-run state.
    /// </summary>
    private readonly ITweakCatalog _catalog;
    private readonly ITweakEngine _engine;
    private readonly IDpcLatencyProbe _dpcProbe;
    private readonly IFrameTimeMetricSourceFactory _frameTimeSourceFactory;

    public StutterCheckJob(
        ITweakCatalog catalog,
        ITweakEngine engine,
        IDpcLatencyProbe dpcProbe,
        IFrameTimeMetricSourceFactory frameTimeSourceFactory)
    {
        _catalog = catalog;
        _engine = engine;
        _dpcProbe = dpcProbe;
        _frameTimeSourceFactory = frameTimeSourceFactory;
    }

    public JobKind Kind => JobKind.StutterCheck;

    public string Title => "Stutter";

    public string Summary => "Check the usual causes of stutter and fix them.";

    /// <summary>
    /// Picks one of two plans. The fallback plan is used when there is no game, the game has no exe
    /// names, or the frame-time factory reports unavailable; it drops both measure steps. The
    /// measured plan wraps scan, DPC check, review and apply between a baseline step and an after
    /// step.
    /// </summary>
    public IReadOnlyList<IJobStep> BuildPlan(JobContext context)
    {
        // Null-conditional plus FirstOrDefault gives null both when no game is selected and when
        // the game lists no exe names; only the first exe name is measured.
        var exe = context.Game?.ExeNames.FirstOrDefault();
        if (exe is null || !_frameTimeSourceFactory.IsAvailable)
        {
            // Fallback: no game / no metric source — scan+apply, then still check the DPC probe
            // and suggest a game guide, with no before/after comparison.
            return
            [
                new ScanStep(_catalog, setFixedNotMeasuredResult: true),
                new DpcCheckStep(_dpcProbe),
                new ReviewStep(),
                new ApplyStep(_catalog, _engine),
                new NextStep(context.Game),
            ];
        }

        // One source and one JobMeasurement are shared by the baseline and after steps, so the
        // after step finishes the same measurement the baseline step started.
        var source = _frameTimeSourceFactory.Create(exe);
        var measurement = new JobMeasurement(source);
        // The null-forgiving operator holds here because a non-null exe can only come from a
        // non-null Game.
        var gameLabel = context.Game!.DisplayName;

        return
        [
            new BaselineMeasureStep(measurement, gameLabel),
            new ScanStep(_catalog, setFixedNotMeasuredResult: false),
            new DpcCheckStep(_dpcProbe),
            new ReviewStep(),
            new ApplyStep(_catalog, _engine),
            new AfterMeasureStep(measurement, source, Kind, gameLabel),
            new NextStep(context.Game),
        ];
    }

    /// <summary>
    /// Reverts in reverse order of application, newest transaction first. An empty id list reports
    /// FixedVerifiedUndone.
    /// </summary>
    public async Task<JobOutcome> UndoAsync(JobContext context, CancellationToken ct)
    {
        var allSucceeded = true;
        for (var i = context.AppliedTransactionIds.Count - 1; i >= 0; i--)
        {
            var result = await _engine.RevertTransactionAsync(context.AppliedTransactionIds[i], ct)
                .ConfigureAwait(false);
            // The non-short-circuiting &= keeps the loop going after a failed revert, so every
            // transaction is attempted; any single failure turns the outcome into FixedUndoFailed.
            allSucceeded &= result.Success;
        }

        return allSucceeded ? JobOutcome.FixedVerifiedUndone : JobOutcome.FixedUndoFailed;
    }

    private sealed class ScanStep : IJobStep
    {
        private readonly ITweakCatalog _catalog;
        private readonly bool _setFixedNotMeasuredResult;

        public ScanStep(ITweakCatalog catalog, bool setFixedNotMeasuredResult)
        {
            _catalog = catalog;
            _setFixedNotMeasuredResult = setFixedNotMeasuredResult;
        }

        public string Id => "stutter.scan";
        public string Title => "Check the usual causes";
        public bool RequiresElevation => false;

        /// <summary>
        /// Runs detection for each scan id the catalog knows and silently skips unknown ones, so
        /// the reported count can be lower than eight. For example, if seven ids resolve and two of
        /// them are NotApplied, the message reads "Checked 7 common cause(s), 2 worth a look."
        /// </summary>
        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            var entries = new List<string>();
            var notApplied = 0;
            foreach (var id in ScanIds)
            {
                var tweak = _catalog.Find(id);
                if (tweak is null)
                {
                    continue;
                }

                var result = await tweak.DetectAsync(ct).ConfigureAwait(false);
                // The && short-circuits, so NeedsElevation is only evaluated for tweaks that can
                // actually be applied; detect-only items always report "0" for elevation.
                var isApplicable = tweak is IApplicableTweak;
                var elevation = isApplicable && tweak.NeedsElevation();
                // Partially applied tweaks count as worth a look, just like tweaks that are not
                // applied at all.
                if (result.State == TweakState.NotApplied || result.State == TweakState.PartiallyApplied)
                {
                    notApplied++;
                }

                // Format: id|state|canApply|needsElevation.
                entries.Add(string.Join("|", id, result.State, isApplicable ? "1" : "0", elevation ? "1" : "0"));
            }

            // The entries are joined with ';', giving a string such as
            // "latency.hags|NotApplied|1|0;detect.gpu-driver|...". The state field is the enum's
            // ToString text, so a reader must match it against the enum member names.
            context.Values["stutter.findings"] = string.Join(";", entries);

            // This is set only by the fallback plan, so the job still carries a NotMeasured
            // efficacy result with empty sample sets when no before/after comparison can run.
            if (_setFixedNotMeasuredResult)
            {
                context.Measurement = EfficacyResult.Refused(
                    "job.stutter",
                    new EfficacyMetricDescriptor("frame-time-ms", "Frame time", "ms", LowerIsBetter: true),
                    EfficacyVerdict.NotMeasured,
                    EfficacyInconclusiveReason.MetricUnavailable,
                    EfficacyDesign.Sequential,
                    EfficacySampleSet.Empty,
                    EfficacySampleSet.Empty,
                    RunContamination.Clean,
                    "Frame-time measurement needs a selected game and the DravoLix service — for now we fixed the known causes.",
                    DateTimeOffset.UtcNow);
            }

            return new JobStepResult(JobStepStatus.Succeeded, $"Checked {entries.Count} common cause(s), {notApplied} worth a look.", null);
        }
    }

    private sealed class DpcCheckStep : IJobStep
    {
        /// <summary>
        /// Fixed sampling window; the step holds for this long unless ct is cancelled.
        /// </summary>
        private static readonly TimeSpan SampleDuration = TimeSpan.FromSeconds(10);
        private readonly IDpcLatencyProbe _probe;

        public DpcCheckStep(IDpcLatencyProbe probe) => _probe = probe;

        public string Id => "stutter.dpc";
        public string Title => "Check for driver latency spikes";
        public bool RequiresElevation => false;

        /// <summary>
        /// The verdict name is stored for later steps or the UI. High succeeds but reports the
        /// worst spike rounded to whole microseconds, Unavailable marks the step Skipped, and every
        /// other verdict reports no spikes.
        /// </summary>
        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            var result = await _probe.SampleAsync(SampleDuration, ct).ConfigureAwait(false);
            context.Values["stutter.dpcVerdict"] = result.Verdict.ToString();

            return result.Verdict switch
            {
                DpcProbeVerdict.High => new JobStepResult(
                    JobStepStatus.Succeeded,
                    $"Driver latency spikes detected (worst {result.WorstMicroseconds:F0} µs). See https://guides.example/how-to-fix-high-dpc-latency-for-gaming/",
                    null),
                DpcProbeVerdict.Unavailable => new JobStepResult(
                    JobStepStatus.Skipped, "Could not measure driver latency this time.", null),
                _ => new JobStepResult(JobStepStatus.Succeeded, "No unusual driver latency spikes.", null),
            };
        }
    }

    private sealed class ReviewStep : IJobStep
    {
        public string Id => "stutter.review";
        public string Title => "Review what we found";
        public bool RequiresElevation => false;

        /// <summary>
        /// Only the presence of "stutter.selected" is checked, not its value. An empty selection
        /// therefore passes review, and ApplyStep then skips with "Nothing selected to apply."
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
            => Task.FromResult(
                context.Values.ContainsKey("stutter.selected")
                    ? new JobStepResult(JobStepStatus.Succeeded, "Selection confirmed.", null)
                    : new JobStepResult(JobStepStatus.NeedsUser, "Choose which fixes to apply.", null));
    }

    private sealed class ApplyStep : IJobStep
    {
        private readonly ITweakCatalog _catalog;
        private readonly ITweakEngine _engine;

        public ApplyStep(ITweakCatalog catalog, ITweakEngine engine)
        {
            _catalog = catalog;
            _engine = engine;
        }

        public string Id => "stutter.apply";
        public string Title => "Apply the fixes you ticked";
        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            // Missing key and empty string both yield no ids. Entries are trimmed and blanks
            // dropped, so " a, ,b " becomes ["a", "b"].
            var ids = context.Values.GetValueOrDefault("stutter.selected", string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ids.Length == 0)
            {
                return new JobStepResult(JobStepStatus.Skipped, "Nothing selected to apply.", null);
            }

            // Detect-only items (e.g. detect.storage-type) are never IApplicableTweak, so they are
            // filtered out here.
            var toApply = ids
                .Select(id => _catalog.Find(id))
                .OfType<IApplicableTweak>()
                .ToList();
            // OfType drops nulls as well as non-applicable tweaks, so ids the catalog cannot find
            // fall out here with the detect-only ones.
            if (toApply.Count == 0)
            {
                return new JobStepResult(JobStepStatus.Skipped, "Nothing selected was applicable (detect-only items need the guide, not a click).", null);
            }

            // All selected tweaks go into a single transaction, so undo treats them as one unit.
            var transaction = await _engine.ApplyAsync(toApply, ct).ConfigureAwait(false);
            if (!transaction.IsCommitted)
            {
                return new JobStepResult(JobStepStatus.Failed, "Could not apply the selected fixes.", "tweaks_apply");
            }

            // Only committed transactions are recorded; a failed apply leaves
            // AppliedTransactionIds untouched, so UndoAsync never tries to revert it.
            context.AppliedTransactionIds.Add(transaction.Id);
            return new JobStepResult(JobStepStatus.Succeeded, $"Applied {toApply.Count} fix(es).", null);
        }
    }

    private sealed class BaselineMeasureStep : IJobStep
    {
        private readonly JobMeasurement _measurement;
        private readonly string _gameLabel;

        public BaselineMeasureStep(JobMeasurement measurement, string gameLabel)
        {
            _measurement = measurement;
            _gameLabel = gameLabel;
        }

        public string Id => "stutter.baseline";
        public string Title => "Measure your current 1% lows";
        public bool RequiresElevation => false;

        /// <summary>
        /// Returns NeedsUser until "stutter.baselineStarted" is present, which lets the runner
        /// re-invoke the step once the user has started the game; only then does the shared
        /// measurement start.
        /// </summary>
        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (!context.Values.ContainsKey("stutter.baselineStarted"))
            {
                return new JobStepResult(
                    JobStepStatus.NeedsUser,
                    $"Start {_gameLabel} and play normally in one place for about a minute — we'll measure.",
                    null);
            }

            await _measurement.StartAsync(ct).ConfigureAwait(false);
            return new JobStepResult(JobStepStatus.Succeeded, "Baseline captured.", null);
        }
    }

    private sealed class AfterMeasureStep : IJobStep
    {
        private readonly JobMeasurement _measurement;
        private readonly IContaminationAwareMetricSource _source;
        private readonly JobKind _kind;
        private readonly string _gameLabel;

        public AfterMeasureStep(
            JobMeasurement measurement,
            IContaminationAwareMetricSource source,
            JobKind kind,
            string gameLabel)
        {
            _measurement = measurement;
            _source = source;
            _kind = kind;
            _gameLabel = gameLabel;
        }

        public string Id => "stutter.after";
        public string Title => "Measure your 1% lows again";
        public bool RequiresElevation => false;

        /// <summary>
        /// Waits on "stutter.afterStarted" like the baseline step. Contamination is passed as a
        /// callback, so the source is read when FinishAsync asks rather than when the step runs.
        /// </summary>
        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (!context.Values.ContainsKey("stutter.afterStarted"))
            {
                return new JobStepResult(
                    JobStepStatus.NeedsUser,
                    $"Play {_gameLabel} normally in the same place for about another minute so we can compare.",
                    null);
            }

            var result = await _measurement
                .FinishAsync(_kind, context, ct, getContamination: () => _source.Contamination)
                .ConfigureAwait(false);

            var impact = result.ToTweakImpact();
            // Falls back to the measurement's own explanation when there is no impact, either
            // value is missing, or the baseline is zero or negative, which keeps the division
            // below from dividing by zero.
            if (impact?.BeforeValue is not { } before || impact.AfterValue is not { } after || before <= 0)
            {
                return new JobStepResult(JobStepStatus.Succeeded, result.Explanation, null);
            }

            // Values are frame-time ms, so the 1% low in frames/s is 1000 / (frame-time ms).
            var low1Before = 1000d / before;
            var low1After = 1000d / after;
            var spikePct = (after - before) / before * 100d;
            // A negative change means shorter spike frame times and reads "down"; exactly zero
            // reads "up".
            var direction = spikePct < 0 ? "down" : "up";
            var message =
                $"1% lows: {low1Before:F0} → {low1After:F0} FPS (frame-time spikes {direction} {Math.Abs(spikePct):F0}%). "
                + $"Measured on this PC, in {_gameLabel}, on {DateTime.Now:d}.";

            return new JobStepResult(JobStepStatus.Succeeded, message, null);
        }
    }

    private sealed class NextStep : IJobStep
    {
        private readonly KnownGame? _game;

        public NextStep(KnownGame? game) => _game = game;

        public string Id => "stutter.next";
        public string Title => "What to do next";
        public bool RequiresElevation => false;

        /// <summary>
        /// A guide link is offered only for game ids in GamesWithStutterGuide. The link is built
        /// from the game's SiteSlugPrefix and stored under "stutter.nextGuideUrl". Any other game,
        /// or no game at all, makes the step Skipped.
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (_game is not null && GamesWithStutterGuide.Contains(_game.Id))
            {
                var url = new System.Text.StringBuilder("https://guides.example/")
                    .Append(_game.SiteSlugPrefix)
                    .Append("-stuttering-fix/")
                    .ToString();
                context.Values["stutter.nextGuideUrl"] = url;
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Succeeded,
                    $"See {url} for more on {_game.DisplayName}-specific stutter causes.",
                    null));
            }

            return Task.FromResult(new JobStepResult(JobStepStatus.Skipped, "No game-specific guide for this selection.", null));
        }
    }
}
