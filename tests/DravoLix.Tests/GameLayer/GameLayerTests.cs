/*
 * Tests the game layer in memory and on disk. JsonGameProfileStore round-trips profiles and skips
 * damaged entries, and ProcessGameDetectionService raises start and exit events through
 * GameWatchList. TimerAutoModeController sets the timer when a game starts and releases it on
 * exit, and TimerModuleSettingsCodec encodes and parses timer values. Detection runs on NoTimers,
 * so each test moves it forward by calling Poll after changing FakeProcesses.Running.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Timer;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.GameLayer;

public sealed class GameLayerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-games-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Opens a new store on the same settings file each call, which is how these tests act out a
    /// restart.
    /// </summary>
    private JsonSettingsStore Settings() => new(Path.Combine(_dir, "settings.json"));

    [Fact]
    public void A_saved_profile_is_loaded_back_after_a_restart()
    {
        // Saved with one store and loaded with another, so the profiles come back from the file.
        // An empty settings map stays empty.
        new JsonGameProfileStore(Settings(), new ListLog()).Save(
        [
            new GameProfile("cs2.exe", new Dictionary<string, string> { ["timer"] = "0.5", ["stretch"] = "1280x960" }),
            new GameProfile("game.exe", new Dictionary<string, string>()),
        ]);

        var loaded = new JsonGameProfileStore(Settings(), new ListLog()).Load();

        Assert.Equal(["cs2.exe", "game.exe"], loaded.Select(p => p.ExeName));
        Assert.Equal("0.5", loaded[0].ModuleSettings["timer"]);
        Assert.Equal("1280x960", loaded[0].ModuleSettings["stretch"]);
        Assert.Empty(loaded[1].ModuleSettings);
    }

    [Fact]
    public void A_damaged_profile_entry_does_not_lose_the_others()
    {
        var settings = Settings();
        // Five entries. a.exe is whole. A numeric exe name, a numeric setting value on c.exe and a
        // bare string are damaged. b.exe has no settings and is kept. Loading keeps the two good
        // entries in order and logs one "damaged" line per bad entry, three in all.
        settings.SetString(JsonGameProfileStore.SettingKey,
            """[{"exeName":"a.exe","moduleSettings":{"timer":"0.5"}}, {"exeName":5}, {"exeName":"c.exe","moduleSettings":{"timer":1}}, "junk", {"exeName":"b.exe"}]""");
        var log = new ListLog();

        var loaded = new JsonGameProfileStore(settings, log).Load();

        Assert.Equal(["a.exe", "b.exe"], loaded.Select(p => p.ExeName));
        Assert.Equal(3, log.Lines.Count(l => l.Contains("damaged")));
    }

    [Fact]
    public void A_watched_game_that_starts_and_exits_reaches_the_watch_list_subscribers()
    {
        var processes = new FakeProcesses();
        var detection = new ProcessGameDetectionService(processes, time: new NoTimers());
        var games = new GameWatchList(detection);
        var seen = new List<string>();
        games.Detection.GameDetected += exe => seen.Add("start " + exe);
        games.Detection.GameExited += exe => seen.Add("exit " + exe);
        // The full path contributed by "a" is matched against the bare running name Game.exe, and
        // events report the file name in lowercase.
        games.Contribute("a", ["C:\\Games\\Game.exe"]);
        games.Contribute("b", ["other"]);
        games.RequestRunning("a");

        processes.Running = ["explorer.exe", "Game.exe"];
        detection.Poll();
        detection.Poll();   // still running: no second start
        processes.Running = ["explorer.exe"];
        detection.Poll();

        Assert.Equal(["start game.exe", "exit game.exe"], seen);
    }

    [Fact]
    public void A_discovered_game_outside_the_watch_list_gets_its_own_events()
    {
        var processes = new FakeProcesses();
        // Discovery reports Indie.exe, which no watch list entry names, so only the
        // discovered-game events fire and GameDetected stays silent.
        var detection = new ProcessGameDetectionService(processes, discovery: new FakeDiscovery("Indie.exe"), time: new NoTimers());
        var games = new GameWatchList(detection);
        var seen = new List<string>();
        games.Detection.GameDetected += exe => seen.Add("start " + exe);
        games.Detection.DiscoveredGameDetected += exe => seen.Add("found " + exe);
        games.Detection.DiscoveredGameExited += exe => seen.Add("gone " + exe);
        games.RequestRunning("sessions");

        processes.Running = ["Indie.exe"];
        detection.Poll();
        processes.Running = [];
        detection.Poll();

        Assert.Equal(["found indie.exe", "gone indie.exe"], seen);
    }

    /// <summary>
    /// In the locked case, only first.exe is usable while game.exe runs. The timer is then never
    /// touched, not even with the default.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Timer_auto_mode_applies_the_profile_on_start_and_restores_on_exit_unless_the_profile_is_locked(bool locked)
    {
        var processes = new FakeProcesses();
        var detection = new ProcessGameDetectionService(processes, time: new NoTimers());
        var api = new FakeTimerApi();
        var profiles = new MemoryProfiles(
            new GameProfile("first.exe", new Dictionary<string, string> { ["stretch"] = "1280x960" }),
            new GameProfile("game.exe", new Dictionary<string, string> { ["timer"] = TimerModuleSettingsCodec.Encode(0.5) }));
        // The 1d argument is the fallback in milliseconds, used when a profile's timer value does
        // not parse.
        var controller = new TimerAutoModeController(new GameWatchList(detection), profiles,
            new TimerResolutionService(api, new ListLog()), new NullTelemetry(), new ListLog(), 1d,
            profileLockPolicy: new OnlyOneUsable(locked ? "first.exe" : "game.exe"));
        var applied = new List<(string, double)>();
        controller.GameProfileApplied += (exe, ms) => applied.Add((exe, ms));
        // Enabled before the game starts, so the start poll is seen.
        controller.SetEnabled(true);

        processes.Running = ["game.exe"];
        detection.Poll();
        processes.Running = [];
        detection.Poll();

        if (locked)
        {
            Assert.Empty(api.Calls);
            Assert.Empty(applied);
        }
        else
        {
            // 0.5 ms is 5000 in 100-ns units; on exit the resolution is released with 0.
            Assert.Equal([(5000u, true), (0u, false)], api.Calls);
            Assert.Equal([("game.exe", 0.5)], applied);
        }
    }

    [Fact]
    public void Timer_auto_mode_sets_the_default_for_a_game_without_a_timer_value_and_nothing_while_off()
    {
        var processes = new FakeProcesses();
        var detection = new ProcessGameDetectionService(processes, time: new NoTimers());
        var api = new FakeTimerApi();
        // "junk" does not parse, so the 1 ms fallback applies, which is 10000 in 100-ns units.
        var controller = new TimerAutoModeController(new GameWatchList(detection),
            new MemoryProfiles(new GameProfile("game.exe", new Dictionary<string, string> { ["timer"] = "junk" })),
            new TimerResolutionService(api, new ListLog()), new NullTelemetry(), new ListLog(), 1d);

        controller.SetEnabled(true);
        processes.Running = ["game.exe"];
        detection.Poll();
        controller.SetEnabled(false);   // switching off while the game runs restores at once

        Assert.Equal([(10000u, true), (0u, false)], api.Calls);
    }

    [Fact]
    public void The_timer_codec_round_trips_in_any_culture()
    {
        // 15.625 has a fractional part, and de-DE writes decimals with a comma, so a
        // culture-dependent encode or parse would not round-trip.
        const double ms = 15.625;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.True(TimerModuleSettingsCodec.TryParse(TimerModuleSettingsCodec.Encode(ms), out var back));
            Assert.Equal(ms, back);
        }
        finally
        {
            // Restores the culture so later tests are unaffected.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Rejected values are text, zero, NaN and 16, while 15.625 round-trips in the test above.
    /// </summary>
    [Theory]
    [InlineData("fast")]
    [InlineData("0")]
    [InlineData("NaN")]
    [InlineData("16")]
    public void The_timer_codec_rejects_what_no_timer_can_be_set_to(string? value)
    {
        Assert.False(TimerModuleSettingsCodec.TryParse(value, out _));
    }
}
