using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Advisor;

/// <summary>
/// Both outputs of one Advisor sweep: the actionable recommendations in priority order, and every
/// detection result in the caller's tweak order (Unknown and already-applied ones included).
/// </summary>
public sealed record AdvisorFullScanResult(
	IReadOnlyList<Recommendation> Recommendations,
	IReadOnlyList<ScoredDetection> Detections);

/// <summary>One tweak of the scanned population with the state its detector reported.</summary>
public sealed record ScoredDetection(ITweak Tweak, TweakDetectionResult Result);
