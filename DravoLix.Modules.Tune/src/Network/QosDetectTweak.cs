using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Detect-only check for a <c>NonBestEffortLimit</c> Quality of Service policy override under
/// <c>HKLM\SOFTWARE\Policies\Microsoft\Windows\Psched</c>. <b>Not applicable as a tweak - there is
/// deliberately no Apply</b>.
///
/// The popular version of this tweak ("Windows reserves 20% of your bandwidth - set NonBestEffortLimit
/// to 0 and get it back") is myth-tier advice. The Psched provider only holds that bandwidth back for
/// applications that explicitly reserve it through the QoS API, and only while the link is saturated -
/// games do not, so setting this value changes nothing measurable: nothing is being withheld in the
/// first place, and no gaming workload withholds any. What actually helps under bandwidth competition is real
/// QoS, configured on your router, which prioritises your PC's (or the game's) traffic above bulk
/// transfers.
///
/// This tweak reads whether an override is present and says so plainly, so you can make an informed
/// decision: leave it alone, or delete it if a previous "optimizer" wrote it and you want the machine
/// back on the Windows default.
/// </summary>
public sealed class QosDetectTweak : NetworkDetectOnlyTweakBase
{
    /// <summary>
    /// This id is how hosts and the catalog refer to the entry. It stores no state, because there
    /// is no Apply.
    /// </summary>
    public const string TweakId = "network.qos";

    /// <summary>
    /// The key Windows documents for QoS policy overrides. <c>HKCU</c> carries a separate copy under the
    /// same path; this entry inspects the machine-wide key only, because that is the one the popular
    /// advice writes to and the only one that would matter.
    /// </summary>
    public const string PschedPolicySubKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Psched";

    /// <summary>
    /// This value name is read verbatim from the policy key.
    /// </summary>
    public const string NonBestEffortLimitValueName = "NonBestEffortLimit";

    private readonly IRegistryFacade _registry;

    public QosDetectTweak(IRegistryFacade? registry = null)
        : base(
            TweakId,
            "QoS Packet Scheduler Reservation",
            TweakRisk.Safe,
            "Reports whether a NonBestEffortLimit policy override exists under " +
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Psched. Tier1Tune does not offer an Apply for " +
            "this on purpose: the popular version of this tweak - 'Windows reserves 20% of your bandwidth, " +
            "set this to 0 to reclaim it' - is a myth. The QoS Packet Scheduler only holds bandwidth back " +
            "for applications that explicitly reserve it through the QoS API, and only while the link is " +
            "saturated; games do not, so there is nothing being taken and nothing to give back. Setting the " +
            "value changes no measurable behaviour on a normal gaming PC. Real QoS - the kind that actually " +
            "helps when a housemate starts a download mid-match - is configured on your router, by " +
            "prioritising your PC or your game's traffic above bulk transfers. This entry exists so you " +
            "can see whether a past 'optimizer' or a group policy left an override behind on your " +
            "machine, not so you can add one.",
            "https://guides.example/how-to-optimize-your-internet-connection-for-gaming/")
    {
        _registry = registry ?? Win32RegistryFacade.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        // Only HKLM is read. A value present under HKCU alone reports NotApplied.
        var read = _registry.TryReadValue(
            TweakRegistryHive.LocalMachine,
            PschedPolicySubKeyPath,
            NonBestEffortLimitValueName);

        // Here Applied means only that the value exists, whatever it holds, including 0. Nothing
        // in this tool writes it, so Applied never means this entry applied it. The raw value is
        // shown as read, and nothing is written either way.
        var applied = read.Found;
        return Task.FromResult(new TweakDetectionResult(
            applied ? TweakState.Applied : TweakState.NotApplied,
            applied
                ? $"A QoS policy override is present: {NonBestEffortLimitValueName} = {read.Value}. " +
                  "Something has written this - a past tweak tool or a group policy. It is not doing " +
                  "anything useful either way; the setting is safe to leave alone, and safe to delete if " +
                  "you want the machine back on the Windows default. Router-side QoS is the lever that " +
                  "actually prioritises game traffic."
                : "No QoS policy override is present - this machine is on the Windows default, which is " +
                  "the correct state. The 'Windows reserves 20% of your bandwidth' claim this value is " +
                  "associated with is a myth; nothing needs to be set here. Configure QoS on your router " +
                  "instead if downloads are competing with your game.",
            DateTimeOffset.UtcNow));
    }
}
