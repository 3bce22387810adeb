using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Hides the Widgets button and board by writing <c>TaskbarDa = 0</c> under the user's Explorer\Advanced key.
/// </summary>
public static class TaskbarWidgetsTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.taskbar-widgets";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    public const string ValueName = "TaskbarDa";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Taskbar Widgets",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets TaskbarDa to 0 under HKCU\\" + SubKeyPath + ", the Settings -> Personalization -> Taskbar -> " +
        "Widgets switch. The widgets board keeps a web view and its news feed loaded in the background; " +
        "hiding it frees that memory and stops the feed refreshing. Recent Windows 11 builds refuse this " +
        "write from other apps - if the apply fails, switch Widgets off in that Settings page instead. " +
        "Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
