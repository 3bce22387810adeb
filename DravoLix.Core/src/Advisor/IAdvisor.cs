using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Advisor;

/// <summary>
/// The triage Advisor: scans tweaks through their own detectors and returns the problems in
/// priority order. It never applies anything; callers route a recommendation's tweak through the
/// tweak engine.
/// </summary>
public interface IAdvisor
{
	/// <summary>The recommendations for <paramref name="tweaks"/>, most material first (rank 0).</summary>
	Task<IReadOnlyList<Recommendation>> ScanAsync(IReadOnlyList<ITweak> tweaks, CancellationToken ct = default);
}

/// <summary>
/// The one-sweep scan that also hands back the whole detection population, so a caller can score
/// or badge it without detecting twice.
/// </summary>
public interface IAdvisorFullScan
{
	Task<AdvisorFullScanResult> ScanFullAsync(IReadOnlyList<ITweak> tweaks, CancellationToken ct = default);
}
