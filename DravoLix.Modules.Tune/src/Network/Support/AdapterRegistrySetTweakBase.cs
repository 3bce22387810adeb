using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>
/// Adapter-scoped analogue of <see cref="RegistrySetTweakBase"/>: one tweak, possibly
/// spanning several named values, all under the ACTIVE NETWORK ADAPTER's registry key
/// (the adapter's TCP/IP-interface subkey, or its driver class-instance subkey). Every
/// value the tweak owns is addressed under the SAME resolved key, captured and restored
/// TOGETHER as one snapshot — this is what makes a multi-value tweak's revert atomic per
/// key rather than per value.
///
/// Behaviour is identical in shape to the single-value base, but generalised:
/// <list type="bullet">
/// <item><description>
/// <b>Adapter-unresolvable</b> (no adapter identified / its registry key cannot be
/// located) — an honest inability, never an exception and never a crash. Detection
/// reports <see cref="TweakState.Unknown"/>; apply reports a non-fatal failure
/// ("adapter not found"), writing nothing.
/// </description></item>
/// <item><description>
/// <b>Detection</b> passively reads EVERY owned value under the resolved key and folds
/// them: all desired is <see cref="TweakState.Applied"/>, none is
/// <see cref="TweakState.NotApplied"/>, and an intermediate subset is reported as
/// <see cref="TweakState.PartiallyApplied"/> with an EXACT sentence naming each
/// value's current (or absent) state against its desired value.
/// </description></item>
/// <item><description>
/// <b>Privilege</b> — the underlying keys are machine-wide, so apply/revert require
/// elevation and refuse honestly otherwise, exactly like
/// <see cref="RegistrySetTweakBase"/>.
/// </description></item>
/// <item><description>
/// <b>Apply</b> captures the prior state of EVERY owned value ONCE into one versioned,
/// sealed <see cref="AdapterRegistrySetSnapshot"/> (first apply only, so re-applying
/// never clobbers the original), then writes each desired value under the same key. A
/// failure part-way ROLLS BACK the values already written this attempt, so a partial
/// write is never left behind; failing at value N leaves the persisted snapshot intact
/// when the key was already snapshotted earlier.
/// </description></item>
/// <item><description>
/// <b>Revert</b> restores EVERY value from the stored snapshot — writing back a
/// value that was absent beforehand by REMOVING it — then clears only THIS tweak's
/// persisted state.
/// </description></item>
/// </list>
/// Nothing here crashes or hangs when the adapter, its key, or the target values are
/// absent; every outcome maps to a typed <see cref="TweakApplyResult"/> /
/// <see cref="TweakDetectionResult"/>.
/// </summary>
public sealed class AdapterRegistrySetTweakBase : IApplicableTweak, IElevationAwareTweak
{
    private readonly AdapterRegistryTweakDefinition _def;
    private readonly ITweakStateStore _stateStore;
    private readonly INetworkAdapterFacade _adapters;
    private readonly IRegistryFacade _registry;
    private readonly IElevationService _elevation;

