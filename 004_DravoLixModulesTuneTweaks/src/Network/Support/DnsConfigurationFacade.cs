namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>Where an adapter's DNS configuration comes from.</summary>
public enum DnsConfigurationSource
{
    /// <summary>Can't determine the source.</summary>
    Unknown = 0,

    /// <summary>Assigned automatically by DHCP.</summary>
    Dhcp = 1,

    /// <summary>Static configuration.</summary>
    Static = 2,
}

/// <summary>
/// Finds the network adapter the tune tweaks target.
/// Abstracted so tweak unit tests can pin a single fake adapter.
/// </summary>
public interface INetworkAdapterFacade
{
    /// <summary>Returns the primary adapter, or <c>null</c> when there is none.</summary>
    NetworkAdapterDescriptor? TryGetPrimaryAdapter();
}

/// <summary>
/// Abstracts the per-adapter DNS read/write primitives the tune tweaks need, so unit
/// tests can use a fake that records calls in memory.
/// </summary>
public interface IDnsConfigurationFacade
{
    /// <summary>Reads the current DNS configuration for <paramref name="adapter"/>.</summary>
    DnsConfiguration TryRead(NetworkAdapterDescriptor adapter);

    /// <summary>Writes the given static DNS servers; returns <c>true</c> on success.</summary>
    bool SetStaticServers(NetworkAdapterDescriptor adapter, IReadOnlyList<string> servers);

    /// <summary>Removes the static-DNS config + restores the DHCP default; returns <c>true</c> on success.</summary>
    bool RestoreDhcp(NetworkAdapterDescriptor adapter);
}

/// <summary>
/// Kind of per-adapter registry key.
/// </summary>
public enum AdapterRegistryKeyKind
{
    /// <summary>Per-interface GUID path: <c>HKLM\System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{guid}</c>.</summary>
    TcpipInterface = 0,

    /// <summary>Per-adapter class instance path: <c>HKLM\System\CurrentControlSet\Control\Class\{4D36E972-...}\NNNN</c>.</summary>
    ClassInstance = 1,
}
