using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Lowers the share of CPU time the multimedia scheduler (MMCSS) reserves for low-priority work,
/// by writing <c>SystemResponsiveness = 10</c> under the MMCSS SystemProfile key.
/// </summary>
public static class SystemResponsivenessTweak
{
    /// <summary>Stable tweak id used by the catalog, the checkup plans and the state store.</summary>
    public const string TweakId = "latency.system-responsiveness";

    public const string SubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    public const string ValueName = "SystemResponsiveness";

    /// <summary>The lowest value MMCSS honours; 0 is treated as 10 as well.</summary>
    public const int ReservedPercent = 10;

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "System Responsiveness (MMCSS)",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets SystemResponsiveness to 10 under HKLM\\" + SubKeyPath + ". The multimedia scheduler " +
        "reserves this percentage of CPU time for low-priority work while multimedia-tagged tasks run; " +
        "the default is 20. 10 is the lowest value it honours (0 is read as 10, which is why guides " +
        "that write 0 get the same result). Expect a small effect, mostly on CPUs with few cores that " +
        "are fully loaded while gaming. Reverting restores the previous value.",
        "https://guides.example/windows-11-24h2-best-gaming-settings/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        ReservedPercent,
        TweakRegistryValueKind.DWord);
}
