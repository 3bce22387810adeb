/*
 * Test doubles for the Tune facades that keep power-plan values, installed schemes, DNS settings
 * and memory readings in plain fields. Tweaks can be driven through them, and their effects read
 * back, without touching the machine.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;
using DravoLix.Modules.Tune.Tweaks.Network.Support;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;
using DravoLix.Modules.Tune.Tweaks.Windows.Support;

namespace DravoLix.Tests.Tune;

/// <summary>One power scheme's AC/DC value indexes, keyed by setting.</summary>
internal sealed class FakePowerPlan : IPowerPlanFacade
{
    /// <summary>
    /// Reads and writes ignore the scheme and subgroup arguments, so every scheme shares the one
    /// Values map, keyed by setting alone.
    /// </summary>
    public Guid Active { get; set; } = Guid.NewGuid();
    public Dictionary<Guid, (uint Ac, uint Dc)> Values { get; } = new();

    public Guid? TryGetActiveSchemeGuid() => Active;

    /// <summary>
    /// A setting that was never seeded or written reads as NotFound, for AC and DC alike.
    /// </summary>
    public PowerPlanReadResult TryReadAcValueIndex(Guid scheme, Guid subGroup, Guid setting)
        => Values.TryGetValue(setting, out var v) ? new(true, v.Ac) : PowerPlanReadResult.NotFound;

    public PowerPlanReadResult TryReadDcValueIndex(Guid scheme, Guid subGroup, Guid setting)
        => Values.TryGetValue(setting, out var v) ? new(true, v.Dc) : PowerPlanReadResult.NotFound;

    public bool WriteAcValueIndex(Guid scheme, Guid subGroup, Guid setting, uint value)
    {
        // Replaces only the AC half. For a setting not yet present, the DC half comes from the
        // default tuple and is 0, so writing 1 into an empty map leaves (1, 0).
        Values[setting] = (value, Values.GetValueOrDefault(setting).Dc);
        return true;
    }

    public bool WriteDcValueIndex(Guid scheme, Guid subGroup, Guid setting, uint value)
    {
        Values[setting] = (Values.GetValueOrDefault(setting).Ac, value);
        return true;
    }

    /// <summary>
    /// Always succeeds and changes nothing.
    /// </summary>
    public bool ActivateScheme(Guid schemeGuid) => true;
}

/// <summary>The installed power schemes; activating one that is not installed fails.</summary>
internal sealed class FakePowerSchemes(params Guid[] installed) : IPowerSchemeFacade
{
    public HashSet<Guid> Installed { get; } = new(installed);
    /// <summary>
    /// The first scheme passed in starts out active, so the constructor needs at least one guid.
    /// </summary>
    public Guid Active { get; set; } = installed[0];

    public Guid? TryGetActiveSchemeGuid() => Active;

    public bool TrySetActiveScheme(Guid schemeGuid)
    {
        // A scheme that is not installed is refused, and the active scheme stays as it was.
        if (!Installed.Contains(schemeGuid)) return false;
        Active = schemeGuid;
        return true;
    }

    public string? TryGetSchemeFriendlyName(Guid schemeGuid) => null;

    /// <summary>
    /// Ignores the source and installs a new random guid. This is how a tweak that copies a scheme
    /// raises Installed.Count from 1 to 2.
    /// </summary>
    public Guid? TryDuplicateScheme(Guid sourceSchemeGuid)
    {
        var copy = Guid.NewGuid();
        Installed.Add(copy);
        return copy;
    }

    /// <summary>
    /// Returns false for a guid that is not installed.
    /// </summary>
    public bool TryDeleteScheme(Guid schemeGuid) => Installed.Remove(schemeGuid);
}

internal sealed class FakeAdapters : INetworkAdapterFacade
{
    public static readonly NetworkAdapterDescriptor Ethernet = new(
        "{11111111-2222-3333-4444-555555555555}", "Ethernet", "Test NIC",
        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{11111111-2222-3333-4444-555555555555}",
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001");

    /// <summary>
    /// Always the same adapter, never null.
    /// </summary>
    public NetworkAdapterDescriptor? TryGetPrimaryAdapter() => Ethernet;
}

/// <summary>One adapter's DNS configuration in memory.</summary>
internal sealed class FakeDns(DnsConfiguration initial) : IDnsConfigurationFacade
{
    public DnsConfiguration Current { get; private set; } = initial;

    public DnsConfiguration TryRead(NetworkAdapterDescriptor adapter) => Current;

    public bool SetStaticServers(NetworkAdapterDescriptor adapter, IReadOnlyList<string> servers)
    {
        // Copies the list into a new array, so the caller's list can change later without altering
        // Current.
        Current = new DnsConfiguration(DnsConfigurationSource.Static, servers.ToArray());
        return true;
    }

    public bool RestoreDhcp(NetworkAdapterDescriptor adapter)
    {
        // Always sets the same single server. It equals the server list of the DHCP case in the
        // DNS test, so a revert back to DHCP compares equal there.
        Current = new DnsConfiguration(DnsConfigurationSource.Dhcp, ["192.168.1.1"]);
        return true;
    }
}

internal sealed class FakeMemoryProfile(MemoryProbeReading reading) : IMemoryProfileProbe
{
    public MemoryProbeReading TryRead() => reading;
}

internal sealed class FakeMemoryStatus(ulong? availableBytes) : IMemoryStatusProvider
{
    /// <summary>
    /// A null available amount yields no reading at all; otherwise the total is fixed at 16 GiB (16
    /// &lt;&lt; 30 bytes).
    /// </summary>
    public PhysicalMemoryReading? TryRead()
        => availableBytes is { } available ? new PhysicalMemoryReading(16UL << 30, available) : null;
}

internal sealed class FakeStandbyList(ulong? standbyBytes) : IStandbyListFacade
{
    public ulong? TryGetStandbyBytes() => standbyBytes;

    /// <summary>
    /// Clearing always fails, so these doubles only serve detection.
    /// </summary>
    public StandbyListClearResult TryClear() => StandbyListClearResult.Failed("not in tests");
}
