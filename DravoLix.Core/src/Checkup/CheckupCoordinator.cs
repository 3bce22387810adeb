using DravoLix.Core.Advisor;
using DravoLix.Core.Efficacy;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Checkup;

/// <summary>
/// The 60-second checkup: profile the PC once, capture a baseline
/// from the next game session (or skip), classify the bottleneck, plan up to three tweaks,
/// apply them with one click (Pro), and re-test on the SAME instrument. Every step is
/// telemetry-counted. The coordinator owns no UI and never polls Steam.
/// </summary>
public sealed class CheckupCoordinator
{
    /// <summary>Fixed capture window — the same 60 s the measure flow uses.</summary>
    public const int CaptureSeconds = 60;

    /// <summary>
    /// This constant is also the lower bound of an accepted frame cap, so changing it moves both
    /// limits.
    /// </summary>
    private const int MinFramesPerWindow = 20;

    private static readonly EfficacyMetricDescriptor FrameTimeMetric =
        new("frame-time-p99-ms", "Frame time (99th percentile)", "ms", LowerIsBetter: true);

    private readonly ISystemProfileProvider _profiles;
    private readonly ITweakCatalog _catalog;
    private readonly IAdvisor _advisor;
    private readonly IFrameCaptureRequester _capture;
    private readonly ITweakEngine _engine;
    private readonly ILicenseService _license;
    private readonly ICheckupReportStore _store;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    private readonly IReportShareClient? _share;
    private readonly IGameDiscovery? _discovery;
    private readonly object _gate = new();
    private CheckupReport? _report;
    private IReadOnlyList<Recommendation> _recommendations = Array.Empty<Recommendation>();

    public CheckupCoordinator(
        ISystemProfileProvider profiles,
        ITweakCatalog catalog,
        IAdvisor advisor,
        IFrameCaptureRequester capture,
        ITweakEngine engine,
        ILicenseService license,
        ICheckupReportStore store,
        ITelemetryService telemetry,
        ILog log,
        TimeProvider? time = null,
        IReportShareClient? share = null,
        IGameDiscovery? discovery = null)
    {
        _share = share;
        _discovery = discovery;
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _advisor = advisor ?? throw new ArgumentNullException(nameof(advisor));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _time = time ?? TimeProvider.System;
        // Forward capability changes so a Review screen waiting on the fast-capture service
        // can unlock / update its offer without polling.
        _capture.AvailabilityChanged += () => CanMeasureChanged?.Invoke();
    }

    /// <summary>The current report changed (new baseline, plan, completed re-test, undo).</summary>
    public event Action<CheckupReport>? ReportChanged;

    /// <summary>The current report, or <c>null</c> before the first checkup.</summary>
    public CheckupReport? Current
    {
        get { lock (_gate) return _report; }
    }

    /// <summary>
    /// The fast-capture service came online for this elevation (elevation
    /// unification). Lets the UI reveal "Re-test measured" without restarting
    /// the app. Forwarded from the capture requester's availability seam.
    /// </summary>
    public event Action? CanMeasureChanged;

    /// <summary>Live capture is possible (service reachable + elevated).</summary>
    public bool CanMeasure => _capture.IsAvailable;

    /// <summary>Pro entitlement, recomputed each call (the UI can re-read it).</summary>
    public bool IsPro => _license.CurrentStatus.Tier == DravoLix.Core.Licensing.LicenseTier.Pro;

    /// <summary>Load the last report (best-effort, no elevation). Null when none exists.</summary>
    public CheckupReport? LoadLast()
    {
        var stored = _store.Load();
        var loaded = stored is null ? null : Reanalyse(stored);
        lock (_gate)
        {
            // ??= only fills an empty slot, so a report that BeginAsync published while the store
            // was loading wins over the stored one. Reanalyse runs outside the lock because it
            // touches no shared state.
            _report ??= loaded;
            return _report;
        }
    }

