namespace DravoLix.Core.Upkeep;

/// <summary>
/// The feed file as it came off the wire, reduced to the fields the client acts on.
/// This is the shape the matcher consumes.
/// </summary>
public sealed record FeedDocument(
    int FeedVersion,
    DateTimeOffset GeneratedUtc,
    bool AlertsEnabled,
    IReadOnlyList<FeedItem> Items,
    IReadOnlyList<FeedGame> Games);
