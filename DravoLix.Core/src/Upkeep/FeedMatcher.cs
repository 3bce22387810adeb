using System.Globalization;
using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// The client's relevance filter: given the parsed feed and this machine's context,
/// decides which items FIT and says why. Pure and offline — no I/O; "now" comes from the context.
///
/// A targeted guide matches when this machine owns one of its games. An advisory
/// matches only when every present qualifier hits; a game it names that this machine
/// does not own removes "Applies to your PC", never the note.
/// </summary>
public static class FeedMatcher
{
    /// <summary>
    /// A guide that names no game, live today, is news for everyone — but it goes
    /// stale while staying live, so untargeted guides expire. 14 days is long enough for
    /// tips to have circulated and short enough that last spring's news stops shouting.
    /// An expired untargeted guide is not a match; if the operator wants it, they pin it.
    /// </summary>
    public static readonly TimeSpan UntargetedGuideMaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// A played-at in this window renders its day of the week ("You played it
    /// on Thursday"); older renders "You played it on Mar 7". Wall clock, so the day
    /// shown is what the operator's calendar shows them.
    /// </summary>
    private static readonly TimeSpan DayNameWindow = TimeSpan.FromDays(6);

    /// <summary>
    /// Returns advisories and releases always (badge or not), guides only when they fit; items keep
    /// feed order, and an unknown Type is skipped silently.
    /// </summary>
    public static IReadOnlyList<MatchedItem> Match(
        FeedDocument feed,
        MachineContext ctx,
        CultureInfo? culture = null)
    {
        // A fixed default culture keeps day and month names stable regardless of the machine's UI
        // language.
        culture ??= CultureInfo.GetCultureInfo("en-US");

        // Built once per call so every item looks games up in the same map; a null catalog or game
        // list yields an empty map and no game can match.
        var gamesBySlug = MapCatalog(feed.Games ?? Array.Empty<FeedGame>(), ctx);
        var matched = new List<MatchedItem>();

        foreach (var item in feed.Items ?? Array.Empty<FeedItem>())
        {
            // An expired item is dropped on this machine as of now, without a refetch.
            if (item.ExpiresUtc is { } expires && expires <= ctx.Now) continue;

            switch (item.Type)
            {
                case "advisory":
                    matched.Add(MatchAdvisory(item, ctx, gamesBySlug, culture));
                    break;
                case "guide":
                    // A guide that matches nothing is not shown — there is no silent
                    // bucket a helpful guide belongs in.
                    var guide = MatchGuide(item, ctx, gamesBySlug, culture);
                    if (guide is not null) matched.Add(guide);
                    break;
                case "release":
                    // Release notes are never filtered or badged and carry no game scope.
                    matched.Add(new MatchedItem(item, false, null, Array.Empty<string>()));
                    break;
            }
        }

        return matched;
    }

    /// <summary>
    /// Catalog game → its slug (the feed's `games` key), resolved ONCE for this
    /// machine via GameSlugMatcher.SlugFor. A feed slug owned by nothing here is
    /// simply absent.
    ///
    /// CatalogGame carries no Steam app id, so the Steam leg reads the matching
    /// version row the scan already wrote (ctx.Versions), joined on ExeName.
    /// No registry and no file I/O here.
    /// </summary>
    private static Dictionary<string, List<CatalogGame>> MapCatalog(
        IReadOnlyList<FeedGame> feedGames, MachineContext ctx)
    {
        var bySlug = new Dictionary<string, List<CatalogGame>>(StringComparer.OrdinalIgnoreCase);
        var versions = ctx.Versions ?? Array.Empty<GameVersionState>();

        foreach (var game in ctx.Games ?? Array.Empty<CatalogGame>())
        {
            // First version row with an app id for the same exe wins; no row means the Steam leg
            // of the cascade is skipped.
            int? steamAppId = versions
                .FirstOrDefault(v => v.SteamAppId is not null &&
                                     string.Equals(v.ExeName, game.ExeName, StringComparison.OrdinalIgnoreCase))
                ?.SteamAppId;

            var slug = GameSlugMatcher.SlugFor(game, steamAppId, feedGames);
            if (slug is null) continue;

            if (!bySlug.TryGetValue(slug, out var list))
                bySlug[slug] = list = new List<CatalogGame>();
            list.Add(game);
        }

        return bySlug;
    }