    /// <summary>
    /// Re-run the classifier over a stored report's captures. The verdict logic changes
    /// between versions while the captures don't — a saved CPU verdict computed before the
    /// trust-downgrade must not keep cap math that was rejected when it ran.
    /// </summary>
    private static CheckupReport Reanalyse(CheckupReport report)
    {
        // A stored capture whose IsAvailable is false counts as no measurement, the same rule
        // CompleteBaseline uses when it writes a baseline.
        var baseline = report.Baseline is { IsAvailable: true } ? report.Baseline : null;
        var after = report.After is { IsAvailable: true } ? report.After : null;
        // AfterAnalysis is recomputed only when both a stored after-analysis and an available
        // after-capture exist; otherwise the stored value, including null, is kept as it is.
        return report with
        {
            Analysis = BottleneckClassifier.Classify(report.Profile, report.GoalFps, baseline, report.CapFps),
            AfterAnalysis = report.AfterAnalysis is null || after is null
                ? report.AfterAnalysis
                : BottleneckClassifier.Classify(report.Profile, report.GoalFps, after, report.CapFps),
        };
    }

    /// <summary>
    /// Start a checkup: profile the PC, adopt the latest advisor scan, classify against the
    /// goal (and the optional cap target), publish a baseline-pending report. A
    /// [KnownGame] baselines live (PresentMon) when its process runs; [gameExe] is the
    /// any-game escape hatch (observe that exe live, or arm a next-session capture for it).
    /// </summary>
    public async Task<CheckupReport> BeginAsync(
        int goalFps,
        KnownGame? game,
        string source,
        CancellationToken ct = default,
        int? capFps = null,
        string? gameExe = null,
        string? gameDisplayName = null,
        string? concern = null)
    {
        // The cap is normalised before the goal is clamped, so an out-of-range cap cannot drag the
        // goal down. Goal 60 with cap 30 gives goal 30; goal 60 with cap 10 gives no cap and goal
        // 60.
        capFps = NormalizeCap(capFps);
        goalFps = ClampGoal(goalFps, capFps);
        // A new checkup ends any share of the previous one (owner-initiated delete of the
        // old snapshot) before the new report exists.
        await StopSharingAsync(ct).ConfigureAwait(false);
        // Profiling and the advisor scan run on the thread pool so a UI caller's context is not
        // blocked while they work.
        var profile = await Task.Run(_profiles.GetProfile, ct).ConfigureAwait(false);
        var recommendations = await Task.Run(
            () => _advisor.ScanAsync(_catalog.All, ct), ct).ConfigureAwait(false);

        var analysis = BottleneckClassifier.Classify(profile, goalFps, baseline: null, capFps: capFps);
        var report = new CheckupReport(
            SchemaVersion: CheckupReport.CurrentSchemaVersion,
            CreatedUtc: _time.GetUtcNow(),
            Stage: CheckupStage.AwaitingBaseline,
            GameId: game?.Id,
            GoalFps: goalFps,
            Profile: profile,
            RecommendationCount: recommendations.Count,
            BaselineMode: null,
            Baseline: null,
            BaselineUtc: null,
            BaselineGameId: null,
            Analysis: analysis,
            PlanTweakIds: CheckupPlanner.Plan(analysis, recommendations),
            AppliedTransactionId: null,
            After: null,
            AfterAnalysis: null,
            Result: null,
            Share: null,
            HardwareOfferClass: null,
            CapFps: capFps,
            GameExeName: game is null ? gameExe : null,
            GameDisplayName: game is null ? gameDisplayName : null,
            Concern: CheckupConcern.Normalize(concern));
        // The scan is stored before Publish, so a ReportChanged handler that calls UpdateTargets
        // plans against this scan and not the previous one.
        lock (_gate) _recommendations = recommendations;
        Publish(report);
        _telemetry.Track("advisor_checkup_started",
            new { source, game = game?.Id ?? (gameExe is null ? "any" : "other"),
                  goal = CheckupConcern.Normalize(concern) ?? "none",
                  cap = capFps.HasValue, displayMode = profile.DisplayMaxHz > 0 && goalFps == profile.DisplayMaxHz });
        return report;
    }

