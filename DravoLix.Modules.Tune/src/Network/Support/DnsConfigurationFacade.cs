namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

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
/// Kind of per-adapter registry key.
/// </summary>
public enum AdapterRegistryKeyKind
{
    /// <summary>Per-interface GUID path: <c>HKLM\System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{guid}</c>.</summary>
    TcpipInterface = 0,

    /// <summary>Per-adapter class instance path: <c>HKLM\System\CurrentControlSet\Control\Class\{4D36E972-...}\NNNN</c>.</summary>
    ClassInstance = 1,
}
