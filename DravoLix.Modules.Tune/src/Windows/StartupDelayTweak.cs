using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Removes the delay Explorer puts before launching startup apps by writing <c>StartupDelayInMSec = 0</c>.
/// </summary>
public static class StartupDelayTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.startup-delay";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize";

    public const string ValueName = "StartupDelayInMSec";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Startup App Delay",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets StartupDelayInMSec to 0 under HKCU\\" + SubKeyPath + ". Windows waits a few seconds after " +
        "sign-in before starting your startup apps, so the desktop appears sooner; with the delay removed " +
        "they start straight away. It changes nothing once the PC has settled - it only shortens the wait " +
        "before launchers and tools are ready after sign-in, and on a slow drive can make the first " +
        "moments busier. Reverting restores the previous value, or removes it if it was not there.",
        "https://guides.example/speed-up-windows-startup/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
