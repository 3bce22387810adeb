/*
 * Runs a five-step plan that makes a chosen resolution the active display mode and, when a known
 * game is given, stores it in that game's profiles. The steps share state only through the
 * context's string Values, keyed "stretch.*": the width and height entered first are read by every
 * later step, and the create step leaves a "createdCustom" or "customPending" flag that the apply
 * step and UndoAsync read. The apply step is run more than once: its first run applies the mode
 * and arms a 15-second revert, and later runs read the user's keep or revert decision. Optional
 * services (settings store, auto-mode controller) are null-tolerant throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Jobs;

/// <summary>
/// "Play stretched in one click": picks a 4:3 resolution to play at, adds it as
/// a custom mode when the display does not already support it, applies it with
/// a 15-second auto-revert guard, and asks for full-panel scaling — NVAPI on
/// NVIDIA, the registry value elsewhere, a manual-steps pointer as the fallback.
/// On a known game, it also saves an auto-mode profile for that game.
/// Undo reverts the display and removes the custom resolution this job created.
/// </summary>
public sealed class StretchedResolutionJob : IJob
{
    /// <summary>
    /// How long to wait for a newly added mode to appear in Windows' list.
    /// </summary>
    public const int DefaultModeAppearBudgetMs = 30_000;

    private readonly DisplayService _display;
    private readonly CustomResolutionCoordinator _coordinator;
    private readonly ScalingService _scaling;
    private readonly NvScalingService _nvScaling;
    private readonly AutoRevertGuard _revertGuard;
    private readonly IStretchTierPolicy _tierPolicy;
    private readonly ILicenseService _license;
    private readonly IElevationPrompt _elevationPrompt;
    private readonly IGameProfileStore _profileStore;
    private readonly StretchAutoModeController? _autoMode;
    private readonly ITelemetryService _telemetry;
    private readonly ISettingsStore? _settings;
    /// <summary>
    /// Yields the UTC moment the system last started; the apply step compares it with a stored
    /// write stamp to tell whether a restart has happened since a custom mode was written.
    /// </summary>
    private readonly Func<DateTimeOffset> _lastBootUtc;
    /// <summary>
    /// Upper bound, in milliseconds, passed to WaitForModeEnumerated when a newly added mode is not
    /// yet listed.
    /// </summary>
    private readonly int _modeAppearBudgetMs;

    public StretchedResolutionJob(
        DisplayService display,
        CustomResolutionCoordinator coordinator,
        ScalingService scaling,
        NvScalingService nvScaling,
        AutoRevertGuard revertGuard,
        IStretchTierPolicy tierPolicy,
        ILicenseService license,
        IElevationPrompt elevationPrompt,
        IGameProfileStore profileStore,
        ITelemetryService telemetry,
        StretchAutoModeController? autoMode = null,
        ISettingsStore? settings = null,
        int modeAppearBudgetMs = DefaultModeAppearBudgetMs,
        Func<DateTimeOffset>? lastBootUtc = null)
    {
        _settings = settings;
        _modeAppearBudgetMs = modeAppearBudgetMs;
        // Derives boot time as now minus milliseconds since system start: at 12:00 UTC with
        // Environment.TickCount64 at 3,600,000, boot is taken as 11:00 UTC.
        _lastBootUtc = lastBootUtc ?? (() =>
            DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64));
        _display = display;
        _coordinator = coordinator;
        _scaling = scaling;
        _nvScaling = nvScaling;
        _revertGuard = revertGuard;
        _tierPolicy = tierPolicy;
        _license = license;
        _elevationPrompt = elevationPrompt;
        _profileStore = profileStore;
        _telemetry = telemetry;
        _autoMode = autoMode;
    }

    public JobKind Kind => JobKind.StretchedResolution;
    public string Title => "Stretched resolution";
    public string Summary => "Play at 4:3 stretched in one click.";

    /// <summary>
    /// Each call builds fresh step instances, so the apply step's applied/timed-out flags belong to
    /// one plan run and start cleared for the next.
    /// </summary>
    public IReadOnlyList<IJobStep> BuildPlan(JobContext context)
    {
        var pickResolution = new PickResolutionStep(context.Game);
        var checkElevation = new CheckElevationStep(_display, _elevationPrompt);
        var createCustom = new CreateCustomStep(_display, _coordinator, _scaling, _tierPolicy, _license);
        var applyAndConfirm = new ApplyAndConfirmStep(
            _display, _scaling, _nvScaling, _revertGuard, _modeAppearBudgetMs, _settings, _lastBootUtc);
        var automate = new AutomateStep(
            context.Game, _license, _profileStore, _autoMode, _telemetry, _settings);
        // Order matters: pick fills the size every later step reads, elevation and create must
        // precede apply, and apply reads the flag that create writes.
        return new IJobStep[] { pickResolution, checkElevation, createCustom, applyAndConfirm, automate };
    }

    /// <summary>
    /// Always reverts to the native mode, but removes a custom resolution only when this job added
    /// it; the result of Remove does not affect the outcome.
    /// </summary>
    public Task<JobOutcome> UndoAsync(JobContext context, CancellationToken ct)
    {
        var revert = _display.RevertToNative();
        // A size that already had a custom resolution is flagged "customPending" instead, so undo
        // leaves that earlier entry in place.
        if (context.Values.TryGetValue("stretch.createdCustom", out var created) && created == "true")
        {
            _coordinator.Remove();
        }

        // Partial means the custom resolution step may have run but the display did not return to
        // native.
        return Task.FromResult(revert.Success ? JobOutcome.Undone : JobOutcome.Partial);
    }

    // ------------------------------------------------------------------ steps

    private sealed class PickResolutionStep : IJobStep
    {
        private readonly KnownGame? _game;

        public PickResolutionStep(KnownGame? game) => _game = game;

        public string Id => "stretch.pick";
        public string Title => "Choose your resolution";
        public bool RequiresElevation => false;

        /// <summary>
        /// Succeeds only when both values parse as positive integers; otherwise it asks the user,
        /// with the game's preset list as a hint when one exists.
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (context.Values.TryGetValue("stretch.width", out var width)
                && context.Values.TryGetValue("stretch.height", out var height)
                && int.TryParse(width, out var w) && int.TryParse(height, out var h)
                && w > 0 && h > 0)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Succeeded, $"{w}×{h} selected."));
            }

            // A game with no matching preset, or no game at all, falls back to the plain prompt.
            var preset = _game is null
                ? null
                : StretchGamePresets.All.FirstOrDefault(p => p.GameId == _game.Id);
            string[] recommended = preset?.Recommended.Select(r => $"{r.Width}×{r.Height}").ToArray()
                ?? Array.Empty<string>();
            // A non-empty list implies a preset was found, which implies _game was not null, so
            // the null-forgiving access holds.
            string hint = recommended.Length == 0
                ? "Enter the stretched resolution to use."
                : $"Recommended for {_game!.DisplayName}: {string.Join(", ", recommended)} (or enter a custom resolution).";
            return Task.FromResult(new JobStepResult(JobStepStatus.NeedsUser, hint));
        }
    }

    private sealed class CheckElevationStep : IJobStep
    {
        private readonly DisplayService _display;
        private readonly IElevationPrompt _elevationPrompt;

        public CheckElevationStep(DisplayService display, IElevationPrompt elevationPrompt)
        {
            _display = display;
            _elevationPrompt = elevationPrompt;
        }

        public string Id => "stretch.elevation";
        public string Title => "Check permissions";
        public bool RequiresElevation => false;

        /// <summary>
        /// Elevation is skipped when the size is already a listed mode (nothing will be written) or
        /// the process is already elevated; otherwise it waits for the user to confirm an elevated
        /// run.
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            (int w, int h) = ReadSize(context);
            if (ModeIsSupported(_display, w, h) || _elevationPrompt.IsElevated)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Skipped, "Administrator rights not needed."));
            }

            // The caller sets this flag once the elevated run is in place; re-running the step
            // then succeeds.
            if (context.Values.TryGetValue("stretch.elevationConfirmed", out var confirmed) && confirmed == "true")
            {
                return Task.FromResult(new JobStepResult(JobStepStatus.Succeeded, "Running elevated."));
            }

            return Task.FromResult(new JobStepResult(
                JobStepStatus.NeedsUser,
                "Creating a custom resolution writes your monitor's settings, which needs administrator rights."));
        }

        /// <summary>
        /// Yields (0, 0) when either value is missing or not an integer; it does not reject zero or
        /// negative values, so callers that need a real size check for that themselves.
        /// </summary>
        internal static (int Width, int Height) ReadSize(JobContext context)
            => context.Values.TryGetValue("stretch.width", out var width)
                   && context.Values.TryGetValue("stretch.height", out var height)
                   && int.TryParse(width, out var w) && int.TryParse(height, out var h)
                ? (w, h)
                : (0, 0);

        /// <summary>
        /// Matches width and height only, ignoring refresh rate, against the list DisplayService
        /// currently holds; the apply step calls RefreshModes before it searches.
        /// </summary>
        internal static bool ModeIsSupported(DisplayService display, int width, int height)
            => display.SupportedModes.Any(m => m.Width == width && m.Height == height);
    }

    private sealed class CreateCustomStep : IJobStep
    {
        private readonly DisplayService _display;
        private readonly CustomResolutionCoordinator _coordinator;
        private readonly ScalingService _scaling;
        private readonly IStretchTierPolicy _tierPolicy;
        private readonly ILicenseService _license;

        public CreateCustomStep(
            DisplayService display,
            CustomResolutionCoordinator coordinator,
            ScalingService scaling,
            IStretchTierPolicy tierPolicy,
            ILicenseService license)
        {
            _display = display;
            _coordinator = coordinator;
            _scaling = scaling;
            _tierPolicy = tierPolicy;
            _license = license;
        }

        public string Id => "stretch.create";
        public string Title => "Add the resolution to your display";
        public bool RequiresElevation => true;

        /// <summary>
        /// Records diagnostics, skips when the size is already listed, enforces the tier limit,
        /// then asks the coordinator to add the mode and flags how it was added.
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            (int width, int height) = CheckElevationStep.ReadSize(context);

            // Diagnostics: which native mode the user's display reported and
            // where it came from, so a failure carries its context in the export too.
            context.Diagnostics["resolution"] = $"{width}x{height}";
            context.Diagnostics["native"] = $"{_display.NativeMode.Width}x{_display.NativeMode.Height}";
            context.Diagnostics["native_source"] = _display.NativeSource;
            context.Diagnostics["display"] = _display.Connection.ToString().ToLowerInvariant();
            context.Diagnostics["gpu"] = _scaling.Vendor.ToString().ToLowerInvariant();
            // The "custom" diagnostic separates runs that only switch modes from runs that add
            // one.
            if (CheckElevationStep.ModeIsSupported(_display, width, height))
            {
                context.Diagnostics["custom"] = false;
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Skipped, "Already a supported mode - nothing to add."));
            }

            context.Diagnostics["custom"] = true;
            context.Diagnostics["route"] = _coordinator.UseNvapiRoute ? "nvapi" : "edid";

            // True when a custom resolution at exactly this size is already present, for example
            // left over from an earlier run that never got listed.
            var hadCustomAtSize = _coordinator.HasCustomResolution(width, height);
            context.Diagnostics["leftover"] = hadCustomAtSize;
            // The limit is judged on custom resolutions at other sizes, so re-adding the same size
            // does not count against it.
            if (!_tierPolicy.CanCreateCustomResolution(
                    _coordinator.HasOtherCustomResolution(width, height), _license.CurrentStatus))
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Failed,
                    _tierPolicy.CustomResolutionLimitMessage,
                    FailureCode: "free_limit"));
            }

            // The returned strategy and timing source go into diagnostics before success is
            // checked, so a failed create still reports them.
            CustomResolutionCreateResult created = _coordinator.Create(width, height, 0);
            context.Diagnostics["strategy"] = created.Strategy;
            context.Diagnostics["timing_source"] = created.TimingSource;

            // The ticket entry carries the create result itself (bounded to its
            // first line): a failure here is exactly what support needs to see.
            context.Diagnostics["create_detail"] = Bounded(created.Detail);
            if (!created.Success)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Failed,
                    created.Detail,
                    FailureCode: "create_failed"));
            }

            // A pre-existing entry is marked pending, not created: the apply step treats both as
            // "just added", while undo removes only "createdCustom".
            context.Values[hadCustomAtSize ? "stretch.customPending" : "stretch.createdCustom"] = "true";

            return Task.FromResult(new JobStepResult(
                JobStepStatus.Succeeded,
                $"{width}×{height} added."));
        }

        /// <summary>
        /// Keeps the first line, trimmed and cut to 100 characters: "Timing rejected\r\nstack…"
        /// becomes "Timing rejected", since Trim also drops the trailing carriage return.
        /// </summary>
        private static string Bounded(string detail)
        {
            string firstLine = detail.Split('\n', 2)[0].Trim();
            return firstLine.Length <= 100 ? firstLine : firstLine[..100];
        }
    }

    private sealed class ApplyAndConfirmStep : IJobStep
    {
        /// <summary>
        /// Settings key prefix for the UTC time a custom mode was first reported missing, one per
        /// size, for example "stretch.customWrittenUtc.1440x1080".
        /// </summary>
        internal const string WrittenAtKeyPrefix = "stretch.customWrittenUtc.";

        private readonly DisplayService _display;
        private readonly ScalingService _scaling;
        private readonly NvScalingService _nvScaling;
        private readonly AutoRevertGuard _revertGuard;
        private readonly int _modeAppearBudgetMs;
        private readonly ISettingsStore? _settings;
        private readonly Func<DateTimeOffset> _lastBootUtc;
        /// <summary>
        /// Set after a successful apply so later runs of the step go straight to reading the user's
        /// decision instead of applying again.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Set from the revert guard's timer callback when the 15 seconds pass without a
        /// confirmation.
        /// </summary>
        private bool _timedOut;

        public ApplyAndConfirmStep(
            DisplayService display,
            ScalingService scaling,
            NvScalingService nvScaling,
            AutoRevertGuard revertGuard,
            int modeAppearBudgetMs,
            ISettingsStore? settings,
            Func<DateTimeOffset> lastBootUtc)
        {
            _display = display;
            _scaling = scaling;
            _nvScaling = nvScaling;
            _revertGuard = revertGuard;
            _modeAppearBudgetMs = modeAppearBudgetMs;
            _settings = settings;
            _lastBootUtc = lastBootUtc;
        }

        public string Id => "stretch.apply";
        public string Title => "Apply and confirm";
        public bool RequiresElevation => false;

        /// <summary>
        /// The first run finds or waits for the mode, applies it, sets scaling and arms the revert
        /// timer, then returns NeedsUser; each later run reports the timeout or acts on
        /// "stretch.decision".
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (!_applied)
            {
                (int width, int height) = CheckElevationStep.ReadSize(context);

                _display.RefreshModes();
                RawDisplayMode mode = _display.SupportedModes
                    .FirstOrDefault(m => m.Width == width && m.Height == height);
                // Either flag means the create step just wrote the mode, so a missing entry may
                // only be waiting to be listed.
                bool createdNow = context.Values.GetValueOrDefault("stretch.createdCustom") == "true"
                    || context.Values.GetValueOrDefault("stretch.customPending") == "true";
                if (mode == default && createdNow)
                {
                    // The custom mode may take a moment to appear once Windows
                    // reads it: wait for it within the budget.
                    var appear = Stopwatch.StartNew();
                    // On success the list is searched again; on timeout mode stays default and the
                    // restart branch below handles it.
                    if (_display.WaitForModeEnumerated(width, height, _modeAppearBudgetMs))
                    {
                        mode = _display.SupportedModes
                            .FirstOrDefault(m => m.Width == width && m.Height == height);
                    }

                    context.Diagnostics["wait_ms"] = (int)appear.ElapsedMilliseconds;
                    context.Diagnostics["mode_appeared"] = mode != default;
                }

                // Still not listed: a sign-out or restart finishes adding it. If it
                // was written before the last boot and is still missing, the
                // display ignores added resolutions.
                if (mode == default && createdNow)
                {
                    // "wasPending" means a custom resolution at this size was already present before
                    // this run, so a sign-out has likely been tried already, and the message then
                    // asks for a restart.
                    bool wasPending = context.Values.GetValueOrDefault("stretch.customPending") == "true";
                    string stampKey = WrittenAtKeyPrefix + $"{width}x{height}";
                    // A missing store, a missing key or an unparsable value all leave lastWritten
                    // null.
                    DateTimeOffset? lastWritten = DateTimeOffset.TryParse(_settings?.GetString(stampKey), out var written)
                        ? written
                        : null;

                    // Example: stamp written at 10:00 and the system booted at 10:30 means a
                    // restart happened after writing; the mode is still absent, so the step fails.
                    // Booted at 09:00, it falls through to ask for a restart again.
                    if (wasPending && lastWritten.HasValue && _lastBootUtc() > lastWritten.Value)
                    {
                        context.Diagnostics["after_restart"] = true;
                        context.Values["job.offerFeedback"] = "true";
                        return Task.FromResult(new JobStepResult(
                            JobStepStatus.Failed,
                            $"Your display still doesn't list {width}×{height}, even after a restart. Some displays - laptop screens especially - ignore added resolutions. "
                            + "Pick a resolution your display already has, or send us your setup so we can make this work on more displays.",
                            "not_listed_after_restart"));
                    }

                    // The stamp is kept while a pending size waits for a restart, so the boot
                    // comparison measures from the first write; it is written fresh on a first add
                    // or when no stamp exists.
                    if (!wasPending || !lastWritten.HasValue)
                    {
                        _settings?.SetString(stampKey, DateTimeOffset.UtcNow.ToString("O"));
                    }

                    // The override and result detail let the job report a restart-needed outcome
                    // even though this step itself returns Skipped.
                    context.OutcomeOverride = JobOutcome.NeedsRestart;
                    context.Values["stretch.needsRestart"] = "true";
                    string message = wasPending
                        ? $"Windows still hasn't listed {width}×{height}. Restart your PC to finish adding it, then run this again. If it's still missing after a restart, pick a different resolution."
                        : $"{width}×{height} was added, but Windows hasn't listed it yet. Sign out or restart to finish adding it, then run this again to apply it.";
                    context.Values["job.resultDetail"] = message;
                    return Task.FromResult(new JobStepResult(
                        JobStepStatus.Skipped, message));
                }

                // Reached only when nothing was added in this run and the size is not listed.
                if (mode == default)
                {
                    return Task.FromResult(new JobStepResult(
                        JobStepStatus.Failed,
                        "The resolution could not be found on this display after adding it.",
                        FailureCode: "mode_not_found"));
                }

                // On failure no revert timer is armed and scaling is left untouched.
                DisplayApplyResult apply = _display.Apply(mode);
                if (!apply.Success)
                {
                    return Task.FromResult(new JobStepResult(
                        JobStepStatus.Failed, apply.Message, FailureCode: "apply_failed"));
                }

                // The scaling tag is recorded whichever route produced it.
                var scaling = ApplyFullPanelScaling();
                context.Diagnostics["scaling"] = scaling;

                _applied = true;
                // The revert callback runs if Confirm is not called within 15 seconds; it restores
                // native and marks the step timed out for its next run.
                _revertGuard.Arm(() =>
                {
                    _display.RevertToNative();
                    _timedOut = true;
                }, 15);
                var pending = "Applied. Reverting automatically in 15s unless kept.";
                // Only these two tags mean full-panel scaling may not be in effect, so only they
                // add the manual steps.
                if (scaling is "not_written" or "unsupported")
                {
                    pending += " If you see black bars instead of a stretched picture: " + _scaling.ManualSteps();
                }

                return Task.FromResult(new JobStepResult(JobStepStatus.NeedsUser, pending));
            }

            // The display was already reverted by the guard callback; this just reports it.
            if (_timedOut)
            {
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Failed,
                    "Reverted to native (not confirmed within 15 seconds).",
                    FailureCode: "not_confirmed"));
            }

            // Any value other than the exact, case-sensitive "keep" or "revert" leaves the timer
            // running.
            var decision = context.Values.GetValueOrDefault("stretch.decision");
            if (string.Equals(decision, "keep", StringComparison.Ordinal))
            {
                _revertGuard.Confirm();
                return Task.FromResult(new JobStepResult(JobStepStatus.Succeeded, "Kept."));
            }

            if (string.Equals(decision, "revert", StringComparison.Ordinal))
            {
                // Confirm comes first, which stops the guard from running its own revert as well.
                _revertGuard.Confirm();
                _display.RevertToNative();
                return Task.FromResult(new JobStepResult(
                    JobStepStatus.Failed, "Reverted to native.", FailureCode: "cancelled"));
            }

            return Task.FromResult(new JobStepResult(
                JobStepStatus.NeedsUser,
                "Waiting for you to keep or revert."));
        }

        /// <summary>
        /// Returns a short tag naming the route that took effect; an available NVAPI that fails
        /// still falls through to the registry attempt.
        /// </summary>
        private string ApplyFullPanelScaling()
        {
            // NVAPI first on NVIDIA; the registry value otherwise.
            if (_nvScaling.Available && _nvScaling.ApplyFullPanelScaling(out _))
            {
                return "nvapi";
            }

            // Any result other than Written or Unsupported becomes "not_written".
            return _scaling.TrySetFullPanelScaling(out _) switch
            {
                ScalingResult.Written => "registry",
                ScalingResult.Unsupported => "unsupported",
                _ => "not_written"
            };
        }
    }

    /// <summary>
    /// Automation for the specific game at hand: the chosen resolution is
    /// written into a profile for each of its executables. Pro only.
    /// </summary>
    private sealed class AutomateStep : IJobStep
    {
        private readonly KnownGame? _game;
        private readonly ILicenseService _license;
        private readonly IGameProfileStore _profileStore;
        private readonly StretchAutoModeController? _autoMode;
        private readonly ITelemetryService _telemetry;
        private readonly ISettingsStore? _settings;

        public AutomateStep(
            KnownGame? game,
            ILicenseService license,
            IGameProfileStore profileStore,
            StretchAutoModeController? autoMode,
            ITelemetryService telemetry,
            ISettingsStore? settings)
        {
            _settings = settings;
            _game = game;
            _license = license;
            _profileStore = profileStore;
            _autoMode = autoMode;
            _telemetry = telemetry;
        }

        public string Id => "stretch.automate";
        public string Title => "Apply it automatically when the game starts";
        public bool RequiresElevation => false;

        /// <summary>
        /// Skips without a game, without the required license, without a valid size or without
        /// known executables; otherwise it merges a "stretch" entry into each executable's profile
        /// and turns auto mode on.
        /// </summary>
        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            if (_game is null)
            {
                return Task.FromResult(new JobStepResult(JobStepStatus.Skipped,
                    "No specific game selected."));
            }

            // The upsell event is tracked each time this branch is taken.
            if (!_license.CurrentStatus.HasRecurringPro())
            {
                _telemetry.Track("license_upsell_shown", new { feature = "job_stretch" });
                return Task.FromResult(new JobStepResult(JobStepStatus.Skipped,
                    "Pro keeps this applied automatically for every game."));
            }

            (int width, int height) = CheckElevationStep.ReadSize(context);
            // ReadSize's (0, 0) fallback lands here.
            if (width <= 0 || height <= 0)
            {
                return Task.FromResult(new JobStepResult(JobStepStatus.Skipped,
                    "No resolution to save a profile for."));
            }

            if (_game.ExeNames.Count == 0)
            {
                return Task.FromResult(new JobStepResult(JobStepStatus.Skipped,
                    "This game has no known executable to watch for."));
            }

            // Read-through-then-write rather than replacing the whole profile
            // (ModuleSettings is a full replace, not a merge),
            // so any other module setting sharing the same exe profile
            // survives this.
            var byExe = _profileStore.Load().ToDictionary(
                p => p.ExeName, StringComparer.OrdinalIgnoreCase);
            // Executables already in the store keep their other module settings; new ones start
            // with an empty set, and a case-only difference in the name reuses the stored profile.
            foreach (string exe in _game.ExeNames)
            {
                IReadOnlyDictionary<string, string> existing = byExe.TryGetValue(exe, out var previous)
                    ? previous.ModuleSettings
                    : new Dictionary<string, string>();
                // Copying the existing settings and then setting "stretch" replaces only that key
                // and leaves the rest as they were.
                var settings = new Dictionary<string, string>(
                    existing, StringComparer.Ordinal)
                {
                    ["stretch"] = StretchModuleSettingsCodec.Encode(width, height)
                };
                byExe[exe] = new GameProfile(exe, settings);
            }

            // Saves every loaded profile, including untouched ones, because the store is given the
            // full list.
            _profileStore.Save(byExe.Values.ToList());
            // The persisted flag and the controller are both updated, so auto mode is on now and
            // stays on after a restart; either can be absent.
            _settings?.SetInt("stretch.autoModeEnabled", 1);
            _autoMode?.SetEnabled(true);
            _autoMode?.RefreshWatchList();
            return Task.FromResult(new JobStepResult(JobStepStatus.Succeeded,
                $"Will apply automatically when {_game.DisplayName} starts."));
        }
    }
}
