/*
 * Tests the upkeep feed: parsing the JSON feed and refusing bad ones, and matching its items to a
 * machine context of played games, GPU vendor, driver version, OS build and a fixed clock. It also
 * covers resolving catalog games to feed slugs and comparing dotted versions as numbers. One
 * sample feed, with valid, expired, keyless and unknown-type items, is shared by the parse, match
 * and slug tests.
 */
using DravoLix.Core.Upkeep;
using static DravoLix.Tests.Upkeep.Games;

namespace DravoLix.Tests.Upkeep;

public sealed class FeedTests
{
    /// <summary>
    /// A fixed clock keeps matching deterministic. Three days before it is a Monday, the day named
    /// in the expected reason text.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 12, 18, 0, 0, TimeSpan.Zero); // a Thursday

    /// <summary>
    /// The sample has an unknown top-level field, an exe name with spaces and upper case, and ten
    /// items, one of them without an id.
    /// </summary>
    internal const string Feed = """
    {
      "feedVersion": 1, "generatedUtc": "2026-03-10T00:00:00Z", "alertsEnabled": true, "unknownField": 5,
      "games": [
        { "slug": "cs2", "name": "Counter-Strike 2", "exe": [" CS2.exe "], "steamAppId": 730 },
        { "slug": "forza-horizon-5", "name": "Forza Horizon 5", "exe": ["ForzaHorizon5.exe"] }
      ],
      "items": [
        { "id": "adv-nv", "type": "advisory", "severity": "critical", "title": "Stutter on 551 drivers", "summary": "Roll back.",
          "match": { "gpuVendor": "NVIDIA", "driver": { "min": "551.23", "max": "551.100" }, "games": ["cs2"] },
          "actions": [ { "type": "guide", "url": "https://guides.example/551" }, { "type": "job", "job": "stutter", "game": "cs2" } ] },
        { "id": "adv-amd", "type": "advisory", "title": "AMD only", "match": { "gpuVendor": "amd" } },
        { "id": "guide-cs2", "type": "guide", "title": "Tips for CS2", "games": ["cs2"] },
        { "id": "guide-fresh", "type": "guide", "title": "Fresh tips", "publishedUtc": "2026-03-01T00:00:00Z" },
        { "id": "guide-stale", "type": "guide", "title": "Old tips", "publishedUtc": "2026-01-01T00:00:00Z" },
        { "id": "guide-fh", "type": "guide", "title": "Forza tips", "games": ["forza-horizon-5"] },
        { "id": "rel", "type": "release", "title": "DravoLix 2.1", "version": "2.1.0" },
        { "id": "gone", "type": "advisory", "title": "Expired", "expiresUtc": "2026-03-01" },
        { "type": "advisory", "title": "No id" },
        { "id": "odd", "type": "poll", "title": "Unknown type" }
      ]
    }
    """;

    [Fact]
    public void FeedIsParsedAndMatchedToThisMachineAndItsGames()
    {
        Assert.Equal("ok", FeedParser.TryParse(Feed, out var feed));
        Assert.Equal(9, feed.Items.Count);   // the unkeyed item is skipped
        Assert.True(feed.AlertsEnabled);

        // The vendor is given in lower case while the feed's match uses upper case. The advisory
        // still matches, so the vendor comparison ignores case.
        var ctx = new MachineContext(
            new[] { Game("cs2.exe", "Counter-Strike 2", Now.AddDays(-3)) },
            Array.Empty<GameVersionState>(), "nvidia", "551.86", "26100.1000", Now);
        var matched = FeedMatcher.Match(feed, ctx).ToDictionary(m => m.Item.Id);

        // Four items are left out of the result: the dated guide older than the fresh one, the
        // guide for a game not on this machine, the item already expired, and the item of an
        // unknown type. Items that are kept can still be unmatched, as the second advisory and the
        // fresh guide show.
        Assert.Equal(new[] { "adv-nv", "adv-amd", "guide-cs2", "guide-fresh", "rel" }, matched.Keys);
        var nv = matched["adv-nv"];
        Assert.True(nv.Matched);
        Assert.Equal(new[] { "cs2" }, nv.GameSlugs);
        // Driver 551.86 lies inside the range because the parts compare as numbers: 86 is above 23
        // and below 100.
        Assert.Equal("You have NVIDIA 551.86 and played Counter-Strike 2 on Monday.", nv.Why);
        Assert.False(matched["adv-amd"].Matched);   // a failed qualifier hides the badge, not the note
        Assert.True(matched["guide-cs2"].Matched);
        Assert.False(matched["guide-fresh"].Matched);

        // A driver outside the range (551.100 is above 551.86 as numbers, 552.1 is not) fails closed.
        var newer = FeedMatcher.Match(feed, ctx with { DriverNative = "552.1" });
        Assert.False(newer.Single(m => m.Item.Id == "adv-nv").Matched);
    }

    [Theory]
    [InlineData("""{ "feedVersion": 2, "items": [] }""", "bad_version")]
    [InlineData("""{ "feedVersion": "1", "items": [] }""", "error")]
    [InlineData("""{ "feedVersion": 1 }""", "error")]
    [InlineData("[1]", "error")]
    [InlineData("{ not json", "error")]
    public void UnreadableFeedsAreRefused(string json, string expected)
    {
        // Only a numeric version of 1 is accepted. A version of 2 gives bad_version, while a
        // string version, a missing items array, a non-object root or broken JSON give error.
        // Every refusal leaves feed null.
        Assert.Equal(expected, FeedParser.TryParse(json, out var feed));
        Assert.Null(feed);
    }

    [Theory]
    [InlineData("launcher.exe", "Counter Strike", null, 730, "cs2")]     // steam app id
    [InlineData("CS2.EXE", "Something", null, null, "cs2")]             // exe, trimmed and any case
    [InlineData("x.exe", "Forza Horizon 5", null, null, "forza-horizon-5")] // name slug
    [InlineData("x.exe", "Forza Horizon", null, null, null)]            // an edition would be a guess
    [InlineData("x.exe", "Forza Horizon", "fh-known", null, "fh-known")] // known id kept as a slug
    [InlineData("x.exe", "Hades II", null, null, "hades-ii")]
    public void CatalogGamesResolveToFeedSlugs(string exe, string name, string? knownId, int? steamAppId, string? slug)
    {
        // The sample feed is known to parse, so the result code is not checked.
        FeedParser.TryParse(Feed, out var feed);
        // Each case resolves by a different route: the numeric app id, the exe name trimmed and
        // compared without case, the display name turned into a slug, or a known id kept as the
        // slug. A name that matches no feed game still yields a slug, as the last case shows. A
        // name that is only the start of a feed game's name yields null.
        Assert.Equal(slug, GameSlugMatcher.SlugFor(Game(exe, name, null, knownId), steamAppId, feed.Games));
    }

    /// <summary>
    /// 1.0 and 1 compare equal, and 2 sorts below 10. An empty part between two dots makes the
    /// result null.
    /// </summary>
    [Theory]
    [InlineData("1.0", "1", 0)]
    [InlineData("26100.2", "26100.10", -1)]
    [InlineData("1..2", "1", null)]
    public void VersionsCompareAsNumbers(string a, string b, int? expected) =>
        Assert.Equal(expected, VersionCompare.Compare(a, b));
}
