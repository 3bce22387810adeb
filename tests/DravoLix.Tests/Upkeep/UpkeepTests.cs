/*
 * Tests upkeep against temporary files: the change detector compares machine readings with a
 * stored baseline, and the coordinator merges detected changes, watchdog drift and a news feed
 * into attention and per-game lists, keeping dismissals across instances. Each Detector() call
 * builds a new state store over the same directory, which is how a test acts out a later process
 * run. The manual clock lets a test move time forward between runs.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Sessions;
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Upkeep;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Watchdog;
using static DravoLix.Tests.Upkeep.Games;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Upkeep;

public sealed class UpkeepTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly TempPaths _paths = new();
    private readonly FakeMachine _machine = new();
    private readonly ManualClock _time = new(new DateTimeOffset(2026, 3, 12, 18, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// The single game has no known id and was last played a few days before the clock's starting
    /// time.
    /// </summary>
    private readonly IGameCatalog _catalog = Stub<IGameCatalog>.With(
        ("GetGames", _ => new[] { Game("cs2.exe", "Counter-Strike 2", new DateTimeOffset(2026, 3, 9, 20, 0, 0, TimeSpan.Zero)) }));

    public void Dispose() => _paths.Dispose();

    private MachineChangeDetector Detector() => new(
        _machine, _machine, _machine, _catalog, new MachineStateStore(_paths, new NullLog()), new NullLog(), _time);

    /// <summary>
    /// Only the version varies, so a change in it shows up as a game update.
    /// </summary>
    private static GameVersionState Cs2(string version) => new("cs2.exe", null!, "steam", 730, version, "steam_buildid");

    [Fact]
    public async Task ChangedBuildDriverAndGameAreFoundAgainstTheStoredState()
    {
        _machine.Games = new[] { Cs2("100") };
        Assert.Empty(await Detector().DetectAsync(CancellationToken.None));   // first run: a baseline only

        // A new process (new store instance over the same file) sees what changed since.
        _machine.Build = new WindowsBuild("26100", 1150, "24H2");
        _machine.Gpus = new[] { new GpuDriverState("nvidia", "RTX 4070", "32.0.15.6094", "560.94") };
        _machine.Games = new[] { Cs2("101") };
        _time.Now = _time.Now.AddDays(1);
        // With the clock a day later and all three readers changed, one change is reported per
        // source, in build, driver, game order.
        var changes = await Detector().DetectAsync(CancellationToken.None);

        // The Windows side joins the first two build fields with a dot, and the driver side shows
        // the last driver field rather than the longer version string.
        Assert.Equal(
            new[] { "WindowsUpdated 26100.1000>26100.1150", "GpuDriverChanged 551.86>560.94", "GameUpdated 100>101" },
            changes.Select(c => $"{c.Kind} {c.From}>{c.To}"));

        // A read that fails or finds nothing keeps the last state: never "everything changed".
        _machine.GpuReadThrows = true;
        // An all-null build counts as a read that found nothing, alongside the throwing GPU
        // reader.
        _machine.Build = new WindowsBuild(null, null, null);
        Assert.Empty(await Detector().DetectAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RefreshTurnsChangesAndTheFeedIntoNewsAndRemembersADismissal()
    {
        var settings = new JsonSettingsStore(Path.Combine(_paths.DataDirectory, "settings.json"));
        var watchdog = new FakeWatchdog();
        watchdog.Outstanding.Add(new WatchdogDriftRecord("game-mode", _time.Now.AddHours(-2), null, 1));
        var http = new FakeHttp { Get = _ => FakeHttp.Ok(FeedTests.Feed) };

        // A local function, so the restart below can build a coordinator over the same detector,
        // settings file and watchdog; interfaces not configured here answer defaults through Stub.
        UpkeepCoordinator Coordinator(MachineChangeDetector detector) => new(
            detector, new UpkeepLog(_paths, new NullLog()), new FeedClient(http, _paths, new NullLog()), _catalog,
            Stub<IGameSessionHistoryStore>.With(), watchdog, Stub<ILicenseService>.With(), settings,
            Stub<ITweakCatalog>.With(), new NullTelemetry(), new NullLog(), _time);

        var detector = Detector();
        var upkeep = Coordinator(detector);
        await upkeep.RefreshAsync("manual", CancellationToken.None);

        var state = upkeep.Current;
        // The watchdog's outstanding drift comes first, under a prefixed id, ahead of the feed
        // advisory.
        Assert.Equal(new[] { "drift:game-mode", "adv-nv" }, state.NeedsAttention.Select(i => i.Id));
        Assert.Equal(new[] { "guide-cs2", "adv-amd", "guide-fresh", "rel" }, state.ForYourGames.Select(i => i.Id));
        var advisory = state.NeedsAttention[1];
        Assert.Equal(("https://guides.example/551", "dravolix://job/stutter?game=cs2"), (advisory.GuideUrl, advisory.JobLink));
        Assert.Equal(6, state.UnreadCount);
        Assert.True(upkeep.FeedAlertsEnabled);

        upkeep.MarkSeen();
        Assert.Equal(0, upkeep.Current.UnreadCount);

        // Besides hiding the item, notRelevant writes a log entry whose detail is checked at the
        // end of this test.
        upkeep.Dismiss("adv-nv", notRelevant: true);
        Assert.DoesNotContain(upkeep.Current.NeedsAttention, i => i.Id == "adv-nv");

        // The next run (same settings file, a feed that fails: the cached copy) still hides it.
        http.Get = _ => HttpTransportResponse.Failure(0);
        // A fresh coordinator holds no in-memory state, so the hidden advisory and zero unread
        // count can only come from what the first one saved.
        var restarted = Coordinator(detector);
        await restarted.RefreshAsync("startup", CancellationToken.None);
        Assert.Equal(new[] { "drift:game-mode" }, restarted.Current.NeedsAttention.Select(i => i.Id));
        Assert.Equal(0, restarted.Current.UnreadCount);
        Assert.Contains(new UpkeepLog(_paths, new NullLog()).Load(),
            e => e.Kind == UpkeepEntryKind.AdvisoryActed && e.Subject == "adv-nv" && e.Detail == "not_relevant");
    }

    [Fact]
    public async Task NewsForAKnownGameIsMatchedOnlyOnceThisPcShowsASignOfIt()
    {
        // Known to the catalog but with no exe path and no play time, so nothing on this PC shows
        // a sign of the game yet.
        var valorant = new CatalogGame("VALORANT-Win64-Shipping.exe", "VALORANT", "valorant", GameSourceKind.Known, null, null, false, false);
        // The lambda captures the valorant variable, not its value, so reassigning it below
        // changes what the next GetGames call returns.
        var catalog = Stub<IGameCatalog>.With(("GetGames", _ => new[] { valorant }));
        var http = new FakeHttp { Get = _ => FakeHttp.Ok("""
            { "feedVersion": 1, "games": [ { "slug": "valorant", "name": "VALORANT" } ],
              "items": [ { "id": "guide-val", "type": "guide", "title": "VALORANT tips", "games": ["valorant"] } ] }
            """) };
        var upkeep = new UpkeepCoordinator(
            Detector(), new UpkeepLog(_paths, new NullLog()), new FeedClient(http, _paths, new NullLog()), catalog,
            Stub<IGameSessionHistoryStore>.With(), new FakeWatchdog(), Stub<ILicenseService>.With(),
            new JsonSettingsStore(Path.Combine(_paths.DataDirectory, "settings.json")),
            Stub<ITweakCatalog>.With(), new NullTelemetry(), new NullLog(), _time);

        await upkeep.RefreshAsync("manual", CancellationToken.None);
        Assert.Empty(upkeep.Current.ForYourGames);   // listed by the catalog, never installed or played

        // Giving the game an exe path is the sign that makes the feed item match, and the reason
        // text then names the installation.
        valorant = valorant with { ExePath = @"C:\Games\VALORANT-Win64-Shipping.exe" };
        await upkeep.RefreshAsync("manual", CancellationToken.None);
        var item = Assert.Single(upkeep.Current.ForYourGames);
        Assert.Equal(("guide-val", "You have VALORANT installed."), (item.Id, item.Why));
    }
}
