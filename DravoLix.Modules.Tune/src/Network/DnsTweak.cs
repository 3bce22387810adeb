using System.Text.Json;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Network.Support;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// The route a <see cref="DnsTweakSnapshot"/> was captured from, recorded alongside the adapter and
/// the current DNS configuration so <see cref="DnsTweak.RevertAsync"/> can restore the adapter onto
/// exactly that route - a fixed static pair if one was in place, or DHCP if the adapter was
/// configured automatically.
/// </summary>
public sealed record DnsTweakSnapshot(
    string AdapterId,
    string AdapterName,
    DnsConfigurationSource Source,
    IReadOnlyList<string> ServerAddresses);

/// <summary>
/// Sets the primary adapter's DNS configuration to a fixed static pair of well-known public
/// resolvers (Cloudflare <c>1.1.1.1</c>/<c>1.0.0.1</c> by default).
///
/// Scope, as stated in the entry: DNS resolves names at launcher login, patch download,
/// matchmaking, and page load. It is NOT in the path of your gameplay packets, so it never changes
/// your ping once you are connected to a match - it changes how quickly and to what you reach the
/// launcher, patch servers and the web. The entry's explanation says so plainly and adds no fabricated
/// performance figure.
///
/// Detection distinguishes three situations: DHCP-offered (automatic) DNS, a static list that
/// already matches <see cref="DesiredServers"/>, and a static list that does not.
/// <see cref="ApplyAsync"/> is idempotent: it records the prior route as a snapshot (keyed on the
/// adapter's GUID) only on the first apply, and re-applying on an already-matching adapter simply
/// rewrites the same pair. Reverting restores the adapter onto exactly the route captured at that
/// first apply, and is a clean no-op if there is no prior state on record.
/// </summary>
public sealed class DnsTweak : IApplicableTweak
{
    /// <summary>
    /// This id keys the snapshot in the state store for load, save and clear, so renaming it
    /// orphans any snapshot already recorded and leaves revert with nothing to restore.
    /// </summary>
    public const string TweakId = "network.dns";

    /// <summary>
    /// Cloudflare's public resolvers. The "explicit, well-known public DNS" the entry can offer,
    /// deliberately fixed rather than user-chosen.
    /// </summary>
    public static IReadOnlyList<string> DefaultServers { get; } = ["1.1.1.1", "1.0.0.1"];

    /// <summary>
    /// The same options serialize and deserialize the snapshot, so any change here must still read
    /// payloads written by earlier runs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly ITweakStateStore _stateStore;
    private readonly INetworkAdapterFacade _adapters;
    private readonly IDnsConfigurationFacade _dns;
    private readonly IElevationService _elevation;
    private readonly IReadOnlyList<string> _desiredServers;

