using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off Power Throttling by writing <c>PowerThrottlingOff = 1</c> under <c>...\Control\Power\PowerThrottling</c>.
/// </summary>
public static class PowerThrottlingTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.power-throttling";

    /// <summary>HKLM path of the key the value lives under.</summary>
    public const string SubKeyPath = @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling";

    public const string ValueName = "PowerThrottlingOff";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Power Throttling",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets PowerThrottlingOff to 1 under HKLM\\" + SubKeyPath + ". Power Throttling runs background and " +
        "minimised processes on efficient cores at low clocks to save power; on hybrid CPUs and laptops it " +
        "can also catch a game's helper processes, a streaming tool or a game that is alt-tabbed. With it " +
        "off, every process runs at full speed, which costs battery life on a laptop. Takes effect after a " +
        "restart. Reverting restores the previous value, or removes it if it was not there.",
        "https://guides.example/windows-power-plan-for-gaming/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        1,
        TweakRegistryValueKind.DWord);
}
