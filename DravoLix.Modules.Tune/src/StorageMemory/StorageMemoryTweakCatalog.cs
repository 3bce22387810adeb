using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// The storage &amp; memory tweaks: page file, shader caches and the standby list. All three report
/// rather than change, so none of them keeps state in the store the catalog is handed.
/// </summary>
public static class StorageMemoryTweakCatalog
{
    /// <summary>Creates every storage &amp; memory tweak, in catalog order.</summary>
    public static IReadOnlyList<ITweak> CreateAll(ITweakStateStore stateStore)
    {
        // Checked like the other catalogs, so every RegisterAll fails the same way on a null store.
        ArgumentNullException.ThrowIfNull(stateStore);
        return
        [
            new PageFileDetectTweak(),
            new ShaderCacheDetectTweak(),
            new StandbyListCleanerDetectTweak(),
        ];
    }

    public static void RegisterAll(ITweakCatalog catalog, ITweakStateStore stateStore)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var tweak in CreateAll(stateStore))
        {
            catalog.Register(tweak);
        }
    }
}
