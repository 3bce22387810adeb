/*
 * Exercises the tweak engine over file-backed transaction, state, journal and watchdog stores in a
 * per-instance temporary directory, with a fake registry and service controller. The constructor
 * seeds a known original: DWord A = 5 under one test key, and SysMain starting Automatic. Each
 * test can then check that apply changes it, and that revert, rollback, crash recovery or healing
 * put back or keep the right value. Tweaks are built through Reg and Service, which also register
 * them in the shared catalog the engine and watchdog look ids up in. The last test damages each
 * store's file to check that loads keep the intact data.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Watchdog;
using DravoLix.Tests.Fakes;
using Engine = DravoLix.Core.TweakEngine.TweakEngine;

namespace DravoLix.Tests.TweakEngine;

public sealed class TweakEngineTests : IDisposable
{
    /// <summary>
    /// Every registry tweak here writes under this single key in the fake registry.
    /// </summary>
    private const string Key = @"Software\DravoLixTest";
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-tweaks-").FullName;
    private readonly TempAppPaths _paths;
    private readonly FakeRegistry _registry = new();
    private readonly FakeServices _services = new();
    private readonly FileTweakStateStore _states;
    private readonly FileTransactionStore _transactions;
    private readonly TweakCatalog _catalog = new();

    public TweakEngineTests()
    {
        _paths = new TempAppPaths(_dir);
        _states = new FileTweakStateStore(_paths);
        _transactions = new FileTransactionStore(_paths);
        // B is left absent, so a tweak that writes B creates the value and its revert must remove
        // it.
        _registry.Set(TweakRegistryHive.CurrentUser, Key, "A", 5, TweakRegistryValueKind.DWord);
        _services.Modes["SysMain"] = TweakServiceStartMode.Automatic;
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each engine gets new store and journal objects over the same paths, so a second engine reads
    /// whatever an earlier one persisted.
    /// </summary>
    private Engine NewEngine() => new(_catalog, new FileTransactionStore(_paths), new FileTweakJournal(_paths), new FakeRestorePoints());

    /// <summary>
    /// The id doubles as the display name. The elevated flag only sets what the fake reports, which
    /// matters for LocalMachine tweaks. Each call registers the new tweak in _catalog, where the
    /// engine and the watchdog find it by id.
    /// </summary>
    private IApplicableTweak Reg(string id, string valueName, object desired, TweakRegistryValueKind kind,
        TweakRegistryHive hive = TweakRegistryHive.CurrentUser, bool elevated = true)
    {
        var tweak = new RegistryTweakBase(
            new RegistryTweakDefinition(id, id, TweakCategory.Windows, TweakRisk.Safe, "", "", hive, Key, valueName, desired, kind),
            _states, _registry, new FakeElevation(elevated));
        _catalog.Register(tweak);
        return tweak;
    }

    private IApplicableTweak Service(string id)
    {
        // Always targets SysMain, with Disabled as the desired start mode.
        var tweak = new ServiceTweakBase(
            new ServiceTweakDefinition(id, id, TweakCategory.Windows, TweakRisk.Moderate, "", "", "SysMain", TweakServiceStartMode.Disabled),
            _states, _services, new FakeElevation(true));
        _catalog.Register(tweak);
        return tweak;
    }

    [Fact]
    public async Task ApplyThenRevertRestoresTheValuesThatWereThereBefore()
    {
        var engine = NewEngine();
        // Three kinds of change in one transaction: A goes from 5 to 1, B is created as a string,
        // and SysMain goes from Automatic to Disabled.
        var tx = await engine.ApplyAsync(new[] { Reg("a", "A", 1, TweakRegistryValueKind.DWord), Reg("b", "B", "x", TweakRegistryValueKind.String), Service("s") });

        Assert.True(tx.IsCommitted);
        Assert.Equal(1, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
        Assert.Equal("x", _registry.Get(TweakRegistryHive.CurrentUser, Key, "B"));
        Assert.Equal(TweakServiceStartMode.Disabled, _services.Modes["SysMain"]);

        var revert = await engine.RevertTransactionAsync(tx.Id);

        Assert.True(revert.Success, revert.Detail);
        // The transaction object that apply handed back is updated in place by the revert.
        Assert.False(tx.IsCommitted);
        Assert.Equal(5, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
        // B did not exist before, so revert deletes it instead of writing an empty value.
        Assert.False(_registry.Has(TweakRegistryHive.CurrentUser, Key, "B"));
        Assert.Equal(TweakServiceStartMode.Automatic, _services.Modes["SysMain"]);
        Assert.Equal(TransactionRecordStatus.Reverted, (await _transactions.LoadAsync(tx.Id))!.Status);

        // A revert that fails for one tweak is retried by the next revert, which then restores it.
        var again = await engine.ApplyAsync(new[] { (IApplicableTweak)_catalog.Find("a")! });
        // Refused makes the fake registry fail writes to value A, so the revert of this
        // transaction fails.
        _registry.Refused.Add("A");
        Assert.False((await engine.RevertTransactionAsync(again.Id)).Success);
        _registry.Refused.Clear();
        Assert.True((await engine.RevertTransactionAsync(again.Id)).Success);
        Assert.Equal(5, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
    }

    [Fact]
    public async Task AFailingTweakRollsTheOthersBackAndIsNamedWithItsReason()
    {
        _registry.Refused.Add("C");
        var engine = NewEngine();
        // Order matters here: a and s are written first, and then c fails.
        var tx = await engine.ApplyAsync(new[] { Reg("a", "A", 1, TweakRegistryValueKind.DWord), Service("s"), Reg("c", "C", 1, TweakRegistryValueKind.DWord) });

        Assert.False(tx.IsCommitted);
        Assert.Equal("c", tx.FailedTweakId);
        Assert.Equal(TweakFailureReason.WriteFailed, tx.FailureReason);
        Assert.Equal(5, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
        Assert.Equal(TweakServiceStartMode.Automatic, _services.Modes["SysMain"]);
        var record = await _transactions.LoadAsync(tx.Id);
        Assert.Equal(TransactionRecordStatus.Failed, record!.Status);
        // Step statuses keep the order of the input: the two earlier steps end Reverted, and the
        // failing one ends ApplyFailed.
        Assert.Equal(
            new[] { TweakStepStatus.Reverted, TweakStepStatus.Reverted, TweakStepStatus.ApplyFailed },
            record.Steps.Select(s => s.Status));
        // A rolled-back tweak leaves no saved snapshot behind.
        Assert.Null(await _states.LoadAsync("a"));
    }

    [Fact]
    public async Task AMachineWideTweakIsRefusedWithoutElevationAndNothingIsWritten()
    {
        // A LocalMachine value, with the fake reporting no elevation.
        var tweak = Reg("m", "M", 1, TweakRegistryValueKind.DWord, TweakRegistryHive.LocalMachine, elevated: false);

        var tx = await NewEngine().ApplyAsync(new[] { tweak });

        Assert.True(tweak.NeedsElevation());
        Assert.False(tx.IsCommitted);
        Assert.Equal(TweakFailureReason.NotElevated, tx.FailureReason);
        // The refusal comes before any write, and no snapshot is saved either.
        Assert.False(_registry.Has(TweakRegistryHive.LocalMachine, Key, "M"));
        Assert.Null(await _states.LoadAsync("m"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TheWatchdogFindsADriftedTweakAndHealsItOnlyWhenAllowed(bool isPro)
    {
        var engine = NewEngine();
        var tx = await engine.ApplyAsync(new[] { Reg("a", "A", 1, TweakRegistryValueKind.DWord) });
        // Changes A outside the engine, so the watchdog sees it drift from the applied 1.
        _registry.Set(TweakRegistryHive.CurrentUser, Key, "A", 7, TweakRegistryValueKind.DWord);
        var reports = new FileWatchdogReportStore(_paths);

        // The tier gate decides healing. With isPro the drifted value is written back, and a
        // Reapplied event follows the Drifted one. Otherwise the drift is only reported and A
        // stays 7.
        var report = await new WatchdogRun(engine, _catalog, reports, new FakeTierGate(isPro), new NullLog()).RunOnceAsync();

        var drift = Assert.Single(report.Drifted);
        Assert.Equal("a", drift.TweakId);
        Assert.Equal(isPro, drift.ReappliedUtc is not null);
        Assert.Equal(isPro ? 1 : 7, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
        Assert.Equal(
            isPro ? new[] { WatchdogEventKind.Drifted, WatchdogEventKind.Reapplied } : new[] { WatchdogEventKind.Drifted },
            report.Recent!.Select(e => e.Kind));
        // The run also saves its report, so the stored LastRunUtc equals the returned one.
        Assert.Equal(report.LastRunUtc, (await reports.LoadAsync()).LastRunUtc);

        // Healing keeps the first snapshot, so reverting still goes back to the original value.
        await engine.RevertTransactionAsync(tx.Id);
        Assert.Equal(5, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
    }

    [Fact]
    public async Task ATransactionLeftPendingByACrashIsRolledBackOnTheNextStart()
    {
        var tx = await NewEngine().ApplyAsync(new[] { Reg("a", "A", 1, TweakRegistryValueKind.DWord) });
        var record = await _transactions.LoadAsync(tx.Id);
        // Setting the stored record back to Pending mimics a process that died between starting
        // and finishing the apply.
        await _transactions.SaveAsync(record! with { Status = TransactionRecordStatus.Pending });

        var restarted = NewEngine();
        // InitializeAsync on a fresh engine finds the pending record and rolls it back. This
        // restores A to 5, marks the record Failed with RecoveredAfterCrash set, and lists it in
        // history as uncommitted.
        await restarted.InitializeAsync();

        Assert.Equal(5, _registry.Get(TweakRegistryHive.CurrentUser, Key, "A"));
        Assert.False(Assert.Single(restarted.History).IsCommitted);
        var recovered = await new FileTransactionStore(_paths).LoadAsync(tx.Id);
        Assert.True(recovered!.RecoveredAfterCrash);
        Assert.Equal(TransactionRecordStatus.Failed, recovered.Status);
    }

    [Fact]
    public async Task StoresSurviveARestartAndADamagedFile()
    {
        await _states.SaveAsync(new TweakStateSnapshot("a", DateTimeOffset.UtcNow, "{\"x\":1}"));
        await _transactions.SaveAsync(TransactionRecord.CreatePending("t1", DateTimeOffset.UtcNow, new[] { "a" }));
        var journal = new FileTweakJournal(_paths);
        await journal.AppendAsync(new TweakJournalEntry(DateTimeOffset.UtcNow, "t1", "a", TweakJournalAction.Apply, true, "ok"));
        await journal.AppendAsync(new TweakJournalEntry(DateTimeOffset.UtcNow, "t1", null, TweakJournalAction.TransactionCommitted, true, "done"));

        // A transaction file cut off mid-object, sitting next to the good one saved above.
        File.WriteAllText(Path.Combine(_paths.RestorePointDirectory, "transactions", "broken.json"), "{\"Id\":");
        // Appends a partial line after the two complete journal entries.
        File.AppendAllText(Path.Combine(_paths.RestorePointDirectory, "journal.jsonl"), "{\"TimestampUtc\":");
        // The data directory must exist before the report file can be written into it.
        _paths.EnsureDataDirectories();
        File.WriteAllText(Path.Combine(_paths.DataDirectory, "watchdog-report.json"), "not json");

        // Loads skip the damaged parts. The snapshot still reads, only the one good transaction
        // record comes back, and the journal yields its two whole entries. The unreadable watchdog
        // report loads as an empty report instead of throwing.
        Assert.Equal("{\"x\":1}", (await new FileTweakStateStore(_paths).LoadAsync("a"))!.PayloadJson);
        var records = await new FileTransactionStore(_paths).LoadAllAsync();
        Assert.Equal(new[] { "a" }, Assert.Single(records).Steps.Select(s => s.TweakId));
        Assert.Equal(
            new[] { TweakJournalAction.Apply, TweakJournalAction.TransactionCommitted },
            (await new FileTweakJournal(_paths).ReadAllAsync()).Select(e => e.Action));
        Assert.Null((await new FileWatchdogReportStore(_paths).LoadAsync()).LastRunUtc);
    }
}
