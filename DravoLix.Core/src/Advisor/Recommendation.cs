using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Advisor;

/// <summary>
/// One triage finding: the tweak (carried live so apply is routed through the engine), its rank
/// (0 = most material), the rationale shown to the user, the detection it came from, and whether
/// applying it needs rights this process does not have.
/// </summary>
public sealed record Recommendation(
	int Rank,
	ITweak Tweak,
	string Rationale,
	TweakDetectionResult CurrentState,
	bool RequiresElevation);
