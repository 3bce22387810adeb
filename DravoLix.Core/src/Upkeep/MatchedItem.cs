using System.Collections.Generic;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// One feed item, whether it matched this machine, the reason, and the game slugs involved.
/// </summary>
public sealed record MatchedItem(
    FeedItem Item,
    bool Matched,
    string Why,
    IReadOnlyList<string> GameSlugs);
