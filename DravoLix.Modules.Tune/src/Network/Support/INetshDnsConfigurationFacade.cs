using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>
/// Reads and configures one adapter's DNS servers. Abstracted so the DNS tweaks can be proven without
/// touching a real adapter, which is impossible on a headless machine.
/// </summary>
/// <remarks>
/// <para>
/// This exists because DNS cannot be expressed as registry tweaks. A static
/// resolver lives in the adapter's <c>NameServer</c> value (and <c>DhcpNameServer</c> holds
/// what DHCP handed out), but the <i>source mode</i> — static versus DHCP — lives elsewhere, and
/// pointing Windows at a static list is not "write this string under this key". This facade does
/// it through <c>netsh.exe</c>.
/// </para>
/// <para>
/// It follows every convention already set for adapter plumbing: the adapter is the
/// one <see cref="INetworkAdapterFacade.TryGetPrimaryAdapter"/> resolved; a missing hive value simply
/// means the adapter carries no static list, which is not an error.
/// </para>
/// </remarks>
public interface IDnsConfigurationFacade
{
    /// <summary>Reads the adapter's current DNS configuration. NEVER throws.</summary>
    DnsConfiguration TryRead(NetworkAdapterDescriptor adapter);

    /// <summary>
    /// Configures the adapter to use the supplied resolvers, in order, as a static list.
    /// Returns <see langword="false"/> rather than throwing when the change is refused.
    /// </summary>
    bool SetStaticServers(NetworkAdapterDescriptor adapter, IReadOnlyList<string> servers);

    /// <summary>
    /// Returns the adapter to obtaining its DNS servers from DHCP — the same state
    /// <c>DnsSetTweakBase.RemoveCustomServers</c> writes when no prior static list existed. It does NOT attempt
    /// to recover a third-party resolver that was configured before any of this ran; that state is gone and a
    /// fabricated "restored" value would be worse than the truthful one.
    /// </summary>
    bool RestoreDhcp(NetworkAdapterDescriptor adapter);
}

/// <summary>
/// The netsh-backed <see cref="IDnsConfigurationFacade"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Read.</b> A non-empty <c>NameServer</c> means a static list is configured; otherwise
/// <c>DhcpNameServer</c> is the live DHCP answer. Both are plain registry reads, so Detect is as
/// side-effect-free as every other tweak's.
/// </para>
/// <para>
/// <b>Write.</b> Static configuration is netsh, because
/// "static, and here are two servers" is a multi-step configuration change and the registry value is
/// its <i>outcome</i>, not its instruction. Any failure, including a thrown one, is reported as
/// <see langword="false"/>.
/// </para>
/// </remarks>
public sealed class NetshDnsConfigurationFacade : IDnsConfigurationFacade
{
    /// <summary>
    /// The shared instance uses the real registry and the real netsh.exe.
    /// </summary>
    public static readonly NetshDnsConfigurationFacade Instance = new(netshRunner: null);

    private static readonly char[] ServerListSeparators = { ',', ' ', ';' };

    private readonly IRegistryFacade _registry;
    private readonly Func<string, int> _runNetsh;

    public NetshDnsConfigurationFacade(IRegistryFacade? registry = null, Func<string, int>? netshRunner = null)
    {
        _registry = registry ?? Win32RegistryFacade.Instance;
        _runNetsh = netshRunner ?? RunNetsh;
    }

    public DnsConfiguration TryRead(NetworkAdapterDescriptor adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        try
        {
            // A non-empty static list takes precedence; DhcpNameServer is consulted only when
            // NameServer is absent or blank.
            var staticServers = ReadServerList(adapter, "NameServer");
            if (staticServers.Count > 0)
                return new DnsConfiguration(DnsConfigurationSource.Static, staticServers);

            var dhcpServers = ReadServerList(adapter, "DhcpNameServer");
            // This reports Dhcp even when DhcpNameServer is missing, in which case the server list
            // is empty.
            return new DnsConfiguration(DnsConfigurationSource.Dhcp, dhcpServers);
        }
        catch
        {
            // Any failure while reading becomes Unknown, never Dhcp, so callers can tell "could
            // not read" apart from "uses DHCP".
            return DnsConfiguration.Unknown;
        }
    }

    public bool SetStaticServers(NetworkAdapterDescriptor adapter, IReadOnlyList<string> servers)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(servers);
        // An empty list is refused before any command runs.
        if (servers.Count == 0) return false;

        // Only plain addresses and a name that cannot break out of its quotes reach the command line.
        if (!IsSafeAdapterName(adapter.Name) || !servers.All(s => IPAddress.TryParse(s, out _))) return false;

        try
        {
            // netsh, not a registry write. "Static, and here are two servers" is not something a single
            // value can express, and writing the servers without setting the source mode leaves the
            // adapter on DHCP with an unused list waiting inside it. Additional servers are appended as
            // index 2+ rather than joined into one argument, which is the form netsh accepts.
            var primary = _runNetsh(
                $"interface ipv4 set dnsservers name=\"{adapter.Name}\" source=static address={servers[0]} register=primary validate=no");
            // If the primary server fails, no additional servers are attempted.
            if (primary != 0) return false;

            for (var i = 1; i < servers.Count; i++)
            {
                // netsh indexes are 1-based with the primary at 1, so servers[1] becomes index=2
                // and servers[2] becomes index=3.
                var secondary = _runNetsh(
                    $"interface ipv4 add dnsservers name=\"{adapter.Name}\" address={servers[i]} index={i + 1} validate=no");
                if (secondary != 0) return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool RestoreDhcp(NetworkAdapterDescriptor adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        if (!IsSafeAdapterName(adapter.Name)) return false;
        try
        {
            return _runNetsh(
                       $"interface ipv4 set dnsservers name=\"{adapter.Name}\" source=dhcp") == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSafeAdapterName(string? name) =>
        name is null || name.IndexOfAny(new[] { '"', '\r', '\n' }) < 0;

    private IReadOnlyList<string> ReadServerList(NetworkAdapterDescriptor adapter, string valueName)
    {
        var read = _registry.TryReadValue(TweakRegistryHive.LocalMachine, adapter.TcpipInterfaceSubKeyPath, valueName);
        if (!read.Found || read.Value is not string raw || string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();

        // DhcpNameServer uses spaces, a static NameServer uses commas. Split on either and drop empties.
        return raw.Split(ServerListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static int RunNetsh(string arguments)
    {
        using var process = new System.Diagnostics.Process();
        process.StartInfo = new System.Diagnostics.ProcessStartInfo("netsh.exe", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // A process that fails to start reports -1, which every caller treats as failure because
        // only 0 counts as success.
        if (!process.Start()) return -1;

        // Redirected output is read and discarded; only the exit code carries the result.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        // The wait is capped at 15 seconds, and a timeout reports -1, so a stuck netsh fails the
        // operation rather than blocking it indefinitely.
        return process.WaitForExit(15000) ? process.ExitCode : -1;
    }
}

/// <summary>A resolved view of one adapter's DNS configuration.</summary>
public sealed record DnsConfiguration(DnsConfigurationSource Source, IReadOnlyList<string> ServerAddresses)
{
    /// <summary>"Could not determine", which is reported as such rather than as DHCP.</summary>
    public static DnsConfiguration Unknown { get; } =
        new(DnsConfigurationSource.Unknown, Array.Empty<string>());
}
