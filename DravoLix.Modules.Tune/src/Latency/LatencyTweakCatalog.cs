using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// The latency tweaks: input, capture, GPU scheduling, the multimedia scheduler, CPU power states,
/// and the two timer readings (timer resolution, platform clock) that are detect-only.
/// </summary>
public static class LatencyTweakCatalog
{
    /// <summary>Creates every latency tweak bound to the supplied state store, in catalog order.</summary>
    public static IReadOnlyList<ITweak> CreateAll(ITweakStateStore stateStore)
    {
        // Checked up front so a null store fails once, before any tweak is built.
        ArgumentNullException.ThrowIfNull(stateStore);
        return
        [
            new TimerResolutionDetectTweak(),
            MouseAccelerationTweak.Create(stateStore),
            GameDvrTweak.Create(stateStore),
            HagsTweak.Create(stateStore),
            FullscreenOptimizationsTweak.Create(stateStore),
            SystemResponsivenessTweak.Create(stateStore),
            GamesGpuPriorityTweak.Create(stateStore),
            CoreParkingMinCoresTweak.Create(stateStore),
            CStatesIdleDisableTweak.Create(stateStore),
            new HpetDetectTweak(),
        ];
    }

    /// <summary>Registers every latency tweak with <paramref name="catalog"/>.</summary>
    public static void RegisterAll(ITweakCatalog catalog, ITweakStateStore stateStore)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var tweak in CreateAll(stateStore))
        {
            catalog.Register(tweak);
        }
    }
}
