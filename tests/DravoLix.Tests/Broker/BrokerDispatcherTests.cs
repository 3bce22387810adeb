using DravoLix.Core.Broker;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;
using Engine = DravoLix.Core.TweakEngine.TweakEngine;

namespace DravoLix.Tests.Broker;

public sealed class BrokerDispatcherTests : IDisposable
{
    private const string Key = @"SOFTWARE\DravoLixDispatcherTest";
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-dispatch-").FullName;
    private readonly FakeRegistry _registry = new();
    private readonly TweakCatalog _catalog = new();
    private readonly BrokerRequestDispatcher _dispatcher;

    public BrokerDispatcherTests()
    {
        var paths = new TempAppPaths(_dir);
        var states = new FileTweakStateStore(paths);
        _registry.Set(TweakRegistryHive.LocalMachine, Key, "M", 0, TweakRegistryValueKind.DWord);
        _catalog.Register(new RegistryTweakBase(
            new RegistryTweakDefinition("machine", "machine", TweakCategory.Windows, TweakRisk.Safe, "", "",
                TweakRegistryHive.LocalMachine, Key, "M", 1, TweakRegistryValueKind.DWord),
            states, _registry, new FakeElevation(true)));
        _catalog.Register(new RegistryTweakBase(
            new RegistryTweakDefinition("user", "user", TweakCategory.Windows, TweakRisk.Safe, "", "",
                TweakRegistryHive.CurrentUser, Key, "U", 1, TweakRegistryValueKind.DWord),
            states, _registry, new FakeElevation(true)));
        var engine = new Engine(_catalog, new FileTransactionStore(paths), new FileTweakJournal(paths), new FakeRestorePoints());
        _dispatcher = new BrokerRequestDispatcher(engine, _catalog, "1.0.0");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("applyTweaks", new[] { "nope" }, null, "unknown_tweak")]
    [InlineData("applyTweaks", new[] { "machine", "user" }, null, "not_privileged_tweak")]
    [InlineData("applyTweaks", new[] { "machine", "machine" }, null, "bad_request")]
    [InlineData("applyTweaks", new string[0], null, "bad_request")]
    [InlineData("revertTransaction", null, "../../etc", "bad_request")]
    [InlineData("captureFrameTimes", null, null, "bad_request")]
    [InlineData("stageUpdate", null, null, "not_allowed")]
    public async Task ARefusedRequestNeverReachesTheEngine(string op, string[]? tweakIds, string? transactionId, string error)
    {
        var reply = await _dispatcher.DispatchAsync(new BrokerRequest
        {
            V = 1, Id = "r1", Op = op, TweakIds = tweakIds, TransactionId = transactionId,
        });

        Assert.False(reply.Ok);
        Assert.Equal("r1", reply.Id);
        Assert.Equal(error, reply.Error);
        Assert.Equal(0, _registry.Get(TweakRegistryHive.LocalMachine, Key, "M"));
        Assert.False(_registry.Has(TweakRegistryHive.CurrentUser, Key, "U"));
    }
}
