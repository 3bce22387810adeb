/*
 * Defines the Hardware-Accelerated GPU Scheduling tweak as one static registry definition plus a
 * factory. Create wraps that shared Definition in a RegistryTweakBase bound to the caller's state
 * store, and passes on the optional registry and elevation services. The definition targets a
 * LocalMachine DWord value of 2.
 */
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Turns on Hardware-Accelerated GPU Scheduling by writing <c>HwSchMode = 2</c> under
/// <c>HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers</c>.
/// </summary>
public static class HagsTweak
{
    /// <summary>Stable tweak id used by the catalog, the jobs and the state store.</summary>
    public const string TweakId = "latency.hags";

    /// <summary>
    /// The same path is also spliced into the description text, so changing it changes both the
    /// written key and the text shown to the user.
    /// </summary>
    public const string SubKeyPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    /// <summary>2 is on, 1 is off.</summary>
    public const string ValueName = "HwSchMode";

    /// <summary>
    /// Each call builds a new tweak instance around the same Definition; registry and elevation are
    /// passed on exactly as given, null included.
    /// </summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>
    /// Built once during static initialisation; the value 2 and the DWord kind must agree with the
    /// meaning given for ValueName.
    /// </summary>
    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Hardware-Accelerated GPU Scheduling",
        TweakCategory.Windows,
        TweakRisk.Moderate,
        "Sets HwSchMode to 2 under HKLM\\" + SubKeyPath + ", the value behind Settings -> Display -> " +
        "Graphics -> 'Hardware-accelerated GPU scheduling'. The GPU then manages its own memory and " +
        "work queue instead of the CPU doing it, which can lower latency slightly and is required for " +
        "DLSS Frame Generation. The effect varies by game and driver - some titles stutter less, a few " +
        "more - and it needs a GPU and driver that support it (NVIDIA 10-series, AMD RX 5000 and newer). " +
        "Takes effect after a restart. Reverting restores the previous value.",
        "https://guides.example/hardware-accelerated-gpu-scheduling-on-or-off/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        2,
        TweakRegistryValueKind.DWord);
}
