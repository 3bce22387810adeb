/*
 * Tests the update path from check to install. It covers the rules a manifest must pass before
 * anything is downloaded, semantic version ordering, the check over a fake HTTP transport, and the
 * stager's refusal of a package whose hash does not match. It also covers the auto-update
 * coordinator's timing. The coordinator tests feed it a fixed check result and record when staging
 * and installing happen, relative to calls of a look function that reports whether a game or a job
 * is running. Small private classes at the end supply the fixed check, download, launch and
 * relaunch behaviour.
 */
using System.Security.Cryptography;
using System.Text;
using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Updates;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Upkeep;

public sealed class UpdateTests : IDisposable
{
    private const string Url = "https://downloads.updates.example/suite/DravoLix-2.0.0.msi";
    /// <summary>
    /// Uppercase hex SHA-256 of a known text, the form Convert.ToHexString returns. A download of
    /// any other text cannot match it.
    /// </summary>
    private static readonly string GoodHash = Hex(Encoding.UTF8.GetBytes("the real package"));
    private readonly TempPaths _paths = new();

    public void Dispose() => _paths.Dispose();

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Theory]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0", Url, true, "")]
    [InlineData(UpdateStatus.Failed, "2.0.0", Url, true, "check_failed")]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0-rc1", Url, true, "bad_manifest")]
    [InlineData(UpdateStatus.UpdateAvailable, "1.9.9", Url, true, "not_newer")]
    [InlineData(UpdateStatus.UpToDate, "2.0.0", Url, true, "not_newer")]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0", "http://downloads.updates.example/DravoLix-2.0.0.msi", true, "bad_manifest")]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0", "https://downloads.updates.example.evil/DravoLix-2.0.0.msi", true, "bad_manifest")]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0", "https://downloads.updates.example/DravoLix-2.0.0.exe", true, "bad_manifest")]
    [InlineData(UpdateStatus.UpdateAvailable, "2.0.0", Url, false, "bad_manifest")]
    public void ManifestIsRecheckedBeforeAnyDownload(UpdateStatus status, string version, string url, bool goodHash, string failure)
    {
        var result = new UpdateCheckResult(status, version, url, "notes", goodHash ? GoodHash : "abc123");
        // TryValidate returns true exactly when no failure is expected, and even then sets the
        // problem, to an empty string rather than null. Against current 1.9.9 the cases show the
        // rules. A Failed status gives check_failed. A prerelease version, a plain http URL, a
        // host that only begins with the expected one, an exe instead of an msi, or a short hash
        // give bad_manifest. A version equal to current, or an UpToDate status, give not_newer.
        Assert.Equal(failure == "", UpdateManifestRules.TryValidate(result, "1.9.9", out var problem));
        Assert.Equal(failure, problem);
    }

    /// <summary>
    /// Parts compare as numbers, and a release is newer than its own prerelease. Numeric prerelease
    /// identifiers also compare as numbers, and build metadata after + does not stop parsing. 1.2.0
    /// is not newer than 1.2, and an unparsable side gives false.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.0", "1.2.0-beta.2", true)]
    [InlineData("1.2.0-beta.10", "1.2.0-beta.2", true)]
    [InlineData("1.2.0-beta", "1.2.0", false)]
    [InlineData("1.2.1", "1.2.0+abc123", true)]
    [InlineData("1.x", "1.0", false)]
    [InlineData("1.0", "", false)]
    public void SemVerOrdersVersions(string candidate, string current, bool newer) =>
        Assert.Equal(newer, SemVerComparer.IsNewer(candidate, current));

    [Theory]
    [InlineData(true, 200, """{ "version": "2.0.0", "url": "u", "sha256": "h", "notes": "n" }""", UpdateStatus.UpdateAvailable)]
    [InlineData(true, 200, """{ "version": "1.0.0" }""", UpdateStatus.UpToDate)]
    [InlineData(true, 200, """{ "version": 2 }""", UpdateStatus.Failed)]
    [InlineData(false, 503, "", UpdateStatus.Failed)]
    public async Task UpdateCheckReadsTheManifestOverTheTransport(bool ok, int code, string body, UpdateStatus expected)
    {
        // Every GET returns the same response, so the status depends only on the body and the
        // success flag. Against current 1.0.0, version 2.0.0 is an update and 1.0.0 is up to date,
        // while a numeric version or a 503 fails.
        var http = new FakeHttp { Get = url => new HttpTransportResponse { IsSuccess = ok, StatusCode = code, Body = body } };
        var result = await new UpdateService(http, new NullLog(), "1.0.0").CheckAsync();
        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task StagerRefusesAPackageWhoseHashDoesNotMatch()
    {
        var staging = Path.Combine(_paths.DataDirectory, "staging");
        var launcher = new Launcher();
        // The check approves the package, but the downloader writes different text, so its SHA-256
        // cannot equal GoodHash.
        var stager = new UpdateStager(
            new Check(new UpdateCheckResult(UpdateStatus.UpdateAvailable, "2.0.0", Url, "", GoodHash)),
            new Downloader("a swapped package"), new Verifier(), launcher, new Relaunch(), () => { },
            staging, "1.9.9", new NullLog());

        var staged = await stager.StageAsync(CancellationToken.None);

        Assert.Equal("hash_mismatch", staged.Failure);
        Assert.False(staged.IsStaged);
        Assert.Empty(Directory.GetFiles(staging));   // neither the partial download nor a package stays
        // Installing after a failed stage is refused before the launcher is ever called.
        var install = await stager.InstallAsync(new BrokerCaller(4242, 1), relaunchVisible: false, CancellationToken.None);
        Assert.Equal("not_staged", install.Failure);
        Assert.False(launcher.Launched);
    }

    [Fact]
    public async Task AutoUpdateWaitsWhileAGameOrAJobIsActive()
    {
        // Each look at the machine takes the next moment; the last one repeats.
        var moments = new Queue<UpdateMoment>(new[]
        {
            new UpdateMoment(false, GameRunning: true, false), new UpdateMoment(false, GameRunning: true, false),
            new UpdateMoment(false, false, false),                                   // stage now
            new UpdateMoment(false, false, JobActive: true), new UpdateMoment(false, GameRunning: true, false),
            new UpdateMoment(false, false, false),                                   // install now
        });
        // looks counts calls of Look. The installer reads it, so StagedAtLook and InstalledAtLook
        // record which look let each step through.
        var looks = 0;
        var installer = new Installer(() => looks);
        UpdateMoment Look()
        {
            looks++;
            // Dequeues while more than one moment remains and then keeps peeking, so any look
            // after the sixth would see the last, clear moment.
            return moments.Count > 1 ? moments.Dequeue() : moments.Peek();
        }

        var settings = new Core.Platform.Impl.JsonSettingsStore(Path.Combine(_paths.DataDirectory, "settings.json"));
        var auto = new AutoUpdateCoordinator(new Check(new UpdateCheckResult(UpdateStatus.UpdateAvailable, "2.0.0", Url, "", GoodHash)),
            installer, settings, new NullTelemetry(), new NullLog(), Look, (_, _) => Task.CompletedTask);
        string? shutdownFor = null;
        auto.ShutdownRequested += v => shutdownFor = v;

        auto.Start(null);
        // WaitAsync throws after ten seconds, so a coordinator that never finishes fails the test
        // instead of hanging it.
        await auto.Completion.WaitAsync(TimeSpan.FromSeconds(10));

        // Traced: looks 1 and 2 report a game, look 3 is clear and staging happens. Look 4 reports
        // a job, look 5 a game, and look 6 is clear, so the install happens there. After that no
        // further look is taken, and shutdown is requested for the staged version.
        Assert.Equal(3, installer.StagedAtLook);     // not while the game ran
        Assert.Equal(6, installer.InstalledAtLook);  // not while the job or the game ran
        Assert.Equal(6, looks);
        Assert.Equal("2.0.0", shutdownFor);
    }

    [Fact]
    public async Task InstallNowStagesAfreshOnceAStageHasThrown()
    {
        var stages = 0;
        // The first StageAsync call faults with an HTTP error, and every later call stages 2.0.0.
        var installer = Stub<IUpdateInstaller>.With(
            ("get_CanInstallSilently", _ => true),
            ("StageAsync", _ => ++stages == 1
                ? Task.FromException<UpdateStageOutcome>(new HttpRequestException("offline"))
                : Task.FromResult(UpdateStageOutcome.Staged("2.0.0"))),
            ("InstallAsync", _ => Task.FromResult(UpdateInstallOutcome.Started("2.0.0"))));
        var settings = new Core.Platform.Impl.JsonSettingsStore(Path.Combine(_paths.DataDirectory, "settings.json"));
        // Look returns the default moment, so nothing defers the update.
        var auto = new AutoUpdateCoordinator(new Check(new UpdateCheckResult(UpdateStatus.UpdateAvailable, "2.0.0", Url, "", GoodHash)),
            installer, settings, new NullTelemetry(), new NullLog(), () => default, async (_, _) => await Task.Yield());

        auto.Start(null);
        await auto.Completion.WaitAsync(TimeSpan.FromSeconds(10));   // the throw ends the background loop

        // Staging is attempted again rather than reusing the faulted attempt, so the count reaches
        // 2 and the install starts.
        Assert.True(await auto.InstallNowAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(2, stages);
    }

    /// <summary>
    /// Records the value of the look counter at the moment each step is called.
    /// </summary>
    private sealed class Installer(Func<int> looks) : IUpdateInstaller
    {
        public int StagedAtLook { get; private set; }
        public int InstalledAtLook { get; private set; }
        public bool CanInstallSilently => true;
        public Task<UpdateStageOutcome> StageAsync(CancellationToken ct = default)
        {
            StagedAtLook = looks();
            return Task.FromResult(UpdateStageOutcome.Staged("2.0.0"));
        }
        public Task<UpdateInstallOutcome> InstallAsync(bool relaunchVisible, CancellationToken ct = default)
        {
            InstalledAtLook = looks();
            return Task.FromResult(UpdateInstallOutcome.Started("2.0.0"));
        }
    }

    /// <summary>
    /// Returns the same result on every check, with 1.9.9 as the current version.
    /// </summary>
    private sealed class Check(UpdateCheckResult result) : IUpdateService
    {
        public string CurrentVersion => "1.9.9";
        public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default) => Task.FromResult(result);
    }

    /// <summary>
    /// Writes the given text as the package instead of fetching the URL.
    /// </summary>
    private sealed class Downloader(string content) : IUpdateDownloader
    {
        public async Task<string> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct)
        {
            await File.WriteAllTextAsync(destinationPath, content, ct);
            return null!;
        }
    }

    private sealed class Verifier : IPackageSignatureVerifier
    {
        public string Verify(string packagePath) => null!;
    }

    private sealed class Launcher : IInstallerLauncher
    {
        public bool Launched { get; private set; }
        /// <summary>
        /// Only records that a launch was asked for.
        /// </summary>
        public bool Launch(string packagePath, string logPath, int waitForProcessId, Action<int> onInstallerExited) => Launched = true;
    }

    private sealed class Relaunch : IUpdateRelaunchStore
    {
        /// <summary>
        /// Relaunch requests are dropped, and none is ever found.
        /// </summary>
        public void Write(UpdateRelaunchRequest request) { }
        public UpdateRelaunchRequest? TryTake() => null;
    }
}
