using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Turns off Windows' pointer acceleration ("Enhance pointer precision") by writing
/// <c>MouseSpeed = "0"</c> under <c>HKCU\Control Panel\Mouse</c>.
/// </summary>
public static class MouseAccelerationTweak
{
    /// <summary>Stable tweak id used by the catalog, the jobs and the state store.</summary>
    public const string TweakId = "latency.mouse-acceleration";

    public const string SubKeyPath = @"Control Panel\Mouse";

    /// <summary>A string value: "1" is acceleration on, "0" off.</summary>
    public const string ValueName = "MouseSpeed";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Mouse Acceleration (Enhance Pointer Precision)",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets MouseSpeed to 0 under HKCU\\Control Panel\\Mouse - the value behind the 'Enhance pointer " +
        "precision' checkbox. With it on, a fast flick moves the cursor further than a slow one over the " +
        "same distance, which fights muscle memory. Scope, honestly: most shooters read raw input and " +
        "ignore this setting in-game, so it matters for the desktop, menus and games that use the " +
        "Windows cursor. Windows reads the value at sign-in, so sign out and back in for it to take " +
        "effect. Reverting restores the previous value.",
        "https://guides.example/how-to-disable-mouse-acceleration-windows/",
        TweakRegistryHive.CurrentUser,
        SubKeyPath,
        ValueName,
        "0",
        TweakRegistryValueKind.String);
}
