using System.Text.Json.Serialization;

namespace DravoLix.Core.Advisor;

/// <summary>
/// Response body from a successful <c>POST /advisor/explain</c> call (portal-advisor spec §7):
/// a headline, a verdict, one explanatory sentence per finding, a closing line, plus the
/// <c>model</c> and <c>configVersion</c> that produced it.
/// </summary>
public sealed record AdvisorExplainResponse(
	[property: JsonPropertyName("headline")] string Headline,
	[property: JsonPropertyName("verdict")] string Verdict,
	[property: JsonPropertyName("findings")] IReadOnlyList<AdvisorExplainFindingResponse> Findings,
	[property: JsonPropertyName("closer")] string Closer,
	[property: JsonPropertyName("model")] string Model,
	[property: JsonPropertyName("configVersion")] int ConfigVersion);

/// <summary>One explained finding in the response's <c>findings[]</c> array: finding id + sentence.</summary>
public sealed record AdvisorExplainFindingResponse(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("sentence")] string Sentence);
