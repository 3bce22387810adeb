using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Network.Support;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Disables Windows' allow-the-computer-to-turn-off-this-device-to-save-power behaviour on the
/// active network adapter, by setting <c>PnPCapabilities = 24</c> on that adapter's own driver
/// instance key - the registry equivalent of clearing that one checkbox in
/// Device Manager -> <i>your adapter</i> -> Properties -> Power Management.
///
/// Why this is on a packet-loss checklist at all (and not, say, faster throughput): when Windows
/// is allowed to idle a NIC to save power, waking it back up is a visible hiccup - a brief spike
/// of latency or a burst of dropped packets right when a game wants the next frame's worth of
/// data. Keeping the adapter fully powered removes that specific interruption. It does not add
/// bandwidth, and it does not lower steady-state ping on a connection that was already stable.
///
/// The target is always the <b>active</b> adapter - never a guess at "the main" one: a machine
/// routinely has idle virtual switches, VPN tunnels and docked-station NICs that aren't what
/// anyone means by "my connection", and keying this on the wrong one is a common way these
/// advisories under-deliver.
///
/// <see cref="TweakRisk.Advanced"/>: this changes driver registry state and takes effect only
/// after the adapter reloads (disable/enable it in Device Manager, or reboot) - not a live knob.
///
/// Note the class-GUID path (<c>{4d36e972-e325-11ce-bfc1-08002be10318}</c>) is the standard,
/// documented Windows Network adapters device-setup-class GUID - not a vendor- or machine-specific
/// value - so it points at the right key on every Windows install.
/// </summary>
public static class AdapterPowerSavingTweak
{
    /// <summary>Stable, persisted identifier for this tweak.</summary>
    public const string TweakId = "network.adapter-power-saving";

    /// <summary>The registry value name this tweak reads/writes on the adapter's driver instance key.</summary>
    public const string PnPCapabilitiesValueName = "PnPCapabilities";

    /// <summary>
    /// The exact DWORD this tweak writes: <c>24</c>, the value that corresponds to the cleared
    /// Power Management checkbox. Stated verbatim rather than derived, since a miswired bit
    /// would silently do something other than intended.
    /// </summary>
    public const int PowerManagementDisabledValue = 24;

    /// <summary>Builds the applicable tweak over <see cref="Definition"/>.</summary>
    /// <param name="adapters">Optional override, used by tests to avoid querying real adapters;
    /// defaults to the real facade.</param>
    /// <param name="registry">Optional override, used by tests to avoid touching a real machine's
    /// HKLM; defaults to the real registry facade.</param>
    /// <param name="elevation">Optional override, used by tests to exercise the Administrator-role
    /// gate without touching a real machine's actual token state; defaults to the real facade.</param>
    public static IApplicableTweak Create(
        ITweakStateStore stateStore,
        INetworkAdapterFacade? adapters = null,
        IRegistryFacade?    registry = null,
        IElevationService?  elevation = null) =>
        new AdapterRegistrySetTweakBase(Definition, stateStore, adapters, registry, elevation);

    /// <summary>The generic setting/factory definition this tweak wraps.</summary>
    public static AdapterRegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Network Adapter Power Saving",
        TweakRisk.Advanced,
        "Sets PnPCapabilities = 24 on your active adapter's driver instance key " +
        "under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}, the registry equivalent of clearing " +
        "Device Manager -> your adapter -> Power Management -> 'Allow the computer to turn off this device to save power'. " +
        "When Windows is allowed to idle the NIC down, waking it back up shows up in a game as a brief stall or a burst " +
        "of packet loss rather than as a steady ping increase - which is why it is on our packet-loss checklist. " +
        "Tradeoffs, plainly: the adapter draws idle power it would otherwise have saved, which is a real cost on a " +
        "laptop running on battery, and the change only takes effect after the adapter reloads (disable/enable it in " +
        "Device Manager, or reboot). Device Manager's checkbox remains the authoritative UI for this setting; if it and " +
        "the registry ever disagree, trust the checkbox. No FPS or latency number is quoted because this build has not " +
        "measured one.",
        "https://tweaks-guide.example/how-to-fix-high-ping-and-packet-loss/",
        AdapterRegistryKeyKind.ClassInstance,
        new[]
        {
            new AdapterRegistryValue(
                PnPCapabilitiesValueName,
                PowerManagementDisabledValue,
                TweakRegistryValueKind.DWord),
        });
}
