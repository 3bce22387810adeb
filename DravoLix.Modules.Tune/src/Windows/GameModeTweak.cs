using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns on Game Mode by writing <c>AutoGameModeEnabled = 1</c> under <c>HKCU\Software\Microsoft\GameBar</c>.
/// </summary>
public static class GameModeTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.game-mode";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\GameBar";

    public const string ValueName = "AutoGameModeEnabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Game Mode",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets AutoGameModeEnabled to 1 under HKCU\\" + SubKeyPath + ", the Settings -> Gaming -> Game Mode " +
        "switch. While a game runs, Game Mode holds back Windows Update installs and restart prompts and " +
        "gives the game's threads priority over background work. It is on by default on most PCs; the " +
        "effect is small on a fast idle machine and larger when something is running in the background. " +
        "Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        1,
        TweakRegistryValueKind.DWord);
}