    public DnsTweak(
        ITweakStateStore stateStore,
        INetworkAdapterFacade? adapters = null,
        IDnsConfigurationFacade? dns = null,
        IElevationService? elevation = null,
        IReadOnlyList<string>? desiredServers = null)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _adapters = adapters ?? Win32NetworkAdapterFacade.Instance;
        _dns = dns ?? NetshDnsConfigurationFacade.Instance;
        _elevation = elevation ?? WindowsElevationService.Instance;
        // A null list falls back to the default pair. An empty list is rejected here, so every
        // later write always has at least one server.
        _desiredServers = desiredServers ?? DefaultServers;
        if (_desiredServers.Count == 0)
        {
            throw new ArgumentException("At least one DNS server must be specified.", nameof(desiredServers));
        }
    }

    public string Id => TweakId;

    public string Name => "DNS Resolvers";

    public TweakCategory Category => TweakCategory.Network;

    public TweakRisk Risk => TweakRisk.Moderate;

    public string Explanation =>
        "Sets your active adapter's DNS resolvers to " + string.Join(" and ", _desiredServers) +
        " instead of the ones DHCP supplies, using netsh - and records whether you were on DHCP or " +
        "on a static list first, so revert puts back exactly that. Scope, stated plainly: DNS " +
        "resolves names to addresses at launcher login, patch download, matchmaking and page load. " +
        "It is not in the path of your gameplay packets, so it does not change your in-game ping " +
        "once you are connected to a match - any guide claiming otherwise is wrong. What a slow or " +
        "hijacking ISP resolver actually costs you is lookup time and sometimes a worse download " +
        "endpoint. Tradeoff: static resolvers ignore whatever your local network wants to resolve " +
        "privately, so this can break corporate VPN name resolution, router-local hostnames, and " +
        "parental-control filtering. No latency figure is quoted because this build has not " +
        "measured one.";

    public string ArticleUrl => "https://guides.example/how-to-optimize-your-internet-connection-for-gaming/";

    public TweakImpact? LastMeasuredImpact => null;

    /// <summary>The exact servers this tweak pins the adapter to. Exposed for tests.</summary>
    public IReadOnlyList<string> DesiredServers => _desiredServers;

    /// <inheritdoc />
    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var adapter = _adapters.TryGetPrimaryAdapter();
            if (adapter is null)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    "No active network adapter could be identified, so DNS configuration cannot be read.",
                    DateTimeOffset.UtcNow));
            }

            // An unreadable configuration is reported as Unknown rather than NotApplied, so the UI
            // never offers an apply based on a guess.
            var configuration = _dns.TryRead(adapter);
            if (configuration.Source == DnsConfigurationSource.Unknown)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    $"DNS configuration for adapter '{adapter.Name}' could not be read.",
                    DateTimeOffset.UtcNow));
            }

            var matches = configuration.Source == DnsConfigurationSource.Static
                && configuration.ServerAddresses.SequenceEqual(_desiredServers, StringComparer.OrdinalIgnoreCase);

            // An adapter with no servers at all shows "none" rather than an empty gap in the
            // summary.
            var servers = configuration.ServerAddresses.Count > 0
                ? string.Join(", ", configuration.ServerAddresses)
                : "none";
            var summary = $"Adapter '{adapter.Name}': DNS source {configuration.Source}, servers {servers} " +
                $"(desired: static {string.Join(", ", _desiredServers)}).";
            return Task.FromResult(new TweakDetectionResult(
                matches ? TweakState.Applied : TweakState.NotApplied,
                summary,
                DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being folded into an Unknown
            // detection result.
            throw;
        }
        catch (Exception ex)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                $"Detection failed for '{Name}': {ex.Message}",
                DateTimeOffset.UtcNow));
        }
    }

    /// <inheritdoc />
    public async Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Elevation is checked before the state store is touched, so an unelevated call never
        // leaves a snapshot behind.
        if (!_elevation.IsElevated)
        {
            return new TweakApplyResult(
                false,
                $"Cannot apply '{Name}': this process is not running elevated (administrator).",
                TweakState.Unknown,
                TweakFailureReason.NotElevated);
        }

        try
        {
            var existing = await _stateStore.LoadAsync(TweakId, ct).ConfigureAwait(false);
            var capturedPrior = false;
            DnsTweakSnapshot snapshot;

            // The prior route is captured only when no snapshot exists. A second apply must not
            // overwrite the original route with the tweak's own pair, or revert would restore the
            // tweak.
            if (existing is null)
            {
                var adapter = _adapters.TryGetPrimaryAdapter();
                if (adapter is null)
                {
                    return new TweakApplyResult(
                        false,
                        $"Cannot apply '{Name}': no active network adapter could be identified.",
                        TweakState.Unknown,
                        TweakFailureReason.ExternalError);
                }

                var priorConfiguration = _dns.TryRead(adapter);
                // Without a readable prior configuration there is no route to record, so the apply
                // stops before changing anything.
                if (priorConfiguration.Source == DnsConfigurationSource.Unknown)
                {
                    return new TweakApplyResult(
                        false,
                        $"Cannot apply '{Name}': the current DNS configuration of adapter '{adapter.Name}' could not be read, " +
                        "so there is nothing to revert to.",
                        TweakState.Unknown,
                        TweakFailureReason.ExternalError);
                }

                snapshot = new DnsTweakSnapshot(
                    adapter.Id,
                    adapter.Name,
                    priorConfiguration.Source,
                    priorConfiguration.ServerAddresses.ToArray());
                // The snapshot is saved before netsh writes the servers, so even if the process
                // dies right after the write, revert can still find the prior route.
                await _stateStore.SaveAsync(new TweakStateSnapshot(
                    TweakId,
                    DateTimeOffset.UtcNow,
                    JsonSerializer.Serialize(snapshot, JsonOptions)), ct).ConfigureAwait(false);
                capturedPrior = true;
            }
            else
            {
                // On a re-apply, the adapter comes from the stored snapshot rather than the
                // current primary adapter, so the same adapter is always targeted. A payload that
                // deserializes to null throws and ends up as an Exception result.
                snapshot = Deserialize(existing.PayloadJson);
            }

            var descriptor = ToDescriptor(snapshot);
            var applied = _dns.SetStaticServers(descriptor, _desiredServers);
            if (!applied)
            {
                // No verifiable state change, so do not keep a dangling snapshot behind - the next
                // apply/revert attempt should start clean. If this apply merely re-applied an
                // existing snapshot rather than capturing a new one, leave that one in place.
                if (capturedPrior)
                {
                    await _stateStore.ClearAsync(TweakId, ct).ConfigureAwait(false);
                }

                return new TweakApplyResult(
                    false,
                    $"Failed to set DNS servers on adapter '{snapshot.AdapterName}' (netsh reported an error).",
                    TweakState.Unknown,
                    TweakFailureReason.ExternalError);
            }

            return new TweakApplyResult(
                true,
                $"Adapter '{snapshot.AdapterName}' now uses DNS servers {string.Join(", ", _desiredServers)}.",
                TweakState.Applied,
                TweakFailureReason.None);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new TweakApplyResult(
                false,
                $"Unexpected error applying '{Name}': {ex.Message}",
                TweakState.Unknown,
                TweakFailureReason.Exception);
        }
    }

    /// <inheritdoc />
    public async Task<TweakApplyResult> RevertAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (!_elevation.IsElevated)
        {
            return new TweakApplyResult(
                false,
                $"Cannot revert '{Name}': this process is not running elevated (administrator).",
                TweakState.Unknown,
                TweakFailureReason.NotElevated);
        }

        try
        {
            var existing = await _stateStore.LoadAsync(TweakId, ct).ConfigureAwait(false);
            if (existing is null)
            {
                return new TweakApplyResult(
                    true,
                    $"No prior state on record for '{Name}'; nothing to revert.",
                    TweakState.NotApplied,
                    TweakFailureReason.None);
            }

            var snapshot = Deserialize(existing.PayloadJson);
            var descriptor = ToDescriptor(snapshot);
            // A static source with an empty server list is restored as DHCP, since there are no
            // addresses to write back.
            var restoreStatic = snapshot.Source == DnsConfigurationSource.Static
                && snapshot.ServerAddresses.Count > 0;

            var ok = restoreStatic
                ? _dns.SetStaticServers(descriptor, snapshot.ServerAddresses)
                : _dns.RestoreDhcp(descriptor);
            // On failure the snapshot is kept, so revert can be retried against the same recorded
            // route.
            if (!ok)
            {
                return new TweakApplyResult(
                    false,
                    $"Failed to restore the prior DNS configuration of adapter '{snapshot.AdapterName}' (netsh reported an error).",
                    TweakState.Unknown,
                    TweakFailureReason.ExternalError);
            }

            // The snapshot is cleared only after the restore succeeds. Clearing it earlier would
            // lose the route if netsh failed.
            await _stateStore.ClearAsync(TweakId, ct).ConfigureAwait(false);

            var summary = restoreStatic
                ? $"Adapter '{snapshot.AdapterName}' restored to its prior static DNS servers {string.Join(", ", snapshot.ServerAddresses)}."
                : $"Adapter '{snapshot.AdapterName}' restored to DHCP-supplied DNS servers.";
            // If the prior static list already equalled the desired pair, the adapter still
            // matches after revert, so the reported state is Applied.
            var nowApplied = restoreStatic
                && snapshot.ServerAddresses.SequenceEqual(_desiredServers, StringComparer.OrdinalIgnoreCase);

            return new TweakApplyResult(
                true,
                summary,
                nowApplied ? TweakState.Applied : TweakState.NotApplied,
                TweakFailureReason.None);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new TweakApplyResult(
                false,
                $"Unexpected error reverting '{Name}': {ex.Message}",
                TweakState.Unknown,
                TweakFailureReason.Exception);
        }
    }

    /// <summary>
    /// The descriptor is rebuilt purely from the snapshot, so revert reaches the recorded adapter
    /// even if another adapter has since become primary.
    /// </summary>
    private static NetworkAdapterDescriptor ToDescriptor(DnsTweakSnapshot snapshot) =>
        new(
            snapshot.AdapterId,
            snapshot.AdapterName,
            snapshot.AdapterName,
            Win32NetworkAdapterFacade.BuildTcpipInterfacePath(snapshot.AdapterId),
            null);

    /// <summary>
    /// A payload of JSON null throws here. Callers catch it as Unexpected and leave the stored
    /// snapshot in place.
    /// </summary>
    private static DnsTweakSnapshot Deserialize(string payloadJson) =>
        JsonSerializer.Deserialize<DnsTweakSnapshot>(payloadJson, JsonOptions)
        ?? throw new InvalidOperationException("Corrupt DNS tweak snapshot payload.");
}
