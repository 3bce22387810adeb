using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off toast notifications by writing <c>ToastEnabled = 0</c> under the user's PushNotifications key.
/// </summary>
public static class NotificationsTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.notifications";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";

    public const string ValueName = "ToastEnabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Notifications",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets ToastEnabled to 0 under HKCU\\" + SubKeyPath + ", which stops apps showing notification " +
        "banners. A banner popping up over a borderless game forces the compositor to draw over it and can " +
        "cause a visible hitch, besides the distraction. You will miss notifications until you revert; " +
        "Do Not Disturb in the notification centre is the temporary alternative. Reverting restores the " +
        "previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