    /// <summary>
    /// One options instance serves both Serialize and Deserialize, so a stored payload is always
    /// read back with the settings it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    public AdapterRegistrySetTweakBase(
        AdapterRegistryTweakDefinition definition,
        ITweakStateStore stateStore,
        INetworkAdapterFacade? adapters = null,
        IRegistryFacade? registry = null,
        IElevationService? elevation = null)
    {
        _def = definition ?? throw new ArgumentNullException(nameof(definition));
        // An empty set would make the detection fold report Enabled (0 of 0 matching), and the
        // revert check would report the prior state as desired, so an empty set is rejected here.
        if (_def.Values.Count == 0)
            throw new ArgumentException(
                "An adapter registry tweak must own at least one value.",
                nameof(definition));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        // Null collaborators fall back to the real Windows implementations; passing substitutes is
        // how the tweak runs without touching the machine.
        _adapters = adapters ?? Win32NetworkAdapterFacade.Instance;
        _registry = registry ?? Win32RegistryFacade.Instance;
        _elevation = elevation ?? WindowsElevationService.Instance;
    }

    public string Id => _def.Id;
    public string Name => _def.Name;
    public TweakCategory Category => TweakCategory.Network;
    public TweakRisk Risk => _def.Risk;
    public string Explanation => _def.Explanation;
    public string? ArticleUrl => _def.ArticleUrl;
    public TweakImpact? LastMeasuredImpact => null;
    public bool RequiresElevation => true;

    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // Detection always resolves the current primary adapter, whereas a repeat apply writes
            // to the key recorded in the first snapshot, so the two can address different keys if
            // the primary adapter changes between them.
            var adapter = _adapters.TryGetPrimaryAdapter();
            if (adapter is null)
            {
                // No adapter identified — honest unknown, not an error. NEVER throws.
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    $"No active network adapter could be identified, so '{Name}' cannot be read.",
                    DateTimeOffset.UtcNow));
            }

            var subKeyPath = ResolveSubKeyPath(adapter);
            if (subKeyPath is null)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    $"Adapter '{adapter.Name}' was found but its {DescribeKeyKind()} registry key could not be resolved.",
                    DateTimeOffset.UtcNow));
            }

            // Passive read of EVERY owned value under the same resolved key.
            var matching = 0;
            var parts = new List<string>(_def.Values.Count);
            foreach (var value in _def.Values)
            {
                var read = _registry.TryReadValue(TweakRegistryHive.LocalMachine, subKeyPath, value.ValueName);
                // An absent value never counts as desired, even when the desired data would be
                // empty.
                var isDesired = read.Found &&
                    ValuesEqual(read.Value, read.Kind, value.DesiredValue, value.DesiredKind);
                if (isDesired) matching++;
                parts.Add(read.Found
                    ? $"{value.ValueName} = {Describe(read.Value, read.Kind)}"
                    : $"{value.ValueName} absent");
            }

            // For example, with three owned values and two matching, the state is
            // PartiallyApplied; with zero matching, it is NotApplied.
            var state = matching == _def.Values.Count
                ? TweakState.Applied
                : matching == 0
                    ? TweakState.NotApplied
                    : TweakState.PartiallyApplied;

            var detail =
                $"Adapter '{adapter.Name}' ({adapter.Description}) - {string.Join("; ", parts)}. " +
                $"Desired: {DescribeDesired()}.";
            return Task.FromResult(new TweakDetectionResult(state, detail, DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Never crash or hang on a malformed/locked key — honest unknown.
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                $"Detection failed for '{Name}': {ex.Message}",
                DateTimeOffset.UtcNow));
        }
    }

    public async Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Privilege gate — MUST precede any registry write. Machine-wide keys.
        if (!_elevation.IsElevated)
            return new TweakApplyResult(false,
                $"Cannot apply '{Name}': this process is not running elevated (administrator).",
                TweakState.Unknown, TweakFailureReason.NotElevated);

        try
        {
            // An existing record means an earlier apply already captured the original values; it
            // is reused rather than overwritten, so re-applying never replaces the true prior
            // state with this tweak's own values.
            var existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
            var captured = false;
            AdapterRegistrySetSnapshot snapshot;

            if (existing is null)
            {
                // First apply: resolve the key, then capture the prior state of EVERY
                // owned value under it and seal it BEFORE writing anything.
                var adapter = _adapters.TryGetPrimaryAdapter();
                if (adapter is null)
                    return new TweakApplyResult(false,
                        $"Cannot apply '{Name}': no active network adapter could be identified.",
                        TweakState.Unknown, TweakFailureReason.TargetNotFound);
                var subKeyPath = ResolveSubKeyPath(adapter);
                if (subKeyPath is null)
                    return new TweakApplyResult(false,
                        $"Cannot apply '{Name}': adapter '{adapter.Name}' has no resolvable {DescribeKeyKind()} registry key.",
                        TweakState.Unknown, TweakFailureReason.TargetNotFound);

                // ToList performs every read once, here, before any write; a deferred Select would
                // otherwise re-read whenever it is enumerated.
                var valueSnapshots = _def.Values.Select(value =>
                {
                    var priorRead = _registry.TryReadValue(TweakRegistryHive.LocalMachine, subKeyPath, value.ValueName);
                    return new AdapterRegistryValueSnapshot(
                        value.ValueName,
                        RegistryTweakSnapshot.Capture(priorRead));
                }).ToList();

                snapshot = new AdapterRegistrySetSnapshot(subKeyPath, adapter.Id, valueSnapshots);
                var payload = JsonSerializer.Serialize(snapshot, JsonOptions);
                // Persisted before the first write, so if the process dies mid-write, the prior
                // state is still on record for a later revert.
                await _stateStore.SaveAsync(new TweakStateSnapshot(
                    tweakId: _def.Id,
                    capturedAt: DateTimeOffset.UtcNow,
                    payloadJson: payload), ct).ConfigureAwait(false);
                captured = true;
            }
            else
            {
                snapshot = Deserialize(existing.PayloadJson);
            }

            // From here every owned value is addressed under the SAME resolved key.
            var written = new List<AdapterRegistryValueSnapshot>(_def.Values.Count);
            foreach (var value in _def.Values)
            {
                var ok = _registry.WriteValue(
                    TweakRegistryHive.LocalMachine,
                    snapshot.SubKeyPath,
                    value.ValueName,
                    value.DesiredValue,
                    value.DesiredKind);

                if (!ok)
                {
                    // Roll back the values already written THIS attempt so a partial
                    // write is never left behind. The persisted snapshot (if from an
                    // earlier apply) is untouched; the ones captured this attempt are
                    // erased.
                    RollBack(snapshot.SubKeyPath, written);
                    // Only a record created in this attempt is discarded; one from an earlier
                    // apply still describes the original values and must survive for revert.
                    if (captured)
                        await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);

                    return new TweakApplyResult(false,
                        $"Failed to write {value.ValueName} under {snapshot.SubKeyPath} (access denied or invalid path); " +
                        "any values already written in this attempt were rolled back.",
                        TweakState.Unknown, TweakFailureReason.TargetNotFound);
                }

                // This records the prior state to restore if a later value fails. A value missing
                // from an older stored snapshot throws here and ends in the generic failure below.
                written.Add(FindSnapshot(snapshot, value.ValueName));
            }

            return new TweakApplyResult(true,
                $"{DescribeDesired()} written under {snapshot.SubKeyPath}.",
                TweakState.Applied, TweakFailureReason.None);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new TweakApplyResult(false,
                $"Unexpected error applying '{Name}': {ex.Message}",
                TweakState.Unknown, TweakFailureReason.Unknown);
        }
    }

    public async Task<TweakApplyResult> RevertAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Privilege gate — restoring a machine-wide key needs the same rights as
        // writing it.
        if (!_elevation.IsElevated)
            return new TweakApplyResult(false,
                $"Cannot revert '{Name}': this process is not running elevated (administrator).",
                TweakState.Unknown, TweakFailureReason.NotElevated);

        try
        {
            var existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
            // Having no record is treated as success with NotApplied, because there is nothing
            // this tweak changed that could be restored.
            if (existing is null)
                return new TweakApplyResult(true,
                    $"No prior state on record for '{Name}'; nothing to revert.",
                    TweakState.NotApplied, TweakFailureReason.None);

            var snapshot = Deserialize(existing.PayloadJson);
            // The loop stops at the first failed restore without clearing the record, so a retry
            // restores every value again from the same snapshot.
            foreach (var entry in snapshot.Values)
            {
                if (!RestoreOne(snapshot.SubKeyPath, entry))
                    return new TweakApplyResult(false,
                        $"Failed to restore {entry.ValueName} under {snapshot.SubKeyPath} while reverting '{Name}'.",
                        TweakState.Unknown, TweakFailureReason.TargetNotFound);
            }

            // The record is cleared only after every value has been restored.
            await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);

            // The restored value may coincidentally still be the desired state — do not
            // lie about it.
            var stillDesired = snapshot.Values.All(PriorMatchesDesired);
            return new TweakApplyResult(true,
                $"Restored the prior values of {DescribeValueNames()} under {snapshot.SubKeyPath}.",
                stillDesired ? TweakState.Applied : TweakState.NotApplied,
                TweakFailureReason.None);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new TweakApplyResult(false,
                $"Unexpected error reverting '{Name}': {ex.Message}",
                TweakState.Unknown, TweakFailureReason.Unknown);
        }
    }

    // ----------------------------- helpers -----------------------------

    /// <summary>
    /// The key path this tweak's values live under, resolved from the adapter according
    /// to <see cref="AdapterRegistryTweakDefinition.KeyKind"/>. Never throws.
    /// </summary>
    private string? ResolveSubKeyPath(NetworkAdapterDescriptor adapter) =>
        _def.KeyKind switch
        {
            AdapterRegistryKeyKind.TcpipInterface => adapter.TcpipInterfaceSubKeyPath,
            AdapterRegistryKeyKind.ClassInstance => adapter.ClassInstanceSubKeyPath,
            _ => null,
        };

    private string DescribeKeyKind() => _def.KeyKind == AdapterRegistryKeyKind.TcpipInterface
        ? "TCP/IP interface"
        : "driver class-instance";

    private string DescribeDesired() =>
        string.Join(", ", _def.Values.Select(v => $"{v.ValueName} = {Describe(v.DesiredValue, v.DesiredKind)}"));

    private string DescribeValueNames() => string.Join(", ", _def.Values.Select(v => v.ValueName));

    /// <summary>
    /// True only when the captured prior state for this value exists and equals the
    /// desired value — i.e. the value was already in the applied state before the revert.
    /// </summary>
    private bool PriorMatchesDesired(AdapterRegistryValueSnapshot entry)
    {
        // Matching is case-insensitive, in line with how registry value names compare.
        var owned = _def.Values.FirstOrDefault(v => string.Equals(v.ValueName, entry.ValueName, StringComparison.OrdinalIgnoreCase));
        if (owned is null) return false;
        return entry.Prior.WasPresent &&
               ValuesEqual(entry.Prior.ToRuntimeValue(), entry.Prior.Kind, owned.DesiredValue, owned.DesiredKind);
    }

    private bool RestoreOne(string subKeyPath, AdapterRegistryValueSnapshot entry)
    {
        if (!entry.Prior.WasPresent)
        {
            // The value did not exist before this tweak applied — restore that by REMOVING
            // it, never by writing empty data.
            return _registry.DeleteValue(TweakRegistryHive.LocalMachine, subKeyPath, entry.ValueName);
        }

        // A present prior value that yields no runtime data is reported as a failed restore rather
        // than written as null.
        var runtime = entry.Prior.ToRuntimeValue();
        return runtime is not null && _registry.WriteValue(
            TweakRegistryHive.LocalMachine, subKeyPath, entry.ValueName, runtime, entry.Prior.Kind);
    }

    /// <summary>
    /// Best-effort restore of a set of snapshot entries, used to roll back this attempt's
    /// partial writes. Failures are intentionally ignored — the entry that failed either
    /// was never written or ends up in whatever state the registry layer reported; the
    /// rollback exists to avoid LEAVING a partial write when the preceding value wrote fine.
    /// </summary>
    private void RollBack(string subKeyPath, IEnumerable<AdapterRegistryValueSnapshot> written)
    {
        // Entries are restored in write order, and each result is ignored.
        foreach (var entry in written)
            RestoreOne(subKeyPath, entry);
    }

    private static AdapterRegistryValueSnapshot FindSnapshot(
        AdapterRegistrySetSnapshot snapshot, string valueName) =>
        snapshot.Values.FirstOrDefault(v => string.Equals(v.ValueName, valueName, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException(
            $"Stored snapshot for '{snapshot.SubKeyPath}' has no entry for value '{valueName}'.");

    private static AdapterRegistrySetSnapshot Deserialize(string payloadJson) =>
        JsonSerializer.Deserialize<AdapterRegistrySetSnapshot>(payloadJson, JsonOptions)
        ?? throw new InvalidOperationException("Corrupt adapter registry tweak snapshot payload.");

    private static bool ValuesEqual(object? a, TweakRegistryValueKind kindA, object b, TweakRegistryValueKind kindB)
    {
        // Kinds must match first, so DWord 1 and String "1" are never equal.
        if (kindA != kindB) return false;
        return kindA switch
        {
            TweakRegistryValueKind.String or TweakRegistryValueKind.ExpandString =>
                string.Equals(a as string, b as string, StringComparison.Ordinal),
            TweakRegistryValueKind.DWord or TweakRegistryValueKind.QWord =>
                a is not null && b is not null && Convert.ToInt64(a) == Convert.ToInt64(b),
            TweakRegistryValueKind.MultiString =>
                a is string[] x && b is string[] y && x.SequenceEqual(y, StringComparer.Ordinal),
            TweakRegistryValueKind.Binary =>
                a is byte[] ba && b is byte[] bb && ba.SequenceEqual(bb),
            _ => false,
        };
    }

    private static string Describe(object? value, TweakRegistryValueKind kind) => kind switch
    {
        TweakRegistryValueKind.None => "<absent>",
        TweakRegistryValueKind.MultiString => value is string[] mz ? "[" + string.Join(", ", mz) + "]" : "<null>",
        TweakRegistryValueKind.Binary => value is byte[] b ? Convert.ToHexString(b) : "<null>",
        _ => value?.ToString() ?? "<null>",
    };
}
