using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Disables Windows' multimedia network packet throttle by writing
/// <c>NetworkThrottlingIndex = 0xFFFFFFFF</c> under
/// <c>HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile</c>
/// (see below for why, and how this differs from the QoS entry's own key).
/// </summary>
public static class NetworkThrottlingTweak
{
    /// <summary>
    /// This id keys the stored prior value, so renaming it orphans existing state.
    /// </summary>
    public const string TweakId = "network.throttling-index";

    /// <summary>
    /// The key Multimedia Class Scheduler (MMCSS) reads a network throttling index from.
    /// Deliberately a DIFFERENT key from the one the QoS entry inspects
    /// (<c>QosDetectTweak.PschedPolicySubKeyPath</c>/<c>NonBestEffortLimit</c>) - the widely
    /// repeated "Windows reserves 20% of your bandwidth" claim is a myth about that unrelated
    /// Qos Packet Scheduler value, and this entry does NOT make that claim about itself: it describes a
    /// real, documented scheduler throttle (10 network packets/ms by default while a multimedia
    /// application - a foreground game qualifies - is running) and states plainly that it mostly
    /// matters on a system already stressing network processing.
    /// </summary>
    public const string SubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// This registry value name must stay exact, since a different name creates a new value that
    /// nothing reads.
    /// </summary>
    public const string ValueName = "NetworkThrottlingIndex";

    /// <summary>Builds the live tweak. Registry/elevation seams are for tests; null = real Win32/Windows.</summary>
    public static IApplicableTweak Create(
        ITweakStateStore stateStore,
        IRegistryFacade? registry = null,
        IElevationService? elevation = null) =>
        new RegistryTweakBase(Definition, stateStore, registry, elevation);

    /// <summary>
    /// 0xFFFFFFFF does not fit in an int, so unchecked reinterprets the bits as -1. Written as a
    /// DWORD, those bits land as 0xFFFFFFFF, the disabled setting. A checked cast would throw
    /// instead.
    /// </summary>
    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Network Throttling Index (MMCSS)",
        TweakCategory.Network,
        TweakRisk.Moderate,
        "Sets NetworkThrottlingIndex to 0xFFFFFFFF (disabled) under HKLM\\" + SubKeyPath + ". By default " +
        "Windows' multimedia scheduler (MMCSS) caps best-effort network packet processing to 10 packets " +
        "per millisecond whenever a multimedia-tagged process - a foreground game qualifies - is running, " +
        "so that network-heavy background work cannot starve audio/video processing. Disabling the " +
        "throttle removes that cap entirely. This is a different value from the QoS 'Windows reserves " +
        "20% of your bandwidth' claim our QoS entry debunks - that one is a myth about a different key; " +
        "this one is a real, if narrow, throttle that mostly matters on a system already stressing " +
        "network processing (background downloads, streaming, a busy home server) while gaming. On a " +
        "typical desktop with headroom to spare, do not expect a noticeable change. We do not have an " +
        "article dedicated to this specific value; the linked internet-optimization guide covers the " +
        "broader network picture and does not single this key out. Reverting restores whatever the value " +
        "was before, or removes it entirely if it was not there.",
        "https://guides.example/how-to-optimize-your-internet-connection-for-gaming/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        unchecked((int)0xFFFFFFFFu),
        TweakRegistryValueKind.DWord);
}
