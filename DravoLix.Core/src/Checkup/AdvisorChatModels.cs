using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

// JSON wire contract for the Advisor chat Worker. Every property is camelCase
// and nullable where the Worker allows null; floats the Worker declares as
// integers (score, schemaVersion, cap, tier) are plain ints.
public sealed record AdvisorChatRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("anonId")] string AnonId,
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("report")] ChatReportDto Report,
    [property: JsonPropertyName("messages")] IReadOnlyList<ChatMessage> Messages);

public sealed record ChatLink(
    [property: JsonPropertyName("retailer")] string Retailer,
    [property: JsonPropertyName("url")] string Url);

/// <summary>
/// A product card: ClassId names the upgrade class, and Links may hold several retailers for the
/// same card.
/// </summary>
public sealed record ChatCard(
    [property: JsonPropertyName("classId")] string ClassId,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("links")] IReadOnlyList<ChatLink> Links);

/// <summary>
/// Reply shape from the Worker; Fallback and Tier come back with every reply and are read as given,
/// never derived on this side.
/// </summary>
public sealed record AdvisorChatResponse(
    [property: JsonPropertyName("reply")] string Reply,
    [property: JsonPropertyName("cards")] IReadOnlyList<ChatCard> Cards,
    [property: JsonPropertyName("actions")] IReadOnlyList<string> Actions,
    [property: JsonPropertyName("followups")] IReadOnlyList<string> Followups,
    [property: JsonPropertyName("disclosure")] string Disclosure,
    [property: JsonPropertyName("fallback")] bool Fallback,
    [property: JsonPropertyName("tier")] string Tier);

/// <summary>
/// Status says why Response is null: the two shared failure outcomes never carry a reply, so only
/// other statuses can hold one.
/// </summary>
public sealed record AdvisorChatOutcome(
    AdvisorChatStatus Status,
    AdvisorChatResponse? Response)
{
    // Singletons — the shapes never vary.
    public static AdvisorChatOutcome Unavailable { get; } = new(AdvisorChatStatus.Unavailable, null);
    public static AdvisorChatOutcome Quota { get; } = new(AdvisorChatStatus.QuotaReached, null);
}
