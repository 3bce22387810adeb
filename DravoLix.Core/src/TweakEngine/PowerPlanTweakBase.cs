using System.Text.Json;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Declarative description of a single power-setting tweak. Several tweaks share a single
/// <see cref="PowerPlanTweakBase"/> implementation and are distinguished purely by their definition.
/// </summary>
public sealed record PowerPlanTweakDefinition(
    string Id,
    string Name,
    TweakCategory Category,
    TweakRisk Risk,
    string Explanation,
    string ArticleUrl,
    Guid SubGroupGuid,
    Guid SettingGuid,
    uint DesiredAcValue,
    uint DesiredDcValue);

/// <summary>
/// Wire shape of the persisted prior-state snapshot for a <see cref="PowerPlanTweakBase"/>.
/// <see cref="WasFound"/> is false when the setting could not be read.
/// </summary>
public sealed record PowerPlanTweakSnapshot(bool WasFound, Guid SchemeGuid, uint AcValue, uint DcValue)
{
    /// <summary>Convenience factory mirroring the capture shape used by <see cref="PowerPlanTweakBase"/>.</summary>
    public static PowerPlanTweakSnapshot Capture(Guid schemeGuid, PowerPlanReadResult ac, PowerPlanReadResult dc)
        => new(ac.Found && dc.Found, schemeGuid, ac.Value, dc.Value);
}

/// <summary>
/// A tweak that reads/writes per-power-plan AC/DC "value index" settings via the underlying
/// <see cref="IPowerPlanFacade"/>. One concrete class backs many definitions.
///
/// On first apply, the current active scheme's AC/DC values are captured into the state store (scheme GUID
/// + AC + DC). On revert, those exact values are written back to that same scheme and the state is cleared.
/// A failed write after a snapshot was freshly saved clears that snapshot (rollback).
/// </summary>
public sealed class PowerPlanTweakBase : IApplicableTweak, ITweak, IElevationAwareTweak
{
    private readonly PowerPlanTweakDefinition _def;
    private readonly IPowerPlanFacade _powerPlan;
    private readonly ITweakStateStore _stateStore;
    private readonly IElevationService _elevation;

    public PowerPlanTweakBase(
        PowerPlanTweakDefinition definition,
        ITweakStateStore stateStore,
        IPowerPlanFacade? powerPlan = null,
        IElevationService? elevation = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        _def = definition;
        // This class always writes values, so a measurement-only category is rejected at
        // construction.
        if (_def.Category == TweakCategory.DetectOnly)
        {
            throw new ArgumentException(
                "PowerPlanTweakBase cannot back a DetectOnly-category tweak - use DetectOnlyTweakBase instead.",
                nameof(definition));
        }

        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        // When no facade or elevation service is supplied, the shared Windows instances are used.
        _powerPlan = powerPlan ?? Win32PowerPlanFacade.Instance;
        _elevation = elevation ?? WindowsElevationService.Instance;
    }

    public string Id => _def.Id;
    public string Name => _def.Name;
    public TweakCategory Category => _def.Category;
    public TweakRisk Risk => _def.Risk;
    public string Explanation => _def.Explanation;
    public string ArticleUrl => _def.ArticleUrl;
    public TweakImpact? LastMeasuredImpact => null;

    /// <summary>
    /// Always true; ApplyAsync and RevertAsync also check elevation themselves before touching
    /// anything.
    /// </summary>
    public bool RequiresElevation => true;

    /// <summary>A read failure (setting not present under this scheme, bad GUID) returns
    /// <see cref="TweakState.Unknown"/> rather than <see cref="TweakState.NotApplicable"/>.</summary>
    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        // The work below is synchronous; results are wrapped with Task.FromResult. Cancellation is
        // checked only once, here.
        ct.ThrowIfCancellationRequested();

