using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Resolves a catalog game to its FEED slug — the key under which the feed publishes
/// that same game's advisory/guide tips. The client uses this to map a CatalogGame to
/// the feed's `games` keys when deciding which items fit this machine.
///
/// A pure static: same object in → same slug out, no I/O, no clock.
/// </summary>
public static class GameSlugMatcher
{
    /// <summary>
    /// Catalog game → its slug in the supplied feed's `games`. Per-field cascade, first hit:
    ///   1. KnownId               — the feed game's knownId == catalog KnownId (OrdinalIgnoreCase).
    ///   2. SteamAppId            — a feed game's steamAppId == this catalog game's app id.
    ///   3. Exe                   — the feed game's exe array contains ExeName (OrdinalIgnoreCase).
    ///   4. DisplayName slug      — slugify(DisplayName) == a feed slug.
    ///   5. KnownId as a slug     — the feed slug equal to KnownId, else KnownId itself.
    ///   6. DisplayName slug      — returned as is, unless the feed has a `&lt;that&gt;-&lt;something&gt;`
    ///                              slug, in which case null (no guessing between editions).
    ///
    /// Feed slugs are not Normalize(name): "cs2", "dota2", "csgo" have no space in the
    /// catalog name; "sea-of-thieves", "spider-man-remastered", "forza-horizon-5" do.
    ///
    /// Null when nothing resolved and either the name normalized to nothing or the
    /// feed holds a prefixed variant of it.
    /// </summary>
    public static string? SlugFor(
        CatalogGame game,
        int? steamAppId,
        IReadOnlyList<FeedGame> games)
    {
        // A null feed list only turns steps 1–4 into misses; steps 5 and 6 can still return a slug
        // the feed lacks.
        games ??= Array.Empty<FeedGame>();

        // 1. KnownId is king — when the feed carries a game with that id.
        var knownId = string.IsNullOrWhiteSpace(game.KnownId) ? null : game.KnownId.Trim();
        if (knownId is not null)
        {
            // First matching feed game wins; duplicate KnownIds in the feed are not detected.
            var byKnownId = games.FirstOrDefault(g => string.Equals(g.KnownId, knownId, StringComparison.OrdinalIgnoreCase));
            if (byKnownId is not null) return byKnownId.Slug;
        }

        // 2. Steam app id — the strongest stable key the scan records.
        if (steamAppId is int appId)
        {
            // Steam app id is only tried when the scan recorded one for this exe.
            var bySteamAppId = games.FirstOrDefault(g => g.SteamAppId == appId);
            if (bySteamAppId is not null) return bySteamAppId.Slug;
        }

        // 3. Exe — every entry of a feed game's exe array is trimmed then compared
        //    OrdinalIgnoreCase (the client reads any cached feed, not just a pristine one).
        if (!string.IsNullOrWhiteSpace(game.ExeName))
        {
            var exe = game.ExeName.Trim();
            var byExe = games.FirstOrDefault(g =>
                (g.Exe ?? Array.Empty<string>()).Any(e => string.Equals(e?.Trim(), exe, StringComparison.OrdinalIgnoreCase)));
            if (byExe is not null) return byExe.Slug;
        }

        // 4. Normalize(DisplayName): lowercase, non-[a-z0-9] runs → single hyphen,
        //    trimmed. Exact slug only.
        var nameSlug = Slugify(game.DisplayName);
        if (nameSlug is not null)
        {
            var bySlug = games.FirstOrDefault(g => string.Equals(g.Slug, nameSlug, StringComparison.OrdinalIgnoreCase));
            if (bySlug is not null) return bySlug.Slug;
        }

        // 5. KnownId, kept as a slug: the feed's own spelling when it has one, else the id.
        if (knownId is not null)
        {
            var byKnownIdAsSlug = games.FirstOrDefault(g => string.Equals(g.Slug, knownId, StringComparison.OrdinalIgnoreCase));
            // Returns a slug even when the feed has no such game; MatchedSlugs then finds no feed
            // item naming it unless one does.
            return byKnownIdAsSlug?.Slug ?? knownId;
        }

        if (nameSlug is null) return null;

        // 6. The name slug itself — unless the feed holds prefixed variants of it
        //    (an edition or sub-title), where picking one would be a guess.
        var prefix = nameSlug + "-";
        // Example: "forza-horizon" with the feed holding "forza-horizon-5" returns null rather
        // than pick an edition.
        var hasPrefixed = games.Any(g => g.Slug is not null && g.Slug.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return hasPrefixed ? null : nameSlug;
    }

    /// <summary>The shared catalog/feed mapping (lowercase, [a-z0-9] runs hyphen-joined);
    /// null when asked for nothing.</summary>
    internal static string? Slugify(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var sb = new System.Text.StringBuilder(name.Length);
        var pendingHyphen = false;
        foreach (var raw in name)
        {
            var c = char.ToLowerInvariant(raw);
            // Letters are kept only in ASCII a–z; accented and other-script letters act as
            // separators and may leave nothing, giving null.
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                // The length check drops leading separators; trailing ones never append because
                // nothing follows them.
                if (pendingHyphen && sb.Length > 0) sb.Append('-');
                pendingHyphen = false;
                sb.Append(c);
            }
            else
            {
                pendingHyphen = true; // collapse any run of separators into one
            }
        }

        return sb.Length == 0 ? null : sb.ToString();
    }

}