    /// <summary>
    /// Capture a live baseline now — only possible while the configured game (or, with no
    /// game chosen, any known game found running) executes. No running process ⇒ the
    /// report is returned unchanged in its AwaitingBaseline stage so the UI can offer an
    /// alternative instead of failing.
    /// </summary>
    public async Task<CheckupReport> CaptureBaselineAsync(CancellationToken ct = default)
    {
        var report = RequireReport();
        // FindById yields null both for "None" (no id) and for an id that KnownGames does not
        // list. The check below separates the two cases.
        var chosen = KnownGames.FindById(report.GameId);
        if (chosen is not null)
        {
            // Any known exe name can hold the game's process — try them all (observation only).
            var summary = await CaptureAnyExeAsync(chosen, ct).ConfigureAwait(false);
            TrackBaseline(CheckupBaselineMode.Live, summary);
            return summary.UnavailableReason == "process_not_running"
                ? report
                : CompleteBaseline(CheckupBaselineMode.Live, summary, gameId: chosen.Id);
        }

        // An id is set but not known, so there are no exe names to observe. This throws instead of
        // silently capturing a different game.
        if (report.GameId is not null)
            throw new InvalidOperationException("A live baseline needs a known chosen game or none.");

        // Any-game escape hatch: the exe the customer observed in the game list, live.
        var chosenExe = report.GameExeName;
        if (chosenExe is not null)
        {
            var summary = await CaptureExeAsync(chosenExe, ct).ConfigureAwait(false);
            TrackBaseline(CheckupBaselineMode.Live, summary);
            // process_not_running ⇒ the Observe exe isn't open right now: stay waiting,
            // like the cross-check scan below does (never a captured=false baseline).
            return summary.UnavailableReason == "process_not_running"
                ? report
                : CompleteBaseline(CheckupBaselineMode.Live, summary, gameId: null, baselineExeName: chosenExe);
        }

        // User chose "None": use whatever known game happens to be running, else stay waiting.
        var found = DiscoverRunningGame();
        if (found is null)
        {
            // A failed discovery is still counted as a live attempt, with reason no_game_found.
            TrackBaseline(CheckupBaselineMode.Live, FrameCaptureSummary.Unavailable("no_game_found"));
            return report;
        }
        var discovered = await CaptureExeAsync(found.ExeName, ct).ConfigureAwait(false);
        TrackBaseline(CheckupBaselineMode.Live, discovered);
        // Because gameId is non-null here, CompleteBaseline drops the exe name; a later re-test
        // finds the game through BaselineGameId.
        return CompleteBaseline(CheckupBaselineMode.Live, discovered, gameId: found.KnownId, baselineExeName: found.ExeName);
    }

    /// <summary>
    /// The cross-check (mode none): the first known game the
    /// optional discovery seam sees running; null when none runs or no discovery is wired.
    /// </summary>
    public DiscoveredGame? DiscoverRunningGame() => _discovery?.FindRunningGame();

    /// <summary>
    /// Accept an advanced frame-cap target only inside the safe range (20–1000 fps);
    /// anything outside means "no cap", not a clamp.
    /// </summary>
    private static int? NormalizeCap(int? capFps) =>
        capFps is >= MinFramesPerWindow and <= 1000 ? capFps : null;

    /// <summary>A cap above the goal is incoherent — a 30 fps cap target becomes a 30 fps goal.</summary>
    private static int ClampGoal(int goalFps, int? capFps) =>
        capFps is { } cap && goalFps > cap ? cap : goalFps;

