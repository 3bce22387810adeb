/*
 * Builds the full tweak catalog the way the shell does, by registering the five module catalogs
 * into one TweakCatalog over a file-backed state store in a per-test temporary directory. The
 * single test then checks three things: the total number of registered tweaks, that no id appears
 * twice under ordinal comparison, and that every id other parts refer to by name can be found.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly;
using DravoLix.Modules.Tune.Tweaks.Latency;
using DravoLix.Modules.Tune.Tweaks.Network;
using DravoLix.Modules.Tune.Tweaks.StorageMemory;
using DravoLix.Modules.Tune.Tweaks.Windows;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Tune;

public sealed class TuneCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own fresh
    /// directory, which Dispose removes with all its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-tune-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Ids the checkup planner, the jobs and the tier policy look tweaks up by.</summary>
    private static readonly string[] NamedIds =
    [
        "windows.power-plan", "windows.game-mode", "windows.power-throttling", "windows.background-apps",
        "windows.game-bar-capture", "windows.vbs", "windows.hvci-memory-integrity", "windows.startup-items",
        "windows.transparency-effects", "windows.startup-delay", "windows.taskbar-widgets",
        "latency.core-parking-min-cores", "latency.system-responsiveness", "latency.games-gpu-priority",
        "latency.game-dvr", "latency.hags", "latency.fullscreen-optimizations", "latency.c-states-idle-disable",
        "latency.hpet", "latency.timer-resolution", "latency.mouse-acceleration",
        "storage.standby-list", "storage.shader-cache", "storage.page-file",
        "detect.memory-profile", "detect.storage-type", "detect.gpu-driver", "network.nagle", "network.qos",
    ];

    [Fact]
    public void TheFiveCatalogsTheShellBuildsRegisterEveryTweakOnceUnderTheIdsOtherPartsName()
    {
        var store = new FileTweakStateStore(new TempAppPaths(_dir));
        var catalog = new TweakCatalog();

        // The same five calls as the shell's BuildFullTweakCatalog; Register refuses a second id.
        LatencyTweakCatalog.RegisterAll(catalog, store);
        WindowsTweakCatalog.RegisterAll(catalog, store);
        NetworkTweakCatalog.RegisterAll(catalog, store);
        StorageMemoryTweakCatalog.RegisterAll(catalog, store);
        // Unlike the other four catalogs, the detect-only one is registered without the state
        // store.
        DetectOnlyTweakCatalog.RegisterAll(catalog);

        // The expected total is 38. The 29 ids in NamedIds cover most of them, so the remaining
        // nine are counted but never looked up.
        Assert.Equal(10 + 15 + 5 + 3 + 5, catalog.All.Count);
        Assert.Equal(catalog.All.Count, catalog.All.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count());
        // Find must return a tweak for each named id; a null here means the id was renamed or
        // never registered.
        Assert.All(NamedIds, id => Assert.NotNull(catalog.Find(id)));
    }
}
