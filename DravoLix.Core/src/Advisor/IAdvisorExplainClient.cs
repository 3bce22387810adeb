namespace DravoLix.Core.Advisor;

/// <summary>
/// Contract for the portal-advisor issue-explainer call (portal-advisor spec §7 — the full-issue explainer
/// behind the "Explain with AI"
/// button). Mirrors <see cref="IIntegrationDirectoryClient"/>'s shape but returns a typed
/// <see cref="AdvisorExplainOutcome"/> response model (rather than a row list) so the UI can
/// render the structured pill+sentence-list itself; tests inject a fake implementation.
/// </summary>
public interface IAdvisorExplainClient
{
	/// <summary>
	/// POST the redacted finding set to <c>POST /advisor/explain</c> and return the outcome.
	/// <paramref name="request"/> is already redacted by the caller (allow-listed client fields
	/// and findings only); this method does not redact further.
	/// </summary>
	Task<AdvisorExplainOutcome> ExplainAsync(AdvisorExplainRequest request, CancellationToken ct = default);
}
