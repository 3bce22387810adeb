using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Enumerates every tweak this module ships for the <c>network</c> category
/// (<c>DravoLix.Modules.Tune.Tweaks.Network</c>): the live writes
/// (<c>network.nagle</c>/<c>NagleTweak</c> TCP No-Delay pair, <c>network.dns</c>/<see cref="DnsTweak"/>
/// static Cloudflare DNS, <c>network.throttling-index</c>/<see cref="NetworkThrottlingTweak"/>
/// MMCSS network packet throttle index), the detect-only QoS entry
/// (<c>network.qos</c>/<see cref="QosDetectTweak"/> NonBestEffortLimit policy detection) and
/// <c>AdapterPowerSavingTweak</c> - and hands them to a host's <see cref="ITweakCatalog"/>.
/// </summary>
public static class NetworkTweakCatalog
{
    /// <summary>
    /// Creates one fresh instance of every tweak this module ships for this subcategory, in a fixed
    /// order.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll(ITweakStateStore stateStore)
    {
        // This fails fast before any tweak is constructed. Not every factory path checks the store
        // itself.
        ArgumentNullException.ThrowIfNull(stateStore);
        // The order of this list is the order in which tweaks are registered. Each call builds new
        // instances, so no tweak object is shared between calls.
        return
        [
            NagleTweak.Create(stateStore),
            new QosDetectTweak(),
            AdapterPowerSavingTweak.Create(stateStore),
            new DnsTweak(stateStore),
            NetworkThrottlingTweak.Create(stateStore),
        ];
    }

    public static void RegisterAll(ITweakCatalog catalog, ITweakStateStore stateStore)
    {
        // The state store is checked inside CreateAll, so both arguments are validated before
        // anything is registered.
        ArgumentNullException.ThrowIfNull(catalog);
        foreach (var tweak in CreateAll(stateStore))
        {
            catalog.Register(tweak);
        }
    }
}
