namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>
/// Where an adapter's resolved DNS server list came from. Carried as evidence so the DNS
/// privacy tweaks, which are deliberately NOT CreateToggleable, never present a DHCP
/// resolver as though they had configured it.
/// </summary>
public enum DnsConfigurationSource
{
    /// <summary>A static (manual) server list is configured on the adapter.</summary>
    Static = 2,

    /// <summary>The adapter is in a DHCP state, so its resolver came from DHCP.</summary>
    Dhcp = 1,

    /// <summary>
    /// The adapter's configuration could not be read. Distinct from <see cref="Dhcp"/>:
    /// "could not determine" is a real and useful answer, while "DHCP" would be a lie.
    /// </summary>
    Unknown = 0,
}
