using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// The "Adjust for best performance" visual effects tweak (sysdm.cpl -> Advanced -> Performance -> Settings).
/// </summary>
/// <remarks>
/// <para>Problem it addresses: Windows' default visual effects - window fade/zoom animations, taskbar and
/// menu fades, menu-item animation, marquee selection, smooth scrolling, cursor shadows, thumbnails of
/// non-icon files, font smoothing - cost a little GPU/dwm time and feel sluggish on modest hardware. Setting
/// "Adjust for best performance" turns the whole set off in one go.</para>
/// <para>What it changes: under HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects, the
/// VisualFXSetting value is set to 2 (<c>AdjustForBestPerformance</c>). That single value is the selector
/// Windows reads for this control - it is the same value the Performance Options dialog uses for its
/// "Adjust for best performance" radio button. Two honest caveats: (1) the Performance Options dialog also
/// writes a set of per-effect flags (UserPreferencesMask and friends under
/// HKCU\Control Panel\Desktop) that this one value does not flip, so this tweak is not a full replay of the
/// dialog; (2) the change is read at Explorer/visual-effects initialisation, so you will need to sign out
/// and back in for Explorer to pick it up. No service is stopped and nothing is deleted.</para>
/// <para>Why it was chosen rather than something higher-impact: our article set does not single out visual
/// effects as a headline gaming tweak - the linked Windows 11 gaming-settings guide covers the higher-impact
/// items. It is flagged as a desktop-responsiveness/tidiness lever rather than a raw FPS gain: a fullscreen
/// game is not drawing the desktop compositor's fade animations in the first place. Reverting restores
/// whatever VisualFXSetting was before.</para>
/// </remarks>
public static class VisualEffectsTweak
{
    /// <summary>Stable tweak id used by the catalog and the backup/state file.</summary>
    public const string TweakId = "windows.visual-effects";

    /// <summary>HKCU path of the visual effects key.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";

    /// <summary>The DWORD value the Performance Options dialog writes to control visual effects.</summary>
    public const string ValueName = "VisualFXSetting";

    /// <summary>VisualFXSetting value meaning "Adjust for best performance" (no animations/shadows/fades).</summary>
    public const int AdjustForBestPerformance = 2;

    /// <summary>Creates the visual-effects tweak bound to the supplied registry, elevation and state store.</summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>The declarative definition (also the source the tweak catalog uses).</summary>
    public static RegistryTweakDefinition Definition { get; } = new RegistryTweakDefinition(
        Id: TweakId,
        Name: "Visual Effects (Adjust for Best Performance)",
        Category: TweakCategory.Windows,
        Risk: TweakRisk.Safe,
        Explanation: "Sets VisualFXSetting to 2 ('Adjust for best performance') under HKCU\\Software\\Microsoft\\Windows\\" +
                     "CurrentVersion\\Explorer\\VisualEffects - the same selector as the radio button in Performance Options " +
                     "(sysdm.cpl -> Advanced -> Performance -> Settings). It turns off desktop animations, shadows and fades. " +
                     "Two honest caveats. First, the Performance Options dialog also writes a set of per-effect flags " +
                     "(UserPreferencesMask and friends under Control Panel\\Desktop) that this single-value tweak does not " +
                     "touch, so the effect is the selector Windows reads back rather than a full manual pass, and you need to " +
                     "sign out and back in for Explorer to pick it up. Second, we do not have an article dedicated to Windows " +
                     "visual effects - the linked Windows 11 gaming-settings guide covers the higher-impact items and does not " +
                     "single this one out. Treat this as desktop responsiveness/tidiness, not a gaming performance lever: a " +
                     "fullscreen game is not drawing the desktop compositor's fade animations in the first place. Reverting " +
                     "restores whatever the selector was set to before.",
        ArticleUrl: "https://gaming-guides.example/windows-11-24h2-best-gaming-settings/",
        Hive: TweakRegistryHive.CurrentUser,
        SubKeyPath: SubKeyPath,
        ValueName: ValueName,
        DesiredValue: AdjustForBestPerformance,
        DesiredKind: TweakRegistryValueKind.DWord);
}
