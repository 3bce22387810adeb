using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Turns off Game DVR background recording ("Record what happened") by writing
/// <c>HistoricalCaptureEnabled = 0</c> under the user's GameDVR key.
/// </summary>
public static class GameDvrTweak
{
    /// <summary>Stable tweak id used by the catalog, the jobs and the state store.</summary>
    public const string TweakId = "latency.game-dvr";

    public const string SubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";

    public const string ValueName = "HistoricalCaptureEnabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Game DVR Background Recording",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets HistoricalCaptureEnabled to 0 under HKCU\\" + SubKeyPath + ", switching off 'Record what " +
        "happened'. While it is on, Windows keeps encoding the last minutes of every game in the " +
        "background, which costs GPU encoder time and disk writes for a clip you may never save. " +
        "Manual recording and screenshots from the Game Bar keep working. Reverting restores the " +
        "previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
