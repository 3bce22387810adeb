using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Disables the Windows Search indexer service (<c>WSearch</c>).
/// </summary>
public static class SearchIndexingTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.search-indexing";

    /// <summary>
    /// This is the service's short name, which the service facade looks up, not its display name.
    /// </summary>
    public const string ServiceName = "WSearch";

    /// <summary>
    /// A null service facade or elevation service is passed on unchanged to ServiceTweakBase.
    /// </summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore, IServiceControlFacade? services = null, IElevationService? elevation = null)
        => new ServiceTweakBase(Definition, stateStore, services, elevation);

    /// <summary>
    /// Only the start mode is set to Disabled; the description tells users it takes effect after a
    /// restart.
    /// </summary>
    public static ServiceTweakDefinition Definition { get; } = new(
        TweakId,
        "Search Indexing",
        TweakCategory.Windows,
        TweakRisk.Moderate,
        "Sets the Windows Search service (WSearch) to Disabled. The indexer crawls your files in the " +
        "background and can wake up mid-game after a big download or a game update, competing for disk " +
        "and CPU. The cost is real: searching in Start, File Explorer and Outlook becomes slow and " +
        "incomplete, because it falls back to scanning instead of using the index. A middle ground is to " +
        "leave it on and exclude your game folders in Settings -> Privacy & security -> Searching Windows. " +
        "Takes effect after a restart. Reverting restores the service's previous start mode.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        ServiceName,
        TweakServiceStartMode.Disabled);
}
