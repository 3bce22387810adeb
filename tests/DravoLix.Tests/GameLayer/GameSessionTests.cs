/*
 * Checks that GameSessionTracker writes a finished play session to FileGameSessionHistoryStore
 * only when it lasts long enough. Detection and the tracker share one ManualClock, so the session
 * length is exactly the time the test adds between the start poll and the exit poll. After
 * FlushAsync the history is read back through a new store over the same paths. The SessionEnded
 * event must match what was written.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Sessions;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.GameLayer;

public sealed class GameSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-sessions-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(30, true)]
    [InlineData(1, false)]   // under the minimum session length: not a play session
    public async Task A_finished_session_is_written_to_the_history_store(int minutes, bool written)
    {
        // Both detection and the tracker read this clock, so the start and end timestamps are set
        // by hand.
        var clock = new ManualClock(new DateTimeOffset(2026, 5, 1, 20, 0, 0, TimeSpan.Zero));
        var processes = new FakeProcesses();
        var detection = new ProcessGameDetectionService(processes, time: clock);
        var paths = new TempAppPaths(_dir);
        var tracker = new GameSessionTracker(new GameWatchList(detection), new MemoryProfiles(),
            new FileGameSessionHistoryStore(paths, new ListLog()), new TweakCatalog(),
            new JsonSettingsStore(Path.Combine(_dir, "settings.json")), new FakeLicense(), new NullTelemetry(),
            new ListLog(), time: clock);
        var ended = new List<GameSessionSummary>();
        tracker.SessionEnded += ended.Add;
        // Started before the game appears, so the start poll is tracked.
        tracker.Start();

        processes.Running = ["cs2.exe"];
        detection.Poll();
        // The timer value recorded while the game runs is carried into the stored record.
        tracker.RecordTimerApplied("cs2.exe", 0.5);
        clock.Now += TimeSpan.FromMinutes(minutes);
        processes.Running = [];
        detection.Poll();
        // Awaited before loading so the write has finished.
        await tracker.FlushAsync();

        var history = new FileGameSessionHistoryStore(paths, new ListLog()).Load();
        if (written)
        {
            var record = Assert.Single(history);
            // A 30-minute session stores the exe, the 0.5 ms timer and a 30-minute span. The
            // display name comes from the known game list, not from the exe.
            Assert.Equal(("cs2.exe", 0.5, TimeSpan.FromMinutes(30)), (record.ExeName, record.TimerResolutionMs, record.EndedUtc - record.StartedUtc));
            Assert.Equal("Counter-Strike 2", Assert.Single(ended).DisplayName);
        }
        else
        {
            Assert.Empty(history);
            Assert.Empty(ended);
        }
    }
}
