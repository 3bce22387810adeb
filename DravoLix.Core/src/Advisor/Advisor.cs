using DravoLix.Core.Advisor.Scoring;
using DravoLix.Core.Broker;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Advisor;

/// <summary>
/// The triage Advisor (Level 6): the <i>orchestrator</i> that sits above the tweak engine. It
/// scans a set of <see cref="ITweak"/>s through their <b>existing, already-tested</b>
/// <see cref="ITweak.DetectAsync(CancellationToken)"/> implementations (no second detection model —
/// Advisor is the single triage model), then ranks + explains them deterministically and builds
/// the <see cref="Recommendation"/>s.
///
/// Apply is NEVER driven from here: a recommendation carries the underlying <see cref="ITweak"/> and
/// the caller routes it through the real <see cref="ITweakApplicator"/> (its own index path), so the
/// snapshot/rollback and elevation machinery stays intact — Advisor only detects, ranks, explains.
///
/// Design:
///  - Detection is run through the safe-block path so a single failing detector (permission,
///    WMI/CIM availability, registry type quirk) is converted to an Unknown result
///    rather than aborting the whole scan (spec §7.1, the Advisor analogue of the v1.5.2 patch).
///  - Detectors are I/O bound (registry/services/CIM): irrelevant to the UI thread,
///    so they're run on the thread pool in parallel and await completion with no spin-wait or
///    worker-thread blocking.
///  - Findings stay factual: priority ordering only, never a health/score/Security claim (spec §7.1).
/// </summary>
public sealed class Advisor : IAdvisor, IAdvisorFullScan
{
	/// <summary>
	/// Constructs with the machine-wide elevation service + broker signal the Advisor reads to flag a
	/// finding as needing elevation. Defaults preserve the 1-arg ctor (used by parameterless tests +
	/// legacy callers).
	/// </summary>
	public Advisor(
		DravoLix.Core.TweakEngine.IElevationService? elevation = null,
		DravoLix.Core.Broker.IBrokerAvailability? broker = null)
	{
		// Without an injected service, the process's own elevation state is read.
		_elevation = elevation ?? DravoLix.Core.TweakEngine.WindowsElevationService.Instance;
		// With no broker injected, the elevation flag depends only on whether this process runs
		// elevated.
		_broker = broker ?? new AlwaysUnavailableBroker();
	}

	/// <summary>
	/// Scans all supplied tweaks (via their existing detectors, safe-blocked in parallel on the thread
	/// pool) and returns the triage recommendations in priority order (most material first).
	/// </summary>
	public async Task<IReadOnlyList<Recommendation>> ScanAsync(IReadOnlyList<ITweak> tweaks, CancellationToken ct = default)
		=> (await RunFullScanAsync(tweaks, ct).ConfigureAwait(false)).Recommendations;

	/// <summary>
	/// The dual-output scan: the actionable, prioritized recommendations (same as
	/// <see cref="ScanAsync(IReadOnlyList{ITweak}, CancellationToken)"/>) PLUS the CLASSIFIED detection
	/// population, so the UI can render the verdict banner / severity badges / relocated
	/// already-secure notes without re-running a second scan and without re-deriving the buckets.
	/// A single detection sweep serves both outputs.
	/// </summary>
	public Task<AdvisorFullScanResult> ScanFullAsync(IReadOnlyList<ITweak> tweaks, CancellationToken ct = default)
		=> RunFullScanAsync(tweaks, ct);

	/// <summary>
	/// Builds the recommendation for one already-detected tweak at the given rank, with the same
	/// actionable / elevation / manual-fix classification and rationale as the full scan. Returns
	/// null when the detection is not one of the two problem states.
	/// </summary>
	public Recommendation? BuildSingleRecommendation(ITweak tweak, TweakDetectionResult detection, int rank)
	{
		ArgumentNullException.ThrowIfNull(tweak);
		ArgumentNullException.ThrowIfNull(detection);
		// Only NotApplied and PartiallyApplied are problems. Applied, Unknown or any other state
		// yields null, the same filter the full scan uses.
		if (detection.State is not (TweakState.NotApplied or TweakState.PartiallyApplied))
		{
			return null;
		}

		// A manual-fix tweak is never actionable even when it is applicable, so it can never be
		// flagged as needing elevation.
		var needsManualFix = tweak is IManualFixTweak { RequiresManualFix: true };
		var actionable = tweak is IApplicableTweak && !needsManualFix;
		// Elevation is read live here, whereas the full scan reads it once per sweep.
		var needsElevation = actionable && tweak.NeedsElevation() && !_elevation.IsElevated && !_broker.IsAvailable;
		var rationale = BuildRationale(detection, actionable, needsElevation, needsManualFix);
		return new Recommendation(rank, tweak, rationale, detection, needsElevation);
	}