    /// <summary>
    /// Re-aim the checkup mid-flight (the goal chips stay clickable after BeginAsync).
    /// No capture: re-classify the bottleneck against the new goal/cap and recompute the
    /// plan from the current engine scan. Works in any stage — the plan is only ever
    /// APPLIED through ApplyPlanAsync, so a pre-application re-plan is consistent.
    /// </summary>
    public CheckupReport UpdateTargets(int goalFps, int? capFps)
    {
        capFps = NormalizeCap(capFps);
        goalFps = ClampGoal(goalFps, capFps);
        var report = RequireReport();
        IReadOnlyList<Recommendation> recommendations;
        // Only a snapshot of the reference is taken. The list is replaced as a whole, never
        // mutated, so reading it outside the lock is consistent.
        lock (_gate) recommendations = _recommendations;
        var baseline = report.Baseline is { IsAvailable: true } ? report.Baseline : null;
        var analysis = BottleneckClassifier.Classify(report.Profile, goalFps, baseline, capFps);
        var afterMeasurement = report.After is { IsAvailable: true } ? report.After : null;
        var afterAnalysis = afterMeasurement is null
            ? null
            : BottleneckClassifier.Classify(report.Profile, goalFps, afterMeasurement, capFps);
        // No scan has completed yet when the report pre-dates the advisor service — keep
        // the plan saved on the report instead of normalising it to empty (empty = "you
        // have everything" on the card, which is a lie we must not tell).
        var plan = recommendations.Count > 0
            ? CheckupPlanner.Plan(analysis, recommendations)
            : report.PlanTweakIds;
        var updated = report with
        {
            GoalFps = goalFps,
            CapFps = capFps,
            Analysis = analysis,
            AfterAnalysis = afterAnalysis,
            PlanTweakIds = plan,
        };
        Publish(updated);
        return updated;
    }

    /// <summary>
    /// Arm the checkup to take the baseline from the customer's next real game session
    /// (whichever game that turns out to be).
    /// </summary>
    public CheckupReport ArmForNextSession()
    {
        // Nothing is captured here. Stage and mode only tell TryAcceptSessionSample to take the
        // next matching session.
        var report = RequireReport() with
        {
            Stage = CheckupStage.WaitingForNextGame,
            BaselineMode = CheckupBaselineMode.NextGame,
        };
        Publish(report);
        return report;
    }

    /// <summary>
    /// Skip the baseline entirely: the plan stands on the bottleneck finding alone
    /// (mode none). Terminal, like a captureless live attempt.
    /// </summary>
    public CheckupReport SkipBaseline()
        => CompleteBaseline(baselineMode: null, summary: null, gameId: null);

