/*
 * Runs a five-step input-lag fix and lets it be reverted later. The steps take a baseline latency
 * reading, set the OS timer interval to 0.5 ms, apply the latency tweaks that are still off in a
 * single engine transaction, and take a second reading. A final step binds a 0.5 ms timer profile
 * to the chosen game's executables for recurring Pro users. The steps share a JobMeasurement
 * created per plan, and they pass state through the JobContext: committed transaction ids go into
 * AppliedTransactionIds and the game is read from Game. UndoAsync reverts those transactions
 * newest-first and then calls Restore on the timer service.
 */
using DravoLix.Core.Efficacy;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Timer;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Jobs;

/// <summary>Input-lag job: tighten timer latency and turn off the Windows features that add delay, with a real before/after.</summary>
/// <remarks>
/// Reuses <see cref="TimerResolutionService"/>, real existing tweaks through
/// <see cref="ITweakEngine"/> (respecting <see cref="IJobTweakGate"/>), and a real input-latency
/// measurement via <see cref="JobMeasurement"/>.
/// <see cref="UndoAsync"/> reverts every tweak this job applied, via its recorded transaction
/// ids, and restores the original timer resolution.
/// </remarks>
public sealed class InputLagJob : IJob
{
    private readonly IInputLagMetricSource _metricSource;
    private readonly TimerResolutionService _timerResolution;
    private readonly ITweakCatalog _catalog;
    private readonly ITweakEngine _engine;
    private readonly ILicenseService _license;
    private readonly IJobTweakGate _tweakGate;
    private readonly ITelemetryService _telemetry;
    /// <summary>
    /// The last three dependencies are optional; when any of them is null, KeepAppliedStep returns
    /// a Skipped result pointing to Auto Mode instead of writing profiles.
    /// </summary>
    private readonly TimerAutoModeController? _autoMode;
    private readonly IGameProfileStore? _profileStore;
    private readonly ISettingsStore? _settings;

    public InputLagJob(
        IInputLagMetricSource metricSource,
        TimerResolutionService timerResolution,
        ITweakCatalog catalog,
        ITweakEngine engine,
        ILicenseService license,
        IJobTweakGate tweakGate,
        ITelemetryService telemetry,
        TimerAutoModeController? autoMode = null,
        IGameProfileStore? profileStore = null,
        ISettingsStore? settings = null)
    {
        _autoMode = autoMode;
        _profileStore = profileStore;
        _settings = settings;
        _metricSource = metricSource;
        _timerResolution = timerResolution;
        _catalog = catalog;
        _engine = engine;
        _license = license;
        _tweakGate = tweakGate;
        _telemetry = telemetry;
    }

    // Latency-side tweaks this job turns off - "existing real tweaks", never invented new ones.
    private static readonly string[] TweakIds =
    {
        "latency.game-dvr",
        "windows.game-bar-capture",
        "latency.mouse-acceleration",
        "windows.game-mode",
    };

    /// <inheritdoc />
    public JobKind Kind => JobKind.InputLag;

    /// <inheritdoc />
    public string Title => "Input lag";

    /// <inheritdoc />
    public string Summary => "Tighten timer latency and turn off Windows features that add delay.";

    /// <inheritdoc />
    public IReadOnlyList<IJobStep> BuildPlan(JobContext context)
    {
        // A new measurement is made on every BuildPlan call and handed to both measuring steps, so
        // the after step finishes the reading that the baseline step started on the same object.
        var measurement = new JobMeasurement(_metricSource);
        // The order matters: the baseline reading must come before the timer and tweak changes to
        // capture the untouched state, and the second reading follows them so the before/after
        // compares the two.
        return new IJobStep[]
        {
            new MeasureBaselineStep(measurement),
            new SetTimerResolutionStep(_timerResolution),
            new ApplyTweaksStep(_catalog, _engine, _license, _tweakGate),
            new MeasureAfterStep(measurement, Kind),
            new KeepAppliedStep(_license, _telemetry, _autoMode, _profileStore, _settings),
        };
    }

    /// <inheritdoc />
    public async Task<JobOutcome> UndoAsync(JobContext context, CancellationToken ct)
    {
        // This stays true only if every revert reports success; a failed revert clears it but the
        // loop still goes on to revert the remaining transactions.
        bool allSucceeded = true;

        // Reverse order - undo whatever was applied last first.
        for (int i = context.AppliedTransactionIds.Count - 1; i >= 0; i--)
        {
            // Each id was added by ApplyTweaksStep only after its transaction committed; when no
            // step added one, the loop body never runs.
            TweakApplyResult result = await _engine
                .RevertTransactionAsync(context.AppliedTransactionIds[i], ct)
                .ConfigureAwait(false);
            allSucceeded &= result.Success;
        }

        // The timer is restored whatever the reverts returned, and this call does not affect the
        // outcome chosen below.
        _timerResolution.Restore();

        // For example, with two recorded transactions where one revert fails, the result is Failed
        // even though the other was reverted and the timer restored.
        return allSucceeded ? JobOutcome.Reverted : JobOutcome.Failed;
    }

