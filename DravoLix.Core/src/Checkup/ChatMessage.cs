using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

/// <summary>Conversation turn for the "Ask your report" chat.</summary>
public sealed record ChatMessage(
    [property: JsonPropertyName("role")]    string Role,
    [property: JsonPropertyName("content")] string Content);
