using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Turns off Virtualization-Based Security by writing <c>EnableVirtualizationBasedSecurity = 0</c> under <c>...\Control\DeviceGuard</c>.
/// </summary>
public static class VbsTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.vbs";

    /// <summary>HKLM path of the key the value lives under.</summary>
    public const string SubKeyPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";

    /// <summary>
    /// Registry value the tweak writes; Definition sets it to 0 as a DWORD under SubKeyPath in
    /// HKLM.
    /// </summary>
    public const string ValueName = "EnableVirtualizationBasedSecurity";

    /// <summary>
    /// Each call wraps the shared Definition in a new tweak; the registry and elevation arguments
    /// are passed on as given, null included.
    /// </summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>
    /// Built from TweakId, SubKeyPath and ValueName, so the catalog entry and the public constants
    /// always name the same value.
    /// </summary>
    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Virtualization-Based Security (VBS)",
        TweakCategory.Windows,
        TweakRisk.Advanced,
        "Sets EnableVirtualizationBasedSecurity to 0 under HKLM\\" + SubKeyPath + ". VBS runs parts of " +
        "Windows inside a hypervisor to isolate security secrets; the hypervisor layer costs a few percent " +
        "of performance in CPU-bound games, more on older CPUs. This is a security tradeoff: credential " +
        "protection and Memory integrity depend on it, and where VBS was switched on with a UEFI lock or by " +
        "an organisation's policy this value does not turn it off. Takes effect after a restart. Reverting " +
        "restores the previous value.",
        "https://guides.example/should-you-disable-vbs-for-gaming/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