    private static MatchedItem MatchAdvisory(
        FeedItem item, MachineContext ctx,
        Dictionary<string, List<CatalogGame>> gamesBySlug,
        CultureInfo culture)
    {
        var match = item.Match;

        // item.games is a display list, not a qualifier: it lists which owned games
        // the note applies to in the UI. It can include unowned names — those are
        // removed from the displayed scope here.
        var applied = MatchedSlugs(Concat(item.Games, match?.Games), gamesBySlug);
        // Not a match, but still returned: a failed qualifier hides the badge, never the note.
        var noMatch = new MatchedItem(item, false, null, applied);

        // No qualifiers at all → the broad bucket: shown, no badge.
        if (match is null) return new MatchedItem(item, true, null, applied);

        CatalogGame? byGame = null;
        var games = match.Games;
        if (games is { Count: > 0 })
        {
            // Only the owned games named by the qualifier count; none owned fails the advisory
            // even if other qualifiers would hit.
            byGame = MostRecent(MatchedSlugs(games, gamesBySlug).SelectMany(s => gamesBySlug[s]));
            if (byGame is null) return noMatch;
        }

        var hasVendor = !string.IsNullOrWhiteSpace(match.GpuVendor);
        // A present vendor against an unknown machine vendor compares with null and fails.
        if (hasVendor &&
            !string.Equals(match.GpuVendor!.Trim(), ctx.GpuVendor?.Trim(), StringComparison.OrdinalIgnoreCase))
            return noMatch;

        var hasDriver = !string.IsNullOrWhiteSpace(match.DriverMin) || !string.IsNullOrWhiteSpace(match.DriverMax);
        // Each range is checked only when one of its bounds is set; an empty qualifier object
        // therefore matches with a null Why.
        if (hasDriver && !InRange(ctx.DriverNative, match.DriverMin, match.DriverMax)) return noMatch;

        var hasWindows = !string.IsNullOrWhiteSpace(match.WindowsMin) || !string.IsNullOrWhiteSpace(match.WindowsMax);
        if (hasWindows && !InRange(ctx.WindowsBuild, match.WindowsMin, match.WindowsMax)) return noMatch;

        // The GPU fact is shown when either the vendor or the driver was a qualifier, since both
        // describe the same card.
        var why = Why(hasVendor || hasDriver ? GpuFact(ctx.GpuVendor, ctx.DriverNative) : null,
                      byGame,
                      hasWindows ? ctx.WindowsBuild : null,
                      ctx.Now, culture);
        return new MatchedItem(item, true, why, applied);
    }

    private static MatchedItem? MatchGuide(
        FeedItem item, MachineContext ctx,
        Dictionary<string, List<CatalogGame>> gamesBySlug,
        CultureInfo culture)
    {
        var applied = MatchedSlugs(item.Games, gamesBySlug);

        // A targeted guide ("Tips for Satisfactory", games: ["satisfactory"]) leads
        // with the game itself when this PC owns it — this is what puts it in the
        // "Your games" bucket.
        if (applied.Count > 0)
        {
            // Picks one game for the sentence; with several owned, the most recently played one
            // leads.
            var byGame = MostRecent(applied.SelectMany(s => gamesBySlug[s]));
            return new MatchedItem(item, true, Why(null, byGame, null, ctx.Now, culture), applied);
        }

        // A guide that names no game is news for everyone while it is fresh
        // (UntargetedGuideMaxAge): shown in the broad bucket, no badge. A stale one, or
        // one naming only games this PC does not own, is not shown.
        var untargeted = item.Games is not { Count: > 0 };
        // A guide without PublishedUtc is never fresh, so an untargeted undated guide is dropped.
        var fresh = item.PublishedUtc is { } published && ctx.Now - published <= UntargetedGuideMaxAge;
        // Badge flag false: fresh untargeted guides go to the broad bucket.
        if (untargeted && fresh) return new MatchedItem(item, false, null, Array.Empty<string>());

        return null;
    }

    // ---------- helpers ----------

    private static IEnumerable<string> Concat(IReadOnlyList<string>? a, IReadOnlyList<string>? b)
        => (a ?? Array.Empty<string>()).Concat(b ?? Array.Empty<string>());

