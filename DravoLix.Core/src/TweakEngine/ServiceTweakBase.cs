/*
 * Sets a Windows service's start mode to a target taken from a ServiceTweakDefinition, and on
 * revert puts back the mode the service had before. DetectAsync only reads the current mode and
 * compares it with the target. ApplyAsync and RevertAsync both check elevation first and return
 * NotElevated without touching anything. Apply stores the pre-apply mode as a serialized
 * ServiceTweakSnapshot only when the state store has none for this id. Revert writes that stored
 * mode back and clears the snapshot once the write succeeds. Any failure other than cancellation
 * comes back as an unsuccessful result, not an exception.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace DravoLix.Core.TweakEngine;

public sealed record ServiceTweakDefinition(
    string Id,
    string Name,
    TweakCategory Category,
    TweakRisk Risk,
    string Explanation,
    string ArticleUrl,
    string ServiceName,
    TweakServiceStartMode DesiredStartMode);

/// <summary>
/// The two facts a service tweak needs to remember: whether the service existed at apply time
/// (a missing service makes Revert a clean no-op rather than a failure), and its original
/// start mode to restore.
/// </summary>
public sealed record ServiceTweakSnapshot(bool WasFound, TweakServiceStartMode Mode)
{
    /// <summary>
    /// Found is kept alongside the mode so that a revert can tell a service that was absent at
    /// apply time apart from one with a real mode to restore.
    /// </summary>
    public static ServiceTweakSnapshot Capture(ServiceReadResult read) => new(read.Found, read.Mode);
}

/// <summary>
/// Base implementation for tweaks that simply set a Windows service's start mode (disable,
/// set to Manual, or set to Automatic).
///
/// Every MUTATING operation (applying, reverting) requires an admin token and returns a
/// <see cref="TweakFailureReason.NotElevated"/> failure for a standard user without touching
/// anything; <see cref="DetectAsync"/> is read-only and needs no elevation.
///
/// **Respects the existing snapshot-once state store contract**: the original start mode is
/// captured ONLY on the first successful Apply (when no prior snapshot exists) and REUSED on
/// every subsequent Apply; Revert restores the captured mode, never re-captures from live state.
/// </summary>
public sealed class ServiceTweakBase : IApplicableTweak, IElevationAwareTweak
{
    private readonly ServiceTweakDefinition _def;
    private readonly IServiceControlFacade _services;
    private readonly ITweakStateStore _stateStore;
    private readonly IElevationService _elevation;

    public ServiceTweakBase(
        ServiceTweakDefinition definition,
        ITweakStateStore stateStore,
        IServiceControlFacade? services = null,
        IElevationService? elevation = null)
    {
        _def = definition ?? throw new ArgumentNullException(nameof(definition));
        // Rejected at construction so that a detect-only definition can never reach the mutating
        // Apply and Revert paths.
        if (_def.Category == TweakCategory.DetectOnly)
        {
            throw new ArgumentException(
                "ServiceTweakBase cannot back a DetectOnly-category tweak - use DetectOnlyTweakBase instead.",
                nameof(definition));
        }

        // Checked once here, so ApplyAsync can write DesiredStartMode without validating it again.
        if (_def.DesiredStartMode == TweakServiceStartMode.Unknown)
        {
            throw new ArgumentException(
                "DesiredStartMode must be a concrete, writable start mode, not Unknown.",
                nameof(definition));
        }

        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        // A null facade or elevation service falls back to a shared default instance, while
        // callers can pass substitutes.
        _services = services ?? Win32ServiceControlFacade.Instance;
        _elevation = elevation ?? WindowsElevationService.Instance;
    }

    public string Id => _def.Id;
    public string Name => _def.Name;
    public TweakCategory Category => _def.Category;
    public TweakRisk Risk => _def.Risk;
    public string Explanation => _def.Explanation;
    public string ArticleUrl => _def.ArticleUrl;

    public TweakImpact? LastMeasuredImpact => null;

    /// <summary>Setting or restoring a service's start mode always changes the service
    /// configuration itself - an admin token is required even for a Manual/Automatic change.</summary>
    public bool RequiresElevation => true;

    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            ServiceReadResult read = _services.TryReadStartMode(_def.ServiceName);
            // A missing service gives Unknown rather than NotApplied, because there is no mode to
            // compare with the target.
            if (!read.Found)
            {
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown,
                    $"Service '{_def.ServiceName}' was not found (or could not be queried).",
                    DateTimeOffset.UtcNow));
            }

            // Only an exact match counts as Applied. For example, a target of Manual with a
            // current mode of Automatic gives NotApplied.
            TweakState state = read.Mode == _def.DesiredStartMode
                ? TweakState.Applied
                : TweakState.NotApplied;

            string summary = $"Service '{_def.ServiceName}' start mode: {read.Mode} (desired: {_def.DesiredStartMode})";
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
                $"Detection failed for service '{_def.ServiceName}': {ex.Message}",
                DateTimeOffset.UtcNow));
        }
    }

    public async Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // This check runs before the state store or the service is touched, so a standard user's
        // Apply changes nothing.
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
            // An existing snapshot is reused as-is. Re-capturing would record the already-tweaked
            // mode: if the original is Automatic and the first Apply sets Disabled, a second
            // capture would read Disabled and Revert could never return to Automatic.
            TweakStateSnapshot? existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);

            bool capturedNow = false;

            if (existing is null)
            {
                ServiceReadResult read = _services.TryReadStartMode(_def.ServiceName);
                // A missing service fails Apply before any snapshot is saved.
                if (!read.Found)
                {
                    return new TweakApplyResult(
                        false,
                        $"Cannot apply '{Name}': service '{_def.ServiceName}' was not found on this system.",
                        TweakState.Unknown,
                        TweakFailureReason.WriteFailed);
                }

                // The snapshot is saved before the service is changed, so the original mode is
                // already on record if the process stops right after the write.
                string snapshotPayload = JsonSerializer.Serialize(ServiceTweakSnapshot.Capture(read));
                await _stateStore
                    .SaveAsync(new TweakStateSnapshot(_def.Id, DateTimeOffset.UtcNow, snapshotPayload), ct)
                    .ConfigureAwait(false);
                // Records that the snapshot was created by this call and not by an earlier Apply.
                capturedNow = true;
            }

            bool ok = _services.WriteStartMode(_def.ServiceName, _def.DesiredStartMode);

            if (!ok)
            {
                // Only a snapshot created by this call is removed after a failed write, so the
                // next Apply captures live state again. An older snapshot holding the true
                // original mode is kept.
                if (capturedNow)
                {
                    await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                }

                return new TweakApplyResult(
                    false,
                    $"Failed to set service '{_def.ServiceName}' start mode to {_def.DesiredStartMode} (access denied or service missing).",
                    TweakState.Unknown,
                    TweakFailureReason.WriteFailed);
            }

            return new TweakApplyResult(
                true,
                $"Service '{_def.ServiceName}' start mode set to {_def.DesiredStartMode}.",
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
            TweakStateSnapshot? snapshot = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
            // With no snapshot, Revert reports success and NotApplied without reading the live
            // mode, so reverting a tweak that was never applied changes nothing.
            if (snapshot is null)
            {
                return new TweakApplyResult(
                    true,
                    $"No prior state on record for '{Name}'; nothing to revert.",
                    TweakState.NotApplied,
                    TweakFailureReason.None);
            }

            // A null payload throws here, and so does malformed JSON. The catch below turns either
            // into an Exception result, and the snapshot stays in the store.
            ServiceTweakSnapshot captured = JsonSerializer.Deserialize<ServiceTweakSnapshot>(snapshot.PayloadJson)
                                            ?? throw new InvalidOperationException("Corrupt service tweak snapshot payload.");

            // The service was absent when the snapshot was taken, so there is no mode to write
            // back. The snapshot is dropped and the state is reported as Unknown.
            if (!captured.WasFound)
            {
                await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                return new TweakApplyResult(
                    true,
                    $"No prior state to restore for service '{_def.ServiceName}' (it was not found at apply time).",
                    TweakState.Unknown,
                    TweakFailureReason.None);
            }

            bool ok = _services.WriteStartMode(_def.ServiceName, captured.Mode);

            // After a failed write the snapshot is left in place, so a later revert can retry with
            // the same original mode.
            if (!ok)
            {
                return new TweakApplyResult(
                    false,
                    $"Failed to restore service '{_def.ServiceName}' to its prior start mode ({captured.Mode}) while reverting.",
                    TweakState.Unknown,
                    TweakFailureReason.WriteFailed);
            }

            // The snapshot is cleared only after the restore succeeded, so the next Apply captures
            // the restored mode as the new original.
            await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);

            // If the original mode already equalled the target, restoring it leaves the service in
            // the desired mode. For example, a service that was Manual before a "set to Manual"
            // tweak reports Applied after revert.
            TweakState resultState = captured.Mode == _def.DesiredStartMode
                ? TweakState.Applied
                : TweakState.NotApplied;

            return new TweakApplyResult(
                true,
                $"Service '{_def.ServiceName}' start mode restored to {captured.Mode}.",
                resultState,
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
}
