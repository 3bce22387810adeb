using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Network.Support;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Disables Nagle's algorithm on the primary network adapter by writing two values under that
/// adapter's TCP/IP interface key (see <see cref="AdapterRegistryTweakDefinition"/> for the shared
/// discovery/capture/apply/revert mechanics).
///
/// The entry is honest about scope, unlike most "disable Nagle" guides: it only affects TCP traffic,
/// it does nothing for UDP (which is what most modern shooters and big multiplayer games use, so
/// many guides applying it are optimizing a protocol the game doesn't use), and games that already
/// set TCP_NODELAY in their own code - plenty of titles do - are unaffected either way. No claimed
/// percentage or latency figure is attributed anywhere, because this build has not measured one.
/// </summary>
public static class NagleTweak
{
    /// <summary>
    /// This id keys this tweak's stored state, so renaming it orphans existing snapshots.
    /// </summary>
    public const string TweakId = "network.nagle";

    /// <summary>
    /// These names are written verbatim as registry value names under the adapter's key. A spelling
    /// change writes a different value and leaves the old one in place.
    /// </summary>
    public const string TcpNoDelayValueName = "TCPNoDelay";
    public const string TcpAckFrequencyValueName = "TcpAckFrequency";

    /// <summary>Builds the live tweak. Registry/adapter/elevation seams are for tests; null = real Win32/Windows.</summary>
    public static IApplicableTweak Create(
        ITweakStateStore stateStore,
        INetworkAdapterFacade? adapters = null,
        IRegistryFacade? registry = null,
        IElevationService? elevation = null) =>
        new AdapterRegistrySetTweakBase(
            Definition,
            stateStore,
            adapters,
            registry,
            elevation);

    /// <summary>
    /// Both values are written as DWORD 1 under the per-adapter TCP/IP interface key selected by
    /// TcpipInterface, so only the primary adapter is affected and other adapters keep their
    /// settings.
    /// </summary>
    public static AdapterRegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Nagle's Algorithm (TCP No Delay)",
        TweakRisk.Safe,
        "Writes TCPNoDelay = 1 and TcpAckFrequency = 1 under your active adapter's key in " +
        "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces. Nagle's algorithm is " +
        "a TCP feature that briefly holds small outgoing packets back so it can bundle them - good for " +
        "bulk transfers, unhelpful for the stream of tiny, time-sensitive packets a game sends. " +
        "TCPNoDelay = 1 tells Windows to send them immediately; TcpAckFrequency = 1 stops the matching " +
        "delay on acknowledgements. Scope, honestly: this only affects TCP, most modern shooters use UDP " +
        "and are unaffected, and many TCP games already set TCP_NODELAY in their own code - so it " +
        "changes nothing in a lot of titles. It is also not a fix for real network problems; high ping, " +
        "packet loss and Wi-Fi interference cost far more than Nagle ever will, and should be dealt " +
        "with first. Requires a reboot (or an adapter disable/enable) to take effect. No performance " +
        "figure is quoted here because this build has not measured one.",
        "https://guides.example/disable-nagles-algorithm-to-reduce-game-lag/",
        AdapterRegistryKeyKind.TcpipInterface,
        [
            new(TcpNoDelayValueName, 1, TweakRegistryValueKind.DWord),
            new(TcpAckFrequencyValueName, 1, TweakRegistryValueKind.DWord),
        ]);
}
