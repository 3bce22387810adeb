using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>
/// Production <see cref="INetworkAdapterFacade"/>: the active adapter is the one that is up and
/// carries an IPv4 default gateway (wired before wireless before anything else), never an idle
/// virtual switch or tunnel. Its registry keys are located read-only; any failure reads as "no
/// adapter" rather than throwing.
/// </summary>
public sealed class Win32NetworkAdapterFacade : INetworkAdapterFacade
{
    /// <summary>Shared default instance.</summary>
    public static readonly Win32NetworkAdapterFacade Instance = new();

    private const string TcpipInterfacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    /// <summary>The Network adapters device-setup class; each NNNN subkey is one adapter's driver instance.</summary>
    private const string NetworkClassPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>The adapter's TCP/IP interface key, named after its interface GUID.</summary>
    public static string BuildTcpipInterfacePath(string adapterId) => TcpipInterfacesPath + "\\" + adapterId;

    /// <inheritdoc/>
    public NetworkAdapterDescriptor? TryGetPrimaryAdapter()
    {
        try
        {
            NetworkInterface? primary = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                            && n.GetIPProperties().GatewayAddresses.Any(g =>
                                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any)))
                .OrderBy(n => n.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => 0,
                    NetworkInterfaceType.Wireless80211 => 1,
                    _ => 2,
                })
                .FirstOrDefault();
            if (primary is null)
            {
                return null;
            }

            return new NetworkAdapterDescriptor(
                primary.Id,
                primary.Name,
                primary.Description,
                BuildTcpipInterfacePath(primary.Id),
                FindClassInstancePath(primary.Id)!);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The driver instance key whose NetCfgInstanceId is the adapter's GUID, or null when none
    /// matches (the tweaks then report the key as unresolvable).
    /// </summary>
    private static string? FindClassInstancePath(string adapterId)
    {
        using RegistryKey? classKey = Registry.LocalMachine.OpenSubKey(NetworkClassPath);
        if (classKey is null)
        {
            return null;
        }

        foreach (string instance in classKey.GetSubKeyNames())
        {
            try
            {
                using RegistryKey? instanceKey = classKey.OpenSubKey(instance);
                if (string.Equals(instanceKey?.GetValue("NetCfgInstanceId") as string, adapterId, StringComparison.OrdinalIgnoreCase))
                {
                    return NetworkClassPath + "\\" + instance;
                }
            }
            catch
            {
                // The "Properties" subkey is not readable by standard users; skip it.
            }
        }

        return null;
    }
}
