using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Sets the GPU priority of the multimedia scheduler's "Games" task to 8 under
/// <c>...\Multimedia\SystemProfile\Tasks\Games</c>.
/// </summary>
public static class GamesGpuPriorityTweak
{
    /// <summary>Stable tweak id used by the catalog, the checkup plans and the state store.</summary>
    public const string TweakId = "latency.games-gpu-priority";

    /// <summary>
    /// This path is relative to the hive; the hive (LocalMachine) is given in Definition.
    /// </summary>
    public const string SubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

    /// <summary>
    /// The value name contains a space and must match the registry name exactly.
    /// </summary>
    public const string ValueName = "GPU Priority";

    public const int HighestPriority = 8;

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>
    /// Writes HighestPriority as a DWORD. The description embeds SubKeyPath and states the value 8,
    /// so both must change together.
    /// </summary>
    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Games Task GPU Priority",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets 'GPU Priority' to 8 under HKLM\\" + SubKeyPath + ", the GPU priority the multimedia " +
        "scheduler gives work from processes registered under its Games task. 8 is the highest value " +
        "and also the Windows default on a clean install, so on most PCs this already reads as applied; " +
        "it matters where an optimizer or a game installer lowered it. It only affects games that " +
        "register with MMCSS. Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        HighestPriority,
        TweakRegistryValueKind.DWord);
}