    /// <summary>
    /// The app detected a new game session start (any configured/likely-game PresentMon
    /// session) — if checkup is waiting for one, consume it as the baseline.
    /// </summary>
    /// <returns><c>true</c> when the session was taken as the checkup baseline.</returns>
    public bool TryAcceptSessionSample(string exeName, FrameCaptureSummary sample)
    {
        // The lookup is pure and runs outside the lock. Only the report checks need the lock.
        var discovered = KnownGames.FindByExe(exeName);
        lock (_gate)
        {
            var current = _report;
            if (current is null || current.Stage != CheckupStage.WaitingForNextGame)
                return false;
            // A chosen game accepts ONLY that game's next session (a different game's
            // session must not become this game's checkup); None → any game; the chosen exe
            // only its own sessions. All checked under the lock.
            if (current.GameId is not null
                && !(discovered is not null && string.Equals(current.GameId, discovered.Id, StringComparison.Ordinal)))
                return false;
            if (current.GameExeName is { } wantedExe
                && !string.Equals(wantedExe, exeName, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        TrackBaseline(CheckupBaselineMode.NextGame, sample);
        CompleteBaseline(CheckupBaselineMode.NextGame, sample,
            gameId: discovered?.Id, baselineExeName: discovered is null ? exeName : null);
        return true;
    }

    /// <summary>
    /// Apply the ≤3 planned tweaks as ONE transaction. Pro only — free installs get an
    /// upgrade outcome carrying the saved plan; nothing is applied.
    /// </summary>
    public async Task<CheckupApplyOutcome> ApplyPlanAsync(CancellationToken ct = default)
    {
        var report = RequireReport();
        _telemetry.Track("advisor_checkup_plan_cta", new { license_tier = IsPro ? "pro" : "free" });
        if (!IsPro)
            return CheckupApplyOutcome.RequiresPro;

        // OfType drops both ids the catalog cannot find (null) and entries that cannot be applied,
        // so the applied count can be below the planned count.
        var tweaks = report.PlanTweakIds
            .Select(_catalog.Find)
            .OfType<IApplicableTweak>()
            .ToList();
        if (tweaks.Count == 0)
            return CheckupApplyOutcome.NothingToApply;

        // All tweaks go through one engine transaction. A result that is not committed means
        // nothing from the plan stays applied, and the report is left untouched.
        var tx = await Task.Run(() => _engine.ApplyAsync(tweaks, ct), ct).ConfigureAwait(false);
        if (!tx.IsCommitted)
        {
            _log.Line("[checkup] plan apply rolled back");
            return CheckupApplyOutcome.Failed;
        }

        // The report is re-read after the await because targets, share or stage may have changed
        // while the transaction ran.
        Publish(RequireReport() with { Stage = CheckupStage.Applied, AppliedTransactionId = tx.Id });
        _telemetry.Track("advisor_checkup_applied", new { plan_count = tweaks.Count });
        return CheckupApplyOutcome.Applied;
    }

    /// <summary>
    /// Capture the live <b>after</b> measurement now, on the baseline's instrument —
    /// the baseline session's game (else the chosen game), else the baseline's observed exe.
    /// No transaction / session id is sent (observation only; never EAC). Throws when there
    /// is no game to re-test.
    /// </summary>
    public async Task<CheckupReport> CaptureAfterAsync(CancellationToken ct = default)
    {
        var report = RequireReport();
        FrameCaptureSummary after;
        // BaselineGameId comes first, so with no chosen game the re-test measures the game that
        // was actually discovered and baselined, not the empty choice.
        var originalGame = KnownGames.FindById(report.BaselineGameId ?? report.GameId);
        if (originalGame is not null)
        {
            after = await CaptureAnyExeAsync(originalGame, ct).ConfigureAwait(false);
        }
        else if (report.BaselineExeName is { } observedExe)
        {
            after = await CaptureExeAsync(observedExe, ct).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException("A re-test needs the baseline's game.");
        }
        // The comparison uses the baseline from the report read before the capture. The published
        // report is re-read below for every other field.
        var result = Evaluate(report.Baseline, after);
        var afterAnalysis = after.IsAvailable
            ? BottleneckClassifier.Classify(report.Profile, report.GoalFps, after, report.CapFps)
            : null;
        var updated = RequireReport() with
        {
            Stage = CheckupStage.Retested,
            After = after,
            AfterAnalysis = afterAnalysis,
            Result = result,
        };
        Publish(updated);
        _telemetry.Track("advisor_checkup_result", new
        {
            bottleneck = BottleneckName(report.Analysis.PrimaryBottleneck),
            verdict = result.Verdict.ToString(),
            change = CheckupTelemetryEvents.ChangeBucket(result.RelativeChange),
        });
        return updated;
    }

    /// <summary>
    /// Revert the applied plan transaction in one undo (same engine path as the
    /// Advanced-screen transaction undo). False when nothing was applied or the
    /// transaction's rollback failed.
    /// </summary>
    public async Task<bool> UndoAsync(CancellationToken ct = default)
    {
        var txId = RequireReport().AppliedTransactionId;
        if (txId is null)
            return false;
        var result = await Task.Run(() => _engine.RevertTransactionAsync(txId, ct), ct).ConfigureAwait(false);
        if (result.Success)
            Publish(RequireReport() with { Stage = CheckupStage.Undone });
        return result.Success;
    }

    /// <summary>
    /// The last recorded game session is a fresh armed next-game baseline — the fallback
    /// the UI uses when the live capture races the session start. Mode none is never
    /// attributed (its skip is set eagerly).
    /// </summary>
    public bool BaselineCameFrom(string exeName, DateTimeOffset sessionStartedUtc, DateTimeOffset sessionEndedUtc)
    {
        var discovered = KnownGames.FindByExe(exeName);
        var report = Current;
        if (report is null
            || report.BaselineMode != CheckupBaselineMode.NextGame
            || report.Baseline is null
            || report.BaselineUtc is not { } baselineAt)
            return false;
        // A known exe matches by game id, so any of that game's exe names count. An unknown exe
        // matches by name, ignoring case.
        var sameGame = discovered is not null
            ? string.Equals(report.BaselineGameId, discovered.Id, StringComparison.Ordinal)
            : string.Equals(report.BaselineExeName, exeName, StringComparison.OrdinalIgnoreCase);
        // Both ends are inclusive. A baseline stamped exactly at the session's start or end still
        // counts as coming from that session.
        return sameGame && baselineAt >= sessionStartedUtc && baselineAt <= sessionEndedUtc;
    }

    /// <summary>Whether anonymous report sharing is wired (the default service build).</summary>
    public bool CanShare => _share is not null;

    /// <summary>
    /// The current report's share link is still live (unexpired) and targets the current
    /// stage — every consequential change resolves the card stage, so a stage mismatch means
    /// the shared snapshot is stale and must be re-made or deleted before it is shown again.
    /// </summary>
    public bool IsShareCurrent =>
        Current is { Share: { } share } current
        && share.SharedStage == current.Stage
        && share.ExpiresUtc > _time.GetUtcNow();

    /// <summary>
    /// Publish the current report's caption as an opt-in short link — an anonymous,
    /// caption-only snapshot with a 30-day TTL (never the full report; the caption's own
    /// boundaries are the contract). Re-sharing after a stage change deletes the old link
    /// first (no orphaned snapshots on the server). The owner delete token stays on the
    /// device for "Delete now".
    /// </summary>
    public async Task<ReportShareOutcome> ShareAsync(CancellationToken ct = default)
    {
        var report = RequireReport();
        if (_share is null)
            return ReportShareOutcome.Unavailable;

        var existing = report.Share;
        // The old link is deleted before the new one is requested. The delete's result is not
        // checked before re-sharing.
        if (existing is not null)
            await _share.DeleteAsync(existing.Id, existing.DeleteToken, ct).ConfigureAwait(false);

        var request = new ReportShareRequest(
            LicenseKey: _license.LicenseKey,
            InstanceId: _license.InstanceId,
            AnonId: _telemetry.AnonId,
            SchemaVersion: 1,
            Report: AdvisorChatRequestBuilder.BuildReport(report));
        var outcome = await _share.ShareAsync(request, ct).ConfigureAwait(false);
        // A link is recorded only for the Shared status with a response. Quota or unavailable
        // outcomes store null.
        var shared = outcome is { Status: ReportShareStatus.Shared, Response: { } response }
            ? new CheckupShare(response.Id, response.Url, response.DeleteToken,
                response.ExpiresAt, report.Stage)
            : null;

        // Publish even a failed attempt so the card stops pretending a link is coming.
        Publish(RequireReport() with { Share = shared });
        _telemetry.Track("advisor_checkup_shared", new
        {
            outcome = outcome.Status switch
            {
                ReportShareStatus.Shared => "shared",
                ReportShareStatus.QuotaReached => "quota",
                _ => "unavailable",
            },
            replaced_previous = report.Share is not null,
        });
        return outcome;
    }

    /// <summary>
    /// Delete the current report's share link now (owner tools). The local record is
    /// dropped only when the server confirms the delete.
    /// </summary>
    public async Task<bool> StopSharingAsync(CancellationToken ct = default)
    {
        // "Nothing to delete" and "sharing not wired" both report success, so callers such as
        // BeginAsync can go on.
        if (Current?.Share is not { } share || _share is null)
            return true;
        var deleted = await _share.DeleteAsync(share.Id, share.DeleteToken, ct).ConfigureAwait(false);
        if (deleted)
        {
            Publish(RequireReport() with { Share = null });
            _telemetry.Track("advisor_checkup_share_deleted", null);
        }
        return deleted;
    }

    /// <summary>First reveal of the held-back hardware lane (card stays soft-pitch + click-gated).</summary>
    public void TrackHardwareShown(HardwareClass upgrade) =>
        _telemetry.Track("advisor_checkup_hardware_shown", new { @class = upgrade.ToString().ToLowerInvariant() });

    // ---------------------------------------------------------------- internals

    /// <summary>One exe's live 60 s capture — Unavailable when the service is not running.</summary>
    private async Task<FrameCaptureSummary> CaptureExeAsync(string exe, CancellationToken ct) =>
        _capture.IsAvailable
            ? await _capture.CaptureAsync(exe, CaptureSeconds, ct).ConfigureAwait(false)
            : FrameCaptureSummary.Unavailable("service_unavailable");

    /// <summary>
    /// Capture the first of a game's known exe names that has an open frame session.
    /// Observation only — no transaction / session ID, never EAC, same as every live capture.
    /// Process_not_running on every name ⇒ that summary (the caller stays waiting).
    /// </summary>
    private async Task<FrameCaptureSummary> CaptureAnyExeAsync(KnownGame game, CancellationToken ct)
    {
        // Availability is checked once up front, so a stopped service reports service_unavailable
        // instead of process_not_running for every name.
        if (!_capture.IsAvailable)
            return FrameCaptureSummary.Unavailable("service_unavailable");
        // This seed is what an empty ExeNames list returns, so the caller stays waiting.
        var summary = FrameCaptureSummary.Unavailable("process_not_running");
        foreach (var exe in game.ExeNames)
        {
            summary = await _capture.CaptureAsync(exe, CaptureSeconds, ct).ConfigureAwait(false);
            if (summary.UnavailableReason != "process_not_running")
                break; // a session (or a real capture failure) — stop masking it with another name
        }
        return summary;
    }

    private CheckupReport CompleteBaseline(
        CheckupBaselineMode? baselineMode,
        FrameCaptureSummary? summary,
        string? gameId,
        string? baselineExeName = null)
    {
        IReadOnlyList<Recommendation> recommendations;
        lock (_gate) recommendations = _recommendations;
        var current = RequireReport();
        // An unavailable capture (or a mode-none skip) baselines nothing — null IS the truth
        // then: nothing of the PC was measured (never a captured=false card).
        var captured = summary is { IsAvailable: true } ? summary : null;
        var analysis = BottleneckClassifier.Classify(current.Profile, current.GoalFps, captured, current.CapFps);
        // No scan has completed yet ⇒ keep the plan already saved on the report.
        var plan = recommendations.Count > 0
            ? CheckupPlanner.Plan(analysis, recommendations)
            : current.PlanTweakIds;
        var report = (current with
        {
            Stage = CheckupStage.Reported,
            BaselineMode = baselineMode ?? current.BaselineMode,
            Baseline = captured,
            BaselineUtc = captured is not null ? _time.GetUtcNow() : null,
            BaselineGameId = captured is null ? null : gameId,
            BaselineExeName = captured is null || gameId is not null ? null : baselineExeName,
            Analysis = analysis,
            PlanTweakIds = plan,
        });
        Publish(report);
        _telemetry.Track("advisor_checkup_report", new
        {
            bottleneck = BottleneckName(analysis.PrimaryBottleneck),
            goal_met = analysis.GoalMet,
            measured = analysis.Measured,
            pillar_count = analysis.Findings.Count,
            layer_count = analysis.Findings.Count(static f => f.Kind is
                CheckupFindingKind.EngineOrShaderLimit or CheckupFindingKind.EngineOrShaderBound),
            plan_count = plan.Count,
        });
        return report;
    }

    /// <summary>
    /// The one efficacy verdict for checkup's individual judgements: mandatory Win,
    /// presentation-constancy eligibility, one modest threshold, the single quiet sentence.
    /// </summary>
    private CheckupResult Evaluate(FrameCaptureSummary? before, FrameCaptureSummary after)
    {
        // Without both a baseline and a working re-test there is nothing to compare, so no numbers
        // are reported.
        if (before is null || !after.IsAvailable)
        {
            return new CheckupResult(
                EfficacyVerdict.NotMeasured,
                BeforeOnePercentLowFps: null,
                AfterOnePercentLowFps: null,
                RelativeChange: null,
                Explanation: "Not measured — " + (before is null
                    ? "there was no baseline to compare against."
                    : "the re-test capture didn't run."));
        }

        var notes = new List<string>();
        // These notes mark the run as contaminated. The reasons are passed to EfficacyPolicy,
        // which decides what they do to the verdict.
        if (before.PresentModeChanged || after.PresentModeChanged)
            notes.Add("The game switched between fullscreen and windowed during a measurement.");
        if (!string.Equals(before.PresentMode, after.PresentMode, StringComparison.Ordinal))
            notes.Add("The game ran in a different display mode for the two measurements.");
        // With 60 windows, 1200 frames gives 20 per window, which is not flagged; 1140 frames
        // gives 19, which is flagged.
        if (FramesPerWindow(before) < MinFramesPerWindow
            || FramesPerWindow(after) < MinFramesPerWindow)
            notes.Add("The game was paused or minimised during a measurement.");

        var result = EfficacyPolicy.Evaluate(
            tweakId: "checkup.plan",
            metric: FrameTimeMetric,
            design: EfficacyDesign.Sequential,
            before: EfficacySampleSet.From(before.WindowP99FrameTimeMs),
            after: EfficacySampleSet.From(after.WindowP99FrameTimeMs),
            pairedDifferences: null,
            contamination: RunContamination.From(notes),
            options: EfficacyRunOptions.Default,
            explanationOverride: null,
            completedAtUtc: _time.GetUtcNow());

        // NotMeasured (too small) is measured work with nothing to report — its quiet
        // sentence is the whole line, no number was rendered.
        if (!result.HasReportableNumber)
        {
            return new CheckupResult(
                result.Verdict,
                BeforeOnePercentLowFps: null,
                AfterOnePercentLowFps: null,
                RelativeChange: null,
                Explanation: result.Explanation);
        }

        return new CheckupResult(
            result.Verdict,
            BeforeOnePercentLowFps: Math.Round(before.OnePercentLowFps),
            AfterOnePercentLowFps: Math.Round(after.OnePercentLowFps),
            RelativeChange: result.RelativeChange,
            Explanation: result.Explanation);
    }

    private static double FramesPerWindow(FrameCaptureSummary s) =>
        s.WindowP99FrameTimeMs.Count == 0 ? 0.0 : (double)s.Frames / s.WindowP99FrameTimeMs.Count;

    private void TrackBaseline(CheckupBaselineMode mode, FrameCaptureSummary summary) =>
        _telemetry.Track("advisor_checkup_baseline", new
        {
            mode = mode == CheckupBaselineMode.Live ? "live" : "next_game",
            outcome = summary.IsAvailable ? "captured" : "unavailable",
            reason = summary.UnavailableReason ?? "none",
        });

    private static string BottleneckName(CheckupFindingKind? kind) => kind switch
    {
        CheckupFindingKind.GpuBound => "gpu",
        CheckupFindingKind.CpuBound => "cpu",
        CheckupFindingKind.Stutter => "stutter",
        _ => "none",
    };

    private CheckupReport RequireReport() => Current
        ?? throw new InvalidOperationException("No Checkup in progress — call BeginAsync first.");

    private void Publish(CheckupReport report)
    {
        // Only the assignment is locked. Save and the event run outside the lock, so a handler can
        // call back into the coordinator without deadlocking.
        lock (_gate) _report = report;
        _store.Save(report);
        // A throwing subscriber is logged by type name only and does not undo the save or stop the
        // calling flow.
        try { ReportChanged?.Invoke(report); }
        catch (Exception ex) { _log.Line("[checkup] ReportChanged handler threw: " + ex.GetType().Name); }
    }
}
