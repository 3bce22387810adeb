using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off Memory Integrity (hypervisor-protected code integrity) by writing <c>Enabled = 0</c> under its DeviceGuard scenario key.
/// </summary>
public static class MemoryIntegrityTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.hvci-memory-integrity";

    /// <summary>HKLM path of the key the value lives under.</summary>
    public const string SubKeyPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

    public const string ValueName = "Enabled";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Memory Integrity (HVCI)",
        TweakCategory.Windows,
        TweakRisk.Advanced,
        "Sets Enabled to 0 under HKLM\\" + SubKeyPath + ", the Windows Security -> Device security -> Core " +
        "isolation -> Memory integrity switch. Memory integrity checks kernel code inside a virtualised " +
        "environment, which costs some performance, mostly on older CPUs without hardware support for it. " +
        "This is a security tradeoff, stated plainly: it protects against drivers being used to attack the " +
        "kernel, and some anti-cheat and corporate policies require it to stay on. Takes effect after a " +
        "restart. Reverting restores the previous value.",
        "https://guides.example/should-you-disable-vbs-for-gaming/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