	/// <summary>
	/// Shared scan: runs every detector safe-blocked (parallel on the thread pool), classifies the
	/// population into a severity-tagged ranked list (both statesets), and projects the actionable
	/// subset into the rationale-carrying <see cref="Recommendation"/> records. One sweep, two outputs.
	/// </summary>
	private async Task<AdvisorFullScanResult> RunFullScanAsync(IReadOnlyList<ITweak> tweaks, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(tweaks);
		if (tweaks.Count == 0)
		{
			// Empty input returns two empty outputs without reading the elevation service.
			return new AdvisorFullScanResult(Array.Empty<Recommendation>(), Array.Empty<ScoredDetection>());
		}

		// Run every detector on the thread pool, safe-blocked (parallel). The pool path keeps the
		// dispatcher thread clear through detection (no UI↔pool blocking coupling).
		// Safe-blocked, so no detector exception can abort the scan.
		var results = await Task.WhenAll(tweaks.Select(t => Task.Run(() => SafeDetectAsync(t, ct), ct))).ConfigureAwait(false);

		// Read once after every detector finishes, so all recommendations from this scan see the
		// same elevation state.
		var elevated = _elevation.IsElevated;

		// Step 3 (order matters): actionable = not-yet-found AND currently-applicable. Live only — no
		// persistence (the recommendation carries the tweak live for apply routing).
		var classified = results
			.Where(d => d.Item2.State is TweakState.NotApplied or TweakState.PartiallyApplied)
			.Select(d =>
			{
				// Must match the rule in BuildSingleRecommendation so both paths classify a tweak
				// alike.
				var actionable = d.Item1 is IApplicableTweak && d.Item1 is not IManualFixTweak { RequiresManualFix: true };
				return (Tweak: d.Item1, Result: d.Item2, IsActionable: actionable);
			})
			.OrderByDescending(c => StateDistance(c.Result.State))
			.ThenByDescending(c => RiskPriority(c.Tweak.Risk))
			.ThenByDescending(c => c.IsActionable)
			.ToList();

		// The recommendation projection (one recommendation per problem).
		var recommendations = new List<Recommendation>(classified.Count);
		// Sort order is NotApplied before PartiallyApplied, then Safe, Moderate, Advanced, then
		// actionable before report-only. LINQ ordering is stable, so full ties keep input order.
		// The loop index becomes the rank, with 0 the most material.
		for (var i = 0; i < classified.Count; i++)
		{
			var c = classified[i];
			// Flagged only when applying would actually need rights: an actionable tweak that
			// needs elevation, while the process is not elevated and no broker is available.
			var needsElevation = c.IsActionable && c.Tweak.NeedsElevation() && !elevated && !_broker.IsAvailable;
			var needsManualFix = c.Tweak is IManualFixTweak { RequiresManualFix: true };
			var rationale = BuildRationale(c.Result, c.IsActionable, needsElevation, needsManualFix);
			recommendations.Add(new Recommendation(i, c.Tweak, rationale, c.Result, needsElevation));
		}

		// The classified population: EVERY detection result, with its severity axis.
		var scored = new ScoredDetection[results.Length];
		// Task.WhenAll keeps input order, so this holds one entry per tweak in the caller's order.
		// That includes Unknown and already-applied results that produced no recommendation.
		for (var i = 0; i < results.Length; i++)
		{
			scored[i] = new ScoredDetection(results[i].Item1, results[i].Item2);
		}

		return new AdvisorFullScanResult(recommendations, scored);
	}

	/// <summary>
	/// Runs one detector through the exception-safe block. A per-tweak detect failure (permission,
	/// CIM/WMI unavailability, registry quirk) must NOT abort the whole Advisor scan: it is surfaced
	/// as an <see cref="TweakState.Unknown"/> result (which the filter then skips) and the scan
	/// carries on to the next detector (spec §7.1).
	/// </summary>
	private static async Task<(ITweak Tweak, TweakDetectionResult Result)> SafeDetectAsync(
		ITweak tweak,
		CancellationToken ct)
	{
		try
		{
			var result = await tweak.DetectAsync(ct).ConfigureAwait(false);
			return (tweak, result);
		}
		catch (OperationCanceledException)
		{
			// Cancellation propagates and ends the whole scan instead of being recorded as an
			// Unknown result.
			throw;
		}
		catch (Exception ex)
		{
			// Unknown drops out of the recommendations at the state filter but still appears in
			// the scored population.
			return (
				tweak,
				new TweakDetectionResult(
					TweakState.Unknown,
					$"Detection for '{tweak.Name}' failed unexpectedly and was skipped: {ex.Message}",
					DateTimeOffset.UtcNow));
		}
	}

	/// <summary>
	/// Tier-1 (most distant from the healthy target) = NotApplied; Tier-2 = PartiallyApplied. These
	/// are the two problem states the Advisor surfaces; everything else is skipped from the triage list.
	/// </summary>
	private static int StateDistance(TweakState state) => state switch
	{
		TweakState.NotApplied => 2,
		TweakState.PartiallyApplied => 1,
		_ => 0
	};

	/// <summary>
	/// Unrecognized risk values rank with Advanced, the lowest.
	/// </summary>
	private static int RiskPriority(TweakRisk risk) => risk switch
	{
		TweakRisk.Safe => 2,
		TweakRisk.Moderate => 1,
		TweakRisk.Advanced => 0,
		_ => 0
	};

	private static string BuildRationale(TweakDetectionResult result, bool isActionable, bool requiresElevation, bool needsManualFix = false)
	{
		// The manual-fix text takes precedence. Manual-fix tweaks are never actionable, so the
		// elevation text never pairs with it.
		var detail = needsManualFix
			? "Windows protects this setting from other apps — turn it off in Windows Settings."
			: isActionable
				? requiresElevation
					? "Applying this needs administrator rights — DravoLix is running non-elevated, so restart it elevated (or let Windows prompt) before applying."
					: "Apply this from the list below."
				: "This is a report-only finding — the fix happens outside DravoLix (BIOS, a vendor tool, or Windows Setup); the article covers the steps.";

		// Summary and detail are joined by one space, e.g. "A." and "B." give "A. B.".
		return result.Summary + " " + detail;
	}

	private readonly IElevationService _elevation;
	private readonly IBrokerAvailability _broker;

	/// <summary>Fallback availability when none is injected — always unavailable (safe surface).</summary>
	private sealed class AlwaysUnavailableBroker : IBrokerAvailability
	{
		public bool IsAvailable => false;
	}
}
