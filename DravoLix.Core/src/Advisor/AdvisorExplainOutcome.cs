namespace DravoLix.Core.Advisor;

/// <summary>
/// Result of <see cref="IAdvisorExplainClient.ExplainAsync"/>: either a successful explanation
/// (<see cref="Status"/> is <see cref="AdvisorExplainStatus.Success"/> and
/// <see cref="Response"/> is non-null) or a failure with no response. This decouples
/// the typed-response logic from the UI so tests can exercise it with a fake
/// <see cref="IAdvisorExplainClient"/>.
/// </summary>
public sealed record AdvisorExplainOutcome(
	AdvisorExplainStatus Status,
	AdvisorExplainResponse? Response)
{
	/// <summary>Preconstructed unavailable failure outcome (no response body).</summary>
	public static AdvisorExplainOutcome Unavailable { get; } =
		new(AdvisorExplainStatus.Unavailable, null);

	/// <summary>Helper for a successful outcome with a response payload.</summary>
	public static AdvisorExplainOutcome Succeeded(AdvisorExplainResponse response) =>
		new(AdvisorExplainStatus.Success, response);
}

/// <summary>
/// Transport status of an <see cref="AdvisorExplainOutcome"/>. Mirrors
/// <see cref="IntegrationDirectoryFetchStatus"/>'s shape for consistency.
/// </summary>
public enum AdvisorExplainStatus
{
	/// <summary>HTTP 200 with a parseable <see cref="AdvisorExplainResponse"/>.</summary>
	Success,

	/// <summary>Network failure, non-200, timeout, or malformed body — no response available.</summary>
	Unavailable,
}