    /// <summary>
    /// The names in <paramref name="slugs"/> that map to >= 1 catalog game on this
    /// machine, deduplicated, in first-seen order.
    /// </summary>
    private static IReadOnlyList<string> MatchedSlugs(
        IEnumerable<string>? slugs,
        Dictionary<string, List<CatalogGame>> gamesBySlug)
        => (slugs ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s) && gamesBySlug.ContainsKey(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static CatalogGame? MostRecent(IEnumerable<CatalogGame> games)
        => games.OrderByDescending(g => g.LastPlayedUtc ?? DateTimeOffset.MinValue).FirstOrDefault();

    /// <summary>
    /// "in [min, max]", inclusive both ends. A machine value that does not parse or a
    /// bound that does not, is NOT in range — the qualifier fails closed.
    /// </summary>
    private static bool InRange(string? value, string? min, string? max)
    {
        // An unknown machine value fails any bound, even a one-sided one.
        if (string.IsNullOrWhiteSpace(value)) return false;

        if (!string.IsNullOrWhiteSpace(min)
            && VersionCompare.Compare(value, min) is not (0 or 1))
            return false;

        if (!string.IsNullOrWhiteSpace(max)
            && VersionCompare.Compare(value, max) is not (0 or -1))
            return false;

        return true;
    }

    /// <summary>The GPU identity line: "NVIDIA 537.58", "an AMD GPU", or "driver 537.58".</summary>
    private static string? GpuFact(string? vendor, string? driver)
    {
        var display = VendorDisplay(vendor);
        var hasDriver = !string.IsNullOrWhiteSpace(driver);

        // Without a vendor the driver alone is named; with neither there is no GPU fact at all.
        if (display is null) return hasDriver ? $"driver {driver!.Trim()}" : null;
        // Article is fixed to "an", which reads right for the three known vendors; other vendors
        // pass through as given.
        return hasDriver ? $"{display} {driver!.Trim()}" : $"an {display} GPU";
    }

    private static string? VendorDisplay(string? vendor)
    {
        if (string.IsNullOrWhiteSpace(vendor)) return null;
        // Unknown vendors are shown trimmed but with their original casing.
        return vendor.Trim().ToLowerInvariant() switch
        {
            "nvidia" => "NVIDIA",
            "amd" => "AMD",
            "intel" => "Intel",
            _ => vendor.Trim(),
        };
    }

    /// <summary>
    /// Assembles the sentence. It names facts ("You have NVIDIA 537.58 and played
    /// Hogwarts Legacy on Thursday. Your PC runs Windows build 26200.") — the Why label
    /// "Applies to your PC" is rendered by the client UI, not stored in the sentence.
    /// </summary>
    private static string? Why(
        string? gpuFact,
        CatalogGame? game,
        string? windowsBuild,
        DateTimeOffset now,
        CultureInfo culture)
    {
        var parts = new List<string>();
        // A blank display name falls back to ExeName.
        var gameName = game is null ? null
            : string.IsNullOrWhiteSpace(game.DisplayName) ? game.ExeName : game.DisplayName.Trim();

        if (game is not null && game.LastPlayedUtc is { } played)
        {
            var when = WhenPlayed(played, now, culture);
            parts.Add(gpuFact is null
                ? $"You played {gameName} {when}."
                : $"You have {gpuFact} and played {gameName} {when}.");
        }
        else if (game is not null)
        {
            parts.Add(gpuFact is null
                ? $"You have {gameName} installed."
                : $"You have {gpuFact} and {gameName} installed.");
        }
        else if (gpuFact is not null)
        {
            parts.Add($"You have {gpuFact}.");
        }

        // Added as its own sentence after the game/GPU sentence.
        if (!string.IsNullOrWhiteSpace(windowsBuild))
            parts.Add($"Your PC runs Windows build {windowsBuild!.Trim()}.");

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// Within <see cref="DayNameWindow"/> → the day of the week ("played on Thursday");
    /// older → the date ("played on Mar 7").
    /// </summary>
    private static string WhenPlayed(DateTimeOffset played, DateTimeOffset now, CultureInfo culture)
    {
        // The day is taken in now's offset, so the weekday matches the operator's wall clock
        // rather than the played timestamp's zone.
        var local = played.ToOffset(now.Offset);
        // Inclusive 6 days: played 6 days ago still shows a weekday, so a name never repeats
        // today's weekday from a week earlier.
        return now - played <= DayNameWindow
            ? "on " + culture.DateTimeFormat.GetDayName(local.DayOfWeek)
            : "on " + local.ToString("MMM d", culture);
    }
}
