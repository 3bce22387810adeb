using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Turns off fullscreen optimizations globally by writing <c>GameDVR_FSEBehaviorMode = 2</c> under
/// <c>HKCU\System\GameConfigStore</c>.
/// </summary>
public static class FullscreenOptimizationsTweak
{
    /// <summary>Stable tweak id used by the catalog, the checkup plans and the state store.</summary>
    public const string TweakId = "latency.fullscreen-optimizations";

    /// <summary>
    /// This path is relative to the hive; the hive (CurrentUser) is given in Definition.
    /// </summary>
    public const string SubKeyPath = @"System\GameConfigStore";

    public const string ValueName = "GameDVR_FSEBehaviorMode";

    /// <summary>
    /// A null registry or elevation service is passed on unchanged to RegistryTweakBase.
    /// </summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>
    /// Writes the DWORD 2. The description text embeds SubKeyPath, so changing the path also
    /// changes what users read.
    /// </summary>
    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Fullscreen Optimizations",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets GameDVR_FSEBehaviorMode to 2 under HKCU\\" + SubKeyPath + ", asking Windows to run " +
        "exclusive-fullscreen games in true exclusive mode rather than its borderless-flip hybrid. " +
        "Some older DirectX 9-11 games show lower input latency or fewer frame-pacing hiccups in true " +
        "exclusive mode; modern flip-model games are unaffected, and recent Windows builds honour the " +
        "per-game compatibility checkbox more reliably than this global value. Alt-tab gets slower in " +
        "exclusive mode. Reverting restores the previous value.",
        "https://guides.example/disable-fullscreen-optimizations/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        2,
        TweakRegistryValueKind.DWord);
}
