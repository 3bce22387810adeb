using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Stops Store apps running in the background by writing <c>GlobalUserDisabled = 1</c> under <c>BackgroundAccessApplications</c>.
/// </summary>
public static class BackgroundAppsTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.background-apps";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications";

    public const string ValueName = "GlobalUserDisabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Background Apps",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets GlobalUserDisabled to 1 under HKCU\\" + SubKeyPath + ", the global switch that stops Microsoft " +
        "Store apps running in the background. It frees a little CPU time and memory on machines with many " +
        "such apps installed; classic desktop programs (launchers, chat apps) are not affected - those are " +
        "managed in Startup apps. Store apps that rely on background activity, such as Mail or Phone Link " +
        "notifications, stop updating until opened. Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        1,
        TweakRegistryValueKind.DWord);
}