        try
        {
            Guid? scheme = _powerPlan.TryGetActiveSchemeGuid();
            if (scheme is null)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    "Could not determine the active power scheme.",
                    DateTimeOffset.UtcNow));
            }

            PowerPlanReadResult ac = _powerPlan.TryReadAcValueIndex(scheme.Value, _def.SubGroupGuid, _def.SettingGuid);
            PowerPlanReadResult dc = _powerPlan.TryReadDcValueIndex(scheme.Value, _def.SubGroupGuid, _def.SettingGuid);
            // Both AC and DC must be readable. A partial read counts as Unknown, not PartiallyApplied.
            if (!ac.Found || !dc.Found)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    $"Could not read power setting {_def.SettingGuid} under scheme {scheme.Value}.",
                    DateTimeOffset.UtcNow));
            }

            bool acMatches = ac.Value == _def.DesiredAcValue;
            bool dcMatches = dc.Value == _def.DesiredDcValue;
            // Example: desired AC=1, DC=0 and read AC=1, DC=3 gives PartiallyApplied, because only one side
            // matches.
            TweakState state = (acMatches, dcMatches) switch
            {
                (true, true) => TweakState.Applied,
                (false, false) => TweakState.NotApplied,
                _ => TweakState.PartiallyApplied
            };

            string summary = $"AC={ac.Value} (desired {_def.DesiredAcValue}), DC={dc.Value} (desired {_def.DesiredDcValue}) under scheme {scheme.Value}.";
            return Task.FromResult(new TweakDetectionResult(state, summary, DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                $"Detection failed for power setting {_def.SettingGuid}: {ex.Message}",
                DateTimeOffset.UtcNow));
        }
    }

    /// <summary>Not elevated returns a typed failure without throwing. A failure writing AC or DC after
    /// the snapshot save rolls back that freshly-saved snapshot.</summary>
    public async Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Checked before any read or store access, so a non-elevated call leaves no snapshot
        // behind.
        if (!_elevation.IsElevated)
        {
            return new TweakApplyResult(
                Success: false,
                Detail: "Cannot apply '" + Name + "': this process is not running elevated (administrator).",
                NewState: TweakState.Unknown,
                Reason: TweakFailureReason.NotElevated);
        }

        try
        {
            Guid? scheme = _powerPlan.TryGetActiveSchemeGuid();
            if (scheme is null)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: "Cannot apply '" + Name + "': could not determine the active power scheme.",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.WriteFailed);
            }

            TweakStateSnapshot? existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);

            bool capturedNewSnapshot = false;
            Guid targetSchemeGuid;
            // An existing snapshot is never overwritten. Re-applying keeps the original prior
            // values, so revert restores the state before the first apply.
            if (existing is null)
            {
                PowerPlanReadResult ac = _powerPlan.TryReadAcValueIndex(scheme.Value, _def.SubGroupGuid, _def.SettingGuid);
                PowerPlanReadResult dc = _powerPlan.TryReadDcValueIndex(scheme.Value, _def.SubGroupGuid, _def.SettingGuid);

                // Setting isn't present / can't be read: nothing meaningful to snapshot-and-restore,
                // so fail without storing anything.
                if (!ac.Found || !dc.Found)
                {
                    return new TweakApplyResult(
                        Success: false,
                        Detail: "Cannot apply '" + Name + "': could not read the current power setting to capture prior state.",
                        NewState: TweakState.Unknown,
                        Reason: TweakFailureReason.WriteFailed);
                }

                var snapshot = PowerPlanTweakSnapshot.Capture(scheme.Value, ac, dc);
                string payload = JsonSerializer.Serialize(snapshot);
                await _stateStore.SaveAsync(
                    new TweakStateSnapshot(_def.Id, DateTimeOffset.UtcNow, payload), ct).ConfigureAwait(false);
                capturedNewSnapshot = true;
                targetSchemeGuid = scheme.Value;
            }
            else
            {
                // A payload that deserializes to null throws here. The general catch below turns
                // that into an Exception-reason failure.
                PowerPlanTweakSnapshot? captured = JsonSerializer.Deserialize<PowerPlanTweakSnapshot>(existing.PayloadJson);
                if (captured is null)
                {
                    throw new InvalidOperationException("Corrupt power-plan tweak snapshot payload.");
                }

                // Re-apply still writes to the scheme we first captured against.
                targetSchemeGuid = captured.SchemeGuid;
            }

            bool acWritten = _powerPlan.WriteAcValueIndex(targetSchemeGuid, _def.SubGroupGuid, _def.SettingGuid, _def.DesiredAcValue);
            // The DC write is attempted only when the AC write succeeded; the && short-circuits on
            // an AC failure.
            bool dcWritten = acWritten && _powerPlan.WriteDcValueIndex(targetSchemeGuid, _def.SubGroupGuid, _def.SettingGuid, _def.DesiredDcValue);
            if (!acWritten || !dcWritten)
            {
                // Only a snapshot saved by this call is removed. An older snapshot still holds the
                // values from before the first apply, and a later revert needs them.
                if (capturedNewSnapshot)
                {
                    await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                }

                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Failed to write power setting {_def.SettingGuid} (access denied or invalid setting).",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.WriteFailed);
            }

            // Runs only after both writes succeed. When the captured scheme differs from the
            // current one, this makes the captured scheme active.
            _powerPlan.ActivateScheme(targetSchemeGuid);

            return new TweakApplyResult(
                Success: true,
                Detail: $"Power setting {_def.SettingGuid} set to AC={_def.DesiredAcValue}, DC={_def.DesiredDcValue}.",
                NewState: TweakState.Applied,
                Reason: TweakFailureReason.None);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not turned into a failed apply result.
            throw;
        }
        catch (Exception ex)
        {
            return new TweakApplyResult(
                Success: false,
                Detail: "Unexpected error applying '" + Name + "': " + ex.Message,
                NewState: TweakState.Unknown,
                Reason: TweakFailureReason.Exception);
        }
    }

    /// <summary>Restores the captured AC/DC to the captured scheme; if no snapshot exists, returns
    /// Success with <see cref="TweakState.NotApplied"/>.</summary>
    public async Task<TweakApplyResult> RevertAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (!_elevation.IsElevated)
        {
            return new TweakApplyResult(
                Success: false,
                Detail: "Cannot revert '" + Name + "': this process is not running elevated (administrator).",
                NewState: TweakState.Unknown,
                Reason: TweakFailureReason.NotElevated);
        }

        try
        {
            TweakStateSnapshot? existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
            // No snapshot means success with NotApplied, even if the live setting currently equals
            // the desired value.
            if (existing is null)
            {
                return new TweakApplyResult(
                    Success: true,
                    Detail: "No prior state on record for '" + Name + "'; nothing to revert.",
                    NewState: TweakState.NotApplied,
                    Reason: TweakFailureReason.None);
            }

            PowerPlanTweakSnapshot? captured = JsonSerializer.Deserialize<PowerPlanTweakSnapshot>(existing.PayloadJson);
            if (captured is null)
            {
                throw new InvalidOperationException("Corrupt power-plan tweak snapshot payload.");
            }

            // Apply never saves a snapshot with WasFound false, so only a snapshot written
            // elsewhere reaches this branch.
            if (!captured.WasFound)
            {
                // Snapshot existed but contained no real prior value.
                // Clear it and report success-but-noop rather than claiming a restore happened.
                await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                return new TweakApplyResult(
                    Success: true,
                    Detail: "No prior state to restore (the setting could not be read at apply time).",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.None);
            }

            bool acWritten = _powerPlan.WriteAcValueIndex(captured.SchemeGuid, _def.SubGroupGuid, _def.SettingGuid, captured.AcValue);
            bool dcWritten = acWritten && _powerPlan.WriteDcValueIndex(captured.SchemeGuid, _def.SubGroupGuid, _def.SettingGuid, captured.DcValue);

            if (!acWritten || !dcWritten)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Failed to restore power setting {_def.SettingGuid} to its prior value while reverting.",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.WriteFailed);
            }

            _powerPlan.ActivateScheme(captured.SchemeGuid);
            // Cleared only after both writes and the activation succeed. A failed restore keeps
            // the snapshot, so revert can be retried.
            await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);

            // A restored value that still matches the desired value reports Applied; otherwise NotApplied.
            TweakState postRevert = (captured.AcValue == _def.DesiredAcValue && captured.DcValue == _def.DesiredDcValue)
                ? TweakState.Applied
                : TweakState.NotApplied;

            return new TweakApplyResult(
                Success: true,
                Detail: $"Power setting {_def.SettingGuid} restored to AC={captured.AcValue}, DC={captured.DcValue}.",
                NewState: postRevert,
                Reason: TweakFailureReason.None);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not turned into a failed revert result.
            throw;
        }
        catch (Exception ex)
        {
            return new TweakApplyResult(
                Success: false,
                Detail: "Unexpected error reverting '" + Name + "': " + ex.Message,
                NewState: TweakState.Unknown,
                Reason: TweakFailureReason.Exception);
        }
    }
}
