using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

/// <summary>
/// The system-fact tweaks: hardware facts that no click changes (Resizable BAR, system drive
/// type, memory speed, graphics driver, TPM). None of them stores state, so the catalog needs no
/// state store.
/// </summary>
public static class DetectOnlyTweakCatalog
{
    /// <summary>Creates every system-fact tweak, in catalog order.</summary>
    public static IReadOnlyList<ITweak> CreateAll() =>
    [
        new ResizableBarDetectTweak(),
        new StorageTypeDetectTweak(),
        new MemoryProfileDetectTweak(),
        new GpuDriverDetectTweak(),
        new TpmDetectTweak(),
    ];

    public static void RegisterAll(ITweakCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var tweak in CreateAll())
        {
            catalog.Register(tweak);
        }
    }
}
