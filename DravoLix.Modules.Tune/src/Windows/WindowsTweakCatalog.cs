using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// The fifteen Windows gaming tweaks, in catalog order.
/// </summary>
public static class WindowsTweakCatalog
{
    /// <summary>Creates every Windows tweak bound to the supplied services, in catalog order.</summary>
    public static IReadOnlyList<ITweak> CreateAll(ITweakStateStore stateStore)
    {
        // Checked up front so a null store fails once, before any tweak is built.
        ArgumentNullException.ThrowIfNull(stateStore);
        // The array order is the catalog order, and RegisterAll registers tweaks in this same
        // order.
        return new ITweak[]
        {
            new PerformancePowerPlanTweak(stateStore),
            GameModeTweak.Create(stateStore),
            GameBarCaptureTweak.Create(stateStore),
            VisualEffectsTweak.Create(stateStore),
            BackgroundAppsTweak.Create(stateStore),
            new StartupItemsDetectTweak(),
            NotificationsTweak.Create(stateStore),
            MemoryIntegrityTweak.Create(stateStore),
            VbsTweak.Create(stateStore),
            TransparencyEffectsTweak.Create(stateStore),
            StartupDelayTweak.Create(stateStore),
            TaskbarWidgetsTweak.Create(stateStore),
            PowerThrottlingTweak.Create(stateStore),
            DeliveryOptimizationTweak.Create(stateStore),
            SearchIndexingTweak.Create(stateStore),
        };
    }

    /// <summary>Registers every Windows tweak with <paramref name="catalog"/> using the supplied services.</summary>
    public static void RegisterAll(ITweakCatalog catalog, ITweakStateStore stateStore)
    {
        // Checked before CreateAll so a null catalog throws before any tweak is constructed.
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var tweak in CreateAll(stateStore))
        {
            catalog.Register(tweak);
        }
    }
}
