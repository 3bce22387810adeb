using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Stops Windows Update sharing downloads with other PCs by writing the <c>DODownloadMode = 0</c> policy.
/// </summary>
public static class DeliveryOptimizationTweak
{
    /// <summary>Stable tweak id used by the catalog and the state store.</summary>
    public const string TweakId = "windows.delivery-optimization";

    /// <summary>HKLM path of the key the value lives under.</summary>
    public const string SubKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";

    public const string ValueName = "DODownloadMode";

    public static IApplicableTweak Create(ITweakStateStore stateStore, IRegistryFacade? registry = null, IElevationService? elevation = null)
        => new RegistryTweakBase(Definition, stateStore, registry, elevation);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Delivery Optimization (Update Sharing)",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Sets the DODownloadMode policy to 0 under HKLM\\" + SubKeyPath + ", so Windows and Store updates " +
        "download over plain HTTP from Microsoft only, without peer-to-peer sharing. With sharing on, your " +
        "PC may upload update pieces to other PCs - on your network or, depending on settings, the " +
        "internet - which can use upload bandwidth while you play. Updates themselves keep working. " +
        "Reverting restores the previous value, or removes the policy if it was not there.",
        "https://guides.example/how-to-optimize-your-internet-connection-for-gaming/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        0,
        TweakRegistryValueKind.DWord);
}