    /// <summary>Measures the "before" latency reading.</summary>
    private sealed class MeasureBaselineStep : IJobStep
    {
        private readonly JobMeasurement _measurement;

        public MeasureBaselineStep(JobMeasurement measurement)
        {
            _measurement = measurement;
        }

        public string Id => "lag.baseline";

        public string Title => "Measure your current timer latency";

        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            // When the metric source cannot measure, the step is skipped rather than failed;
            // MeasureAfterStep checks the same IsAvailable flag, so both readings are skipped
            // together.
            if (!_measurement.IsAvailable)
            {
                return new JobStepResult(
                    JobStepStatus.Skipped,
                    _measurement.UnavailableReason ?? "This measurement is not available on this machine.");
            }

            await _measurement.StartAsync(ct).ConfigureAwait(false);
            return new JobStepResult(JobStepStatus.Succeeded, "Baseline measured.");
        }
    }

    /// <summary>Sets the minimum OS timer interval - recorded for restore via <see cref="UndoAsync"/>.</summary>
    private sealed class SetTimerResolutionStep : IJobStep
    {
        /// <summary>
        /// This is a request; the service reports the interval it actually set, which the success
        /// message prints with three decimals (for example "0.500").
        /// </summary>
        private const double DesiredMs = 0.5;
        private readonly TimerResolutionService _timerResolution;

        public SetTimerResolutionStep(TimerResolutionService timerResolution)
        {
            _timerResolution = timerResolution;
        }

        public string Id => "lag.timer";

        public string Title => "Set timer resolution to 0.5 ms";

        public bool RequiresElevation => false;

        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            // A failed apply returns a Failed result with the code "timer_apply" rather than
            // throwing.
            TimerApplyResult result = _timerResolution.Apply(DesiredMs);
            return Task.FromResult(result.Success
                ? new JobStepResult(JobStepStatus.Succeeded, $"Timer resolution set to {result.ActualMs:F3} ms.")
                : new JobStepResult(JobStepStatus.Failed, "Could not set timer resolution.", "timer_apply"));
        }
    }

    /// <summary>
    /// Applies each latency tweak that is currently off and not paywall-locked -
    /// a locked one is named in the step's message instead.
    /// </summary>
    private sealed class ApplyTweaksStep : IJobStep
    {
        private readonly ITweakCatalog _catalog;
        private readonly ITweakEngine _engine;
        private readonly ILicenseService _license;
        private readonly IJobTweakGate _tweakGate;

        public ApplyTweaksStep(
            ITweakCatalog catalog,
            ITweakEngine engine,
            ILicenseService license,
            IJobTweakGate tweakGate)
        {
            _catalog = catalog;
            _engine = engine;
            _license = license;
            _tweakGate = tweakGate;
        }

        public string Id => "lag.tweaks";

        public string Title => "Turn off Windows features that add delay";

        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            var toApply = new List<IApplicableTweak>();
            var lockedForFree = new List<string>();

            // An id is dropped without a message when the catalog lacks it or its tweak cannot be
            // applied, and it is also dropped when detection already reports Applied; only a
            // gate-locked tweak is reported back to the user, by its Name.
            foreach (string id in TweakIds)
            {
                ITweak? tweak = _catalog.Find(id);
                if (tweak is not IApplicableTweak applicable)
                {
                    continue;
                }

                TweakDetectionResult detection = await tweak.DetectAsync(ct).ConfigureAwait(false);
                if (detection.State == TweakState.Applied)
                {
                    continue;
                }

                // The lock decision uses the license status at the moment the step runs, so the
                // same plan can lock different tweaks for different plans of the user.
                if (_tweakGate.IsLocked(id, _license.CurrentStatus))
                {
                    lockedForFree.Add(tweak.Name);
                    continue;
                }

                toApply.Add(applicable);
            }

            // With nothing to apply the engine is never called and no transaction id is recorded;
            // the Skipped message still lists any Pro-locked names.
            if (toApply.Count == 0)
            {
                string message = lockedForFree.Count > 0
                    ? $"Everything available on your plan is already set. Available in Pro: {string.Join(", ", lockedForFree)}."
                    : "Everything here was already set.";
                return new JobStepResult(JobStepStatus.Skipped, message);
            }

            // All selected tweaks go into one transaction, so UndoAsync reverts them with one
            // call.
            ITweakTransaction transaction = await _engine.ApplyAsync(toApply, ct).ConfigureAwait(false);
            // Only a committed transaction's id is recorded, so an uncommitted one is never passed
            // to RevertTransactionAsync by UndoAsync.
            if (!transaction.IsCommitted)
            {
                return new JobStepResult(
                    JobStepStatus.Failed,
                    "Could not turn off one of these Windows features.",
                    "tweaks_apply");
            }

            context.AppliedTransactionIds.Add(transaction.Id);
            string detail = lockedForFree.Count > 0
                ? $"Turned off {toApply.Count} feature(s). Available in Pro: {string.Join(", ", lockedForFree)}."
                : $"Turned off {toApply.Count} feature(s).";
            return new JobStepResult(JobStepStatus.Succeeded, detail);
        }
    }

    /// <summary>Measures the "after" latency reading and stores the before/after for the result screen.</summary>
    private sealed class MeasureAfterStep : IJobStep
    {
        private readonly JobMeasurement _measurement;
        private readonly JobKind _kind;

        public MeasureAfterStep(JobMeasurement measurement, JobKind kind)
        {
            _measurement = measurement;
            _kind = kind;
        }

        public string Id => "lag.after";

        public string Title => "Measure again";

        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (!_measurement.IsAvailable)
            {
                return new JobStepResult(
                    JobStepStatus.Skipped,
                    "This measurement is not available on this machine.");
            }

            // FinishAsync receives the job kind and the context, and its Explanation text becomes
            // this step's message.
            EfficacyResult result = await _measurement.FinishAsync(_kind, context, ct).ConfigureAwait(false);
            return new JobStepResult(JobStepStatus.Succeeded, result.Explanation);
        }
    }

    /// <summary>
    /// Pro users get the timer set for the chosen game automatically (<see cref="TimerAutoModeController"/>);
    /// free users get an upsell message instead.
    /// </summary>
    private sealed class KeepAppliedStep : IJobStep
    {
        /// <summary>
        /// This has the same value as the interval the SetTimerResolutionStep requests, but it is
        /// kept as its own constant for the profile written below.
        /// </summary>
        private const double AutomatedResolutionMs = 0.5;
        private readonly ILicenseService _license;
        private readonly ITelemetryService _telemetry;
        private readonly TimerAutoModeController? _autoMode;
        private readonly IGameProfileStore? _profileStore;
        private readonly ISettingsStore? _settings;

        public KeepAppliedStep(
            ILicenseService license,
            ITelemetryService telemetry,
            TimerAutoModeController? autoMode,
            IGameProfileStore? profileStore,
            ISettingsStore? settings)
        {
            _license = license;
            _telemetry = telemetry;
            _autoMode = autoMode;
            _profileStore = profileStore;
            _settings = settings;
        }

        public string Id => "lag.keep";

        public string Title => "Keep it applied";

        public bool RequiresElevation => false;

        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            // Anyone without a recurring Pro plan gets an upsell telemetry event and a Skipped
            // result, and no profile or setting is touched.
            if (!_license.CurrentStatus.HasRecurringPro())
            {
                _telemetry.Track("license_upsell_shown", new { feature = "job_input_lag" });
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Skipped,
                    "DravoLix applies this while it's open. Pro keeps it applied for every game automatically."));
            }

            // Fallback path for callers that didn't supply the controller, store or settings.
            if (_autoMode is null || _profileStore is null || _settings is null)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Skipped,
                    "Turn on Auto Mode in Tier1Timer to keep this applied whenever a game runs."));
            }

            KnownGame? game = context.Game;
            // At least one executable name is needed, because profiles are keyed by executable;
            // with no game or no names the step is skipped.
            if (game is null || game.ExeNames is null || game.ExeNames.Count == 0)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Skipped,
                    "Pick a game next time to keep this applied automatically - or turn on Auto Mode in Tier1Timer."));
            }

            // ExeNames can list more than one executable - bind the profile to each of them.
            Dictionary<string, GameProfile> existing = _profileStore.Load()
                .ToDictionary(p => p.ExeName, StringComparer.OrdinalIgnoreCase);

            // The dictionary already holds every loaded profile, so profiles for other executables
            // are saved back unchanged; only this game's executables are added or replaced.
            foreach (string exeName in game.ExeNames)
            {
                // A prior profile's settings for other modules are carried over, so only the
                // "timer" entry is overwritten; an executable without a profile starts from an
                // empty set.
                IReadOnlyDictionary<string, string> preservedModules = existing.TryGetValue(exeName, out GameProfile? prior)
                    ? prior.ModuleSettings
                    : new Dictionary<string, string>();

                var moduleSettings = new Dictionary<string, string>(preservedModules, StringComparer.Ordinal)
                {
                    ["timer"] = TimerModuleSettingsCodec.Encode(AutomatedResolutionMs),
                };

                // Keys compare without regard to case, so an existing profile whose name differs
                // only in letter case is replaced rather than duplicated.
                existing[exeName] = new GameProfile(exeName, moduleSettings);
            }

            // The profiles are saved before Auto Mode is enabled and its watch list refreshed, so
            // the refresh can see the new bindings.
            _profileStore.Save(existing.Values.ToList());
            _settings.SetInt("timer.autoModeEnabled", 1);
            _autoMode.SetEnabled(true);
            _autoMode.RefreshWatchList();

            // The message prints the constant with default formatting, for example "0.5 ms".
            return Task.FromResult(new JobStepResult(
                JobStepStatus.Succeeded,
                $"DravoLix will apply {AutomatedResolutionMs} ms automatically whenever {game.DisplayName} runs."));
        }
    }
}
