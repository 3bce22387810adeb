/*
 * Tests the platform pieces that touch the disk or the OS. It covers the JSON settings store
 * across restarts and corrupt files, and the run journal's record of unended and crashed runs. It
 * also checks the guard on the extraction folder and the outcomes of the elevation relauncher.
 * Files go in a temporary folder removed by Dispose. The relauncher is driven by a FakeLauncher
 * that records the start or throws the exception a test sets.
 */
using System.ComponentModel;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Platform;

public sealed class PlatformTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-platform-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SettingsSurviveARestart()
    {
        var path = Path.Combine(_dir, "settings.json");
        var first = new JsonSettingsStore(path);
        // Set returns true on a successful write, and the deleted key must also be gone after
        // reloading from disk.
        Assert.True(first.SetString("license.key", "abc"));
        Assert.True(first.SetInt("timer.autoModeEnabled", 1));
        first.Delete("license.key");

        var second = new JsonSettingsStore(path);
        Assert.Null(second.GetString("license.key"));
        Assert.Equal(1, second.GetInt("timer.autoModeEnabled"));
        // A key that was never stored returns the given default.
        Assert.Equal(7, second.GetInt("missing", 7));
    }

    [Fact]
    public void DamagedSettingsFileStartsEmptyAndIsReplacedOnTheNextSave()
    {
        var path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, "{ not json");

        var store = new JsonSettingsStore(path);
        Assert.Null(store.GetString("anything"));
        // The unreadable file was read as empty, and this save replaces it with valid content that
        // a new store reads back.
        Assert.True(store.SetString("k", "v"));
        Assert.Equal("v", new JsonSettingsStore(path).GetString("k"));
    }

    [Fact]
    public void RunJournalReportsAnUnendedRunAndKeepsTheFirstEnd()
    {
        var path = RunJournal.PathIn(_dir);
        var now = DateTimeOffset.UtcNow;
        var killed = new RunJournal(path);
        // No earlier run in the journal, so Begin reports nothing.
        Assert.Null(killed.Begin("1.0.0", background: false, now));

        var next = new RunJournal(path);
        // The first journal began but never ended, so the next Begin reports that run with the end
        // reason "unrecorded".
        Assert.Equal("unrecorded", next.Begin("1.0.1", background: true, now)!.EndReason);
        next.MarkCrash(new InvalidOperationException("boom"), now);
        next.MarkEnded("exit", now);

        // Peek reads the file without beginning a run; the crash mark stays and the later exit
        // does not replace it.
        var last = RunJournal.Peek(path)!;
        Assert.Equal("crash", last.EndReason);
        Assert.Equal(typeof(InvalidOperationException).FullName, last.CrashType);
    }

    /// <summary>
    /// The first row matches despite different letter case and a trailing slash; a subfolder or an
    /// empty path does not match.
    /// </summary>
    [Theory]
    [InlineData("/data/DravoLix/runtime/", "/DATA/dravolix/runtime", true)]
    [InlineData("/data/DravoLix/runtime/sub", "/data/DravoLix/runtime", false)]
    [InlineData("", "/data/DravoLix/runtime", false)]
    public void ExtractionBaseMustBeTheProtectedRuntimeFolder(string actual, string expected, bool ok)
        => Assert.Equal(ok, MachineDataDirectoryGuard.IsExpectedExtractionBase(actual, expected));

    [Fact]
    public void RelauncherReportsEachOutcome()
    {
        var launcher = new FakeLauncher();
        Assert.Equal(RelaunchOutcome.AlreadyElevated,
            new ProcessElevationRelauncher(launcher, new FakeElevation(true), executablePath: () => "app.exe").RelaunchElevated().Outcome);
        Assert.Equal(RelaunchOutcome.Failed,
            new ProcessElevationRelauncher(launcher, new FakeElevation(false), executablePath: () => null).RelaunchElevated().Outcome);

        var started = new ProcessElevationRelauncher(launcher, new FakeElevation(false), executablePath: () => "app.exe").RelaunchElevated();
        Assert.True(started.ShouldExit);
        // The launcher got the executable path and the relauncher's restart argument.
        Assert.Equal(("app.exe", ProcessElevationRelauncher.ElevatedRestartArgument), launcher.Started);

        // Per the asserts, a Win32Exception with code 1223 maps to Declined, while code 2 maps to
        // Failed.
        launcher.Throw = new Win32Exception(1223);
        Assert.Equal(RelaunchOutcome.Declined,
            new ProcessElevationRelauncher(launcher, new FakeElevation(false), executablePath: () => "app.exe").RelaunchElevated().Outcome);
        launcher.Throw = new Win32Exception(2);
        Assert.Equal(RelaunchOutcome.Failed,
            new ProcessElevationRelauncher(launcher, new FakeElevation(false), executablePath: () => "app.exe").RelaunchElevated().Outcome);
    }

    private sealed class FakeLauncher : IProcessLauncher
    {
        /// <summary>
        /// When set, StartElevated throws this instead of recording the start.
        /// </summary>
        public Exception? Throw;
        public (string, string)? Started;

        public void StartElevated(string fileName, string arguments)
        {
            if (Throw is not null) throw Throw;
            Started = (fileName, arguments);
        }
    }
}
