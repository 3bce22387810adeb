/*
 * Treats one registry value as a tweak that can be detected, applied and reverted. Detect reads
 * the value through the registry facade and compares its kind and content with the definition's
 * desired value. Apply checks elevation first, saves a JSON snapshot of the prior value under the
 * definition's Id only when none is stored yet, and then writes the desired value. If the write
 * fails or access is refused, it clears any snapshot this same call created. Revert loads that
 * snapshot, deletes or rewrites the value, and clears the snapshot only after the restore
 * succeeds, so a revert does nothing unless an Apply has stored a snapshot first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DravoLix.Core.TweakEngine
{
    /// <summary>
    /// Concrete <see cref="IApplicableTweak"/> for a tweak that is a single registry value
    /// (<c>{Key, ValueName, ValueData}</c>), expressed behind the <see cref="ITweak"/> abstraction.
    ///
    /// It never backs <see cref="TweakCategory.DetectOnly"/> definitions: the constructor throws
    /// if handed one, so detect-only tweaks stay out of Apply-capable code paths.
    ///
    /// Apply captures the prior value once (only if no snapshot already exists, so repeated applies
    /// never overwrite the original captured value with an already-applied one) before writing, and
    /// fails closed: failing to capture prior state fails the whole Apply. Revert restores from that
    /// snapshot, or removes the value if it was recorded as absent before the tweak was applied.
    /// </summary>
    public sealed class RegistryTweakBase : IApplicableTweak, IElevationAwareTweak
    {
        /// <summary>
        /// Supplies every location, identifier and desired value used here, so detection, messages
        /// and comparisons all follow this one record.
        /// </summary>
        private readonly RegistryTweakDefinition _def;
        private readonly IRegistryFacade _registry;
        private readonly ITweakStateStore _stateStore;
        private readonly IElevationService _elevation;

        public RegistryTweakBase(
            RegistryTweakDefinition definition,
            ITweakStateStore stateStore,
            IRegistryFacade? registry = null,
            IElevationService? elevation = null)
        {
            _def = definition ?? throw new ArgumentNullException(nameof(definition));
            if (_def.Category == TweakCategory.DetectOnly)
            {
                throw new ArgumentException(
                    "RegistryTweakBase cannot back a DetectOnly-category tweak (it would implement " +
                    "IApplicableTweak, violating the DetectOnly compile-time guarantee) - use " +
                    "DetectOnlyTweakBase instead.", nameof(definition));
            }
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
            // The registry and elevation dependencies fall back to shared instances when omitted,
            // while the state store is required because Apply and Revert cannot track prior values
            // without it.
            _registry = registry ?? Win32RegistryFacade.Instance;
            _elevation = elevation ?? WindowsElevationService.Instance;
        }

        public string Id => _def.Id;
        public string Name => _def.Name;
        public TweakCategory Category => _def.Category;
        public TweakRisk Risk => _def.Risk;
        public string Explanation => _def.Explanation;
        public string ArticleUrl => _def.ArticleUrl;
        /// <summary>
        /// This type never measures impact, so it always reports null.
        /// </summary>
        public TweakImpact? LastMeasuredImpact => null;

        /// <summary>
        /// Only the CurrentUser hive skips the elevation check; any other hive value counts as
        /// needing administrator rights.
        /// </summary>
        public bool RequiresElevation => _def.Hive != TweakRegistryHive.CurrentUser;

        public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
        {
            // Cancellation is checked once before the synchronous read, and the result is returned
            // as an already completed task.
            ct.ThrowIfCancellationRequested();
            try
            {
                RegistryReadResult read = _registry.TryReadValue(_def.Hive, _def.SubKeyPath, _def.ValueName);
                // Applied needs the value to be present and equal in both kind and content; for
                // example, desired DWord 1 against a stored QWord 1 gives NotApplied.
                TweakState state = ValueMatches(read) ? TweakState.Applied : TweakState.NotApplied;
                string detail = read.Found
                    ? $"{DescribeLocation()} = {DescribeValue(read.Value, read.Kind)} (desired: {DescribeValue(_def.DesiredValue, _def.DesiredKind)})"
                    : $"{DescribeLocation()} is absent (desired: {DescribeValue(_def.DesiredValue, _def.DesiredKind)})";
                return Task.FromResult(new TweakDetectionResult(state, detail, DateTimeOffset.UtcNow));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller instead of becoming an Unknown result.
                throw;
            }
            catch (Exception ex)
            {
                // Other read errors become an Unknown state with the message, so registry faults
                // do not escape detection as exceptions.
                return Task.FromResult(new TweakDetectionResult(
                    TweakState.Unknown, $"Detection failed for {DescribeLocation()}: {ex.Message}", DateTimeOffset.UtcNow));
            }
        }

        public async Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // The elevation check runs before the state store is touched, so a refused call never
            // leaves a snapshot behind.
            if (RequiresElevation && !_elevation.IsElevated)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Cannot apply '{Name}': this process is not running elevated (administrator).",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.NotElevated);
            }

            // Marks whether this call created the snapshot, so rollback removes only that one and
            // never a snapshot kept from an earlier successful apply.
            bool freshlyCaptured = false;
            try
            {
                TweakStateSnapshot? existing = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
                // On a repeat apply the stored snapshot is kept and the current value is not read
                // again, because it may already be the applied value.
                if (existing is null)
                {
                    RegistryTweakSnapshot captured = RegistryTweakSnapshot.Capture(
                        _registry.TryReadValue(_def.Hive, _def.SubKeyPath, _def.ValueName));
                    string payload = System.Text.Json.JsonSerializer.Serialize(captured, JsonOptions);
                    await _stateStore.SaveAsync(new TweakStateSnapshot(_def.Id, DateTimeOffset.UtcNow, payload), ct).ConfigureAwait(false);
                    // This is set only after the save completes; if the save throws, nothing has
                    // been written and the flag stays false.
                    freshlyCaptured = true;
                }

                // A false return reports a failure the facade handled itself, while access
                // exceptions reach the catch blocks below.
                bool written = _registry.WriteValue(_def.Hive, _def.SubKeyPath, _def.ValueName, _def.DesiredValue, _def.DesiredKind);
                if (!written)
                {
                    if (freshlyCaptured)
                    {
                        // Roll back the snapshot we just wrote so a failed write doesn't leave a
                        // stale snapshot that a later success would be compared against incorrectly.
                        await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                    }
                    // The state is reported as Unknown because the value is not read back after a
                    // failed write.
                    return new TweakApplyResult(
                        Success: false,
                        Detail: $"Failed to write {DescribeLocation()} (access denied or invalid path).",
                        NewState: TweakState.Unknown,
                        Reason: TweakFailureReason.WriteFailed);
                }

                return new TweakApplyResult(
                    Success: true,
                    Detail: $"{DescribeLocation()} set to {DescribeValue(_def.DesiredValue, _def.DesiredKind)}.",
                    NewState: TweakState.Applied,
                    Reason: TweakFailureReason.None);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Removes the snapshot only when this call created it, matching the rollback after
                // a false write result.
                if (freshlyCaptured)
                {
                    await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                }
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Windows refused the change to {DescribeLocation()}.",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.WriteFailed);
            }
            catch (Exception ex)
            {
                // Any other failure is reported with reason Exception and the exception's message.
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Unexpected error applying '{Name}': {ex.Message}",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.Exception);
            }
        }

        public async Task<TweakApplyResult> RevertAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Uses the same elevation gate as Apply, so a non-elevated revert leaves both the
            // registry and the snapshot unchanged.
            if (RequiresElevation && !_elevation.IsElevated)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Cannot revert '{Name}': this process is not running elevated (administrator).",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.NotElevated);
            }

            try
            {
                TweakStateSnapshot? snapshot = await _stateStore.LoadAsync(_def.Id, ct).ConfigureAwait(false);
                if (snapshot is null)
                {
                    // No prior-state record on file: nothing on our side to restore from, so
                    // we don't fabricate one (e.g. guessing a pre-Windows default value).
                    return new TweakApplyResult(
                        Success: true,
                        Detail: $"No prior state on record for '{Name}'; nothing to revert.",
                        NewState: TweakState.NotApplied,
                        Reason: TweakFailureReason.None);
                }

                // A payload that deserializes to null raises an error that the general catch
                // reports as Exception, and malformed JSON is reported the same way.
                RegistryTweakSnapshot payload = System.Text.Json.JsonSerializer.Deserialize<RegistryTweakSnapshot>(
                        snapshot.PayloadJson, JsonOptions)
                    ?? throw new InvalidOperationException("Corrupt registry tweak snapshot payload.");

                bool ok;
                string detail;
                object? restoredValue;
                TweakRegistryValueKind restoredKind;
                // The value did not exist before the tweak, so reverting deletes it instead of
                // writing anything.
                if (!payload.WasPresent)
                {
                    ok = _registry.DeleteValue(_def.Hive, _def.SubKeyPath, _def.ValueName);
                    detail = ok
                        ? $"{DescribeLocation()} removed (it did not exist before this tweak was applied)."
                        : $"Failed to remove {DescribeLocation()} while reverting (access denied?).";
                    // A kind of None never equals the desired kind later, so a successful delete
                    // always reports NotApplied.
                    restoredValue = null;
                    restoredKind = TweakRegistryValueKind.None;
                }
                else
                {
                    // ToRuntimeValue gives back the runtime type for the stored kind, such as int
                    // for DWord, so the write uses the same type a read returns.
                    restoredValue = payload.ToRuntimeValue();
                    restoredKind = payload.Kind;
                    // A null runtime value, such as a DWord snapshot with no number, counts as a
                    // failure without calling the registry.
                    ok = restoredValue is not null
                        && _registry.WriteValue(_def.Hive, _def.SubKeyPath, _def.ValueName, restoredValue, restoredKind);
                    detail = ok
                        ? $"{DescribeLocation()} restored to {DescribeValue(restoredValue, restoredKind)}."
                        : $"Failed to restore {DescribeLocation()} to its prior value while reverting.";
                }

                // On failure the snapshot is kept, so a later revert can retry from the same prior
                // value.
                if (!ok)
                {
                    return new TweakApplyResult(false, detail, TweakState.Unknown, TweakFailureReason.WriteFailed);
                }

                // The snapshot is cleared only after a successful restore, so the next Apply
                // captures the value afresh.
                await _stateStore.ClearAsync(_def.Id, ct).ConfigureAwait(false);
                // If the prior value already equalled the desired one, the tweak still reads as
                // Applied; for example, a prior DWord 1 with desired DWord 1 gives Applied.
                TweakState resultingState = ValuesEqual(restoredValue, restoredKind, _def.DesiredValue, _def.DesiredKind)
                    ? TweakState.Applied
                    : TweakState.NotApplied;
                return new TweakApplyResult(true, detail, resultingState, TweakFailureReason.None);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Windows refused the change to {DescribeLocation()}.",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.WriteFailed);
            }
            catch (Exception ex)
            {
                return new TweakApplyResult(
                    Success: false,
                    Detail: $"Unexpected error reverting '{Name}': {ex.Message}",
                    NewState: TweakState.Unknown,
                    Reason: TweakFailureReason.Exception);
            }
        }

        private bool ValueMatches(RegistryReadResult read)
            => read.Found && ValuesEqual(read.Value, read.Kind, _def.DesiredValue, _def.DesiredKind);

        /// <summary>
        /// Different kinds never match. DWord and QWord compare as Int64, so an int 1 and a long 1
        /// of the same kind are equal. Strings compare ordinally and case-sensitively, two null
        /// strings count as equal, arrays compare element by element, and None or any other kind
        /// compares false.
        /// </summary>
        private static bool ValuesEqual(object? a, TweakRegistryValueKind kindA, object? b, TweakRegistryValueKind kindB)
        {
            if (kindA != kindB)
            {
                return false;
            }
            return kindA switch
            {
                TweakRegistryValueKind.String or TweakRegistryValueKind.ExpandString
                    => string.Equals(a as string, b as string, StringComparison.Ordinal),
                TweakRegistryValueKind.DWord or TweakRegistryValueKind.QWord
                    => a is not null && b is not null && Convert.ToInt64(a) == Convert.ToInt64(b),
                TweakRegistryValueKind.MultiString
                    => a is string[] arrA && b is string[] arrB && arrA.SequenceEqual(arrB, StringComparer.Ordinal),
                TweakRegistryValueKind.Binary
                    => a is byte[] bytesA && b is byte[] bytesB && bytesA.SequenceEqual(bytesB),
                _ => false,
            };
        }

        /// <summary>
        /// Builds the text as hive enum name, subkey path and value name joined by backslashes, and
        /// is used only in messages.
        /// </summary>
        private string DescribeLocation() => $"{_def.Hive}\\{_def.SubKeyPath}\\{_def.ValueName}";

        /// <summary>
        /// None always prints as absent whatever the value is; binary prints as hex, so bytes 0x0A
        /// and 0xFF become "0AFF".
        /// </summary>
        private static string DescribeValue(object? value, TweakRegistryValueKind kind)
            => kind switch
            {
                TweakRegistryValueKind.None => "<absent>",
                TweakRegistryValueKind.MultiString => value is string[] arr ? "[" + string.Join(", ", arr) + "]" : "<null>",
                TweakRegistryValueKind.Binary => value is byte[] bytes ? Convert.ToHexString(bytes) : "<null>",
                _ => value?.ToString() ?? "<null>",
            };

        /// <summary>
        /// A single shared options instance is used for both serializing and deserializing
        /// snapshots, so both directions use the same settings.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
        };
    }
}
