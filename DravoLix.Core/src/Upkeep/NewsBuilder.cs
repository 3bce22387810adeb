using System.Security.Cryptography;
using System.Text;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Turns one refresh pass's inputs — the matched feed, the settings still reset, the games that got
/// worse — into the <see cref="UpkeepState"/> the News page, the Home line and the rail badge show.
/// Pure: no I/O, no clock of its own.
/// </summary>
public static class NewsBuilder
{
    /// <summary>Items that need the user: reset settings, games that got worse, matched advisories.</summary>
    public const string AttentionSection = "attention";

    /// <summary>Guides for games this PC owns.</summary>
    public const string GamesSection = "games";

    /// <summary>The broad bucket: advisories without the badge, untargeted guides, release notes.</summary>
    public const string GeneralSection = "general";

    public static UpkeepState Build(
        IReadOnlyList<MatchedItem> matches,
        IReadOnlyList<(string TweakId, string Name)> drift,
        IReadOnlyList<(GameImpact Impact, string Description)> worse,
        UpkeepReport month,
        bool isPro,
        ISet<string> dismissed,
        ISet<string> seen,
        DateTimeOffset now)
    {
        var attention = new List<NewsItem>();
        var games = new List<NewsItem>();
        var general = new List<NewsItem>();

        // Settings Windows turned off again come first: they are this PC's own problem.
        foreach (var (tweakId, name) in drift ?? Array.Empty<(string, string)>())
        {
            attention.Add(new NewsItem(
                "drift:" + tweakId,
                AttentionSection,
                "drift",
                "warning",
                $"{name} was reset",
                isPro
                    ? "Windows turned this setting off again and it is still off. Open DravoLix to fix it."
                    : "Windows turned this setting off again and it is still off. Pro puts these back automatically.",
                null,
                false,
                null,
                null));
        }

        // Measured verdicts are Pro's, as in the monthly report.
        if (isPro)
        {
            foreach (var (impact, description) in worse ?? Array.Empty<(GameImpact, string)>())
            {
                attention.Add(new NewsItem(
                    "impact:" + impact.ExeName.ToLowerInvariant() + ":" + ShortHash(description),
                    AttentionSection,
                    "impact",
                    "warning",
                    $"{StripExe(impact.ExeName)} runs worse since an update",
                    description,
                    null,
                    false,
                    null,
                    null));
            }
        }

        // Feed items keep the matcher's (feed) order inside each bucket.
        foreach (var match in matches ?? Array.Empty<MatchedItem>())
        {
            var item = match.Item;
            var section = item.Type switch
            {
                "advisory" when match.Matched => AttentionSection,
                "guide" when match.Matched && match.GameSlugs.Count > 0 => GamesSection,
                _ => GeneralSection,
            };
            var news = new NewsItem(
                item.Id,
                section,
                item.Type,
                item.Severity,
                item.Title,
                item.Summary,
                match.Why,
                match.Matched,
                GuideUrl(item),
                JobLink(item));
            (section == AttentionSection ? attention : section == GamesSection ? games : general).Add(news);
        }

        var needsAttention = attention.Where(i => !dismissed.Contains(i.Id)).ToList();
        // The games bucket leads the rest of the news; the broad bucket follows it.
        var forYourGames = games.Concat(general).Where(i => !dismissed.Contains(i.Id)).ToList();
        var unread = needsAttention.Concat(forYourGames).Count(i => !seen.Contains(i.Id));

        return new UpkeepState(needsAttention, forYourGames, month ?? UpkeepState.Empty.Month, unread);
    }

    /// <summary>The first "guide" action's link, else the item's own url.</summary>
    private static string? GuideUrl(FeedItem item)
    {
        var action = (item.Actions ?? Array.Empty<FeedAction>())
            .FirstOrDefault(a => a.Type == "guide" && !string.IsNullOrWhiteSpace(a.Url));
        return action?.Url ?? (string.IsNullOrWhiteSpace(item.Url) ? null : item.Url);
    }

    /// <summary>A "job" action as the app's own deep link, e.g. <c>dravolix://job/stutter?game=cs2</c>.</summary>
    private static string? JobLink(FeedItem item)
    {
        var action = (item.Actions ?? Array.Empty<FeedAction>())
            .FirstOrDefault(a => a.Type == "job" && !string.IsNullOrWhiteSpace(a.Job));
        if (action is null) return null;
        var link = "dravolix://job/" + Uri.EscapeDataString(action.Job!.Trim());
        return string.IsNullOrWhiteSpace(action.Game) ? link : link + "?game=" + Uri.EscapeDataString(action.Game.Trim());
    }

    /// <summary>
    /// A verdict's id must stay the same across passes so a dismissal sticks, and change when a
    /// later update gives a new verdict; the sentence names both the game and the change.
    /// </summary>
    private static string ShortHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)))[..12].ToLowerInvariant();

    private static string StripExe(string exe) =>
        exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
}
