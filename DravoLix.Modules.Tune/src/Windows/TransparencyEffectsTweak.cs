using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off transparency effects by writing <c>EnableTransparency = 0</c> under the user's Personalize key.
/// </summary>
public static class TransparencyEffectsTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.transparency-effects";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public const string ValueName = "EnableTransparency";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Transparency Effects",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets EnableTransparency to 0 under HKCU\\" + SubKeyPath + ", the Settings -> Personalization -> " +
        "Colors -> Transparency effects switch. The blur behind the taskbar, Start and window frames costs " +
        "the compositor GPU time; the saving matters on integrated graphics and is negligible on a " +
        "discrete card, and a fullscreen game is not drawing it at all. Reverting restores the previous " +
        "value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
