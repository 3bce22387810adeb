using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off Game Bar capture by writing <c>AppCaptureEnabled = 0</c> under the user's GameDVR key.
/// </summary>
public static class GameBarCaptureTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.game-bar-capture";

    /// <summary>HKCU path of the key the value lives under.</summary>
    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";

    public const string ValueName = "AppCaptureEnabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Game Bar Capture",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets AppCaptureEnabled to 0 under HKCU\\" + SubKeyPath + ", switching off Game Bar's capture " +
        "(Settings -> Gaming -> Captures). With capture on, Windows hooks every game for recording even " +
        "when you never press record, which can cost a little frame rate and adds overlay latency in some " +
        "titles. If you clip your games with Game Bar, leave this alone - NVIDIA, AMD and Steam recording " +
        "keep working either way. Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
