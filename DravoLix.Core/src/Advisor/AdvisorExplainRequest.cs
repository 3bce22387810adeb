using System.Text.Json.Serialization;

namespace DravoLix.Core.Advisor;

/// <summary>
/// Request body POSTed to <c>POST /advisor/explain</c> (portal-advisor spec §7). Pure transport DTO
/// — serialized as-is by <see cref="AdvisorExplainClient"/>. <paramref name="Findings"/> arrive
/// already redacted by the caller.
/// </summary>
public sealed record AdvisorExplainRequest(
	[property: JsonPropertyName("findings")] IReadOnlyList<AdvisorExplainFinding> Findings,
	[property: JsonPropertyName("client")] AdvisorExplainClientInfo Client);

/// <summary>One redacted finding in the request's <c>findings[]</c> array.</summary>
public sealed record AdvisorExplainFinding(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("state")] string State,
	[property: JsonPropertyName("risk")] string Risk,
	[property: JsonPropertyName("summary")] string Summary);

/// <summary>The request's <c>client</c> block: app name + version.</summary>
public sealed record AdvisorExplainClientInfo(
	[property: JsonPropertyName("app")] string App,
	[property: JsonPropertyName("version")] string Version);
