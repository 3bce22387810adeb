/*
 * Runs batches of tweaks as persisted transactions. Each batch is saved as a Pending record,
 * applied tweak by tweak with the record saved after every step, and then either marked Committed
 * or rolled back in reverse order and marked Failed. The transaction store holds the durable
 * step-by-step state, the journal gets an entry per action, and the in-memory history mirrors each
 * outcome for callers. Reverts reload records from the store and resolve tweaks through the
 * catalog, while InitializeAsync rolls back records left Pending. Every public mutation holds one
 * non-reentrant semaphore, so the private helpers assume the caller already holds it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Platform;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// The transactional orchestrator for tweaks (ADR-001). Applying one or more tweaks is treated
/// as a single atomic operation with rollback: create an optional restore point first, apply
/// each tweak in the order given, stop at the first failure, revert everything already applied
/// in reverse order, and record whether the whole transaction committed. One engine instance
/// serializes every mutation through one gate.
/// </summary>
public sealed class TweakEngine : ITweakEngine
{
    private readonly ITweakCatalog _catalog;
    private readonly ITransactionStore _transactionStore;
    private readonly ITweakJournal _journal;
    private readonly IRestorePointService _restorePointService;
    /// <summary>
    /// Optional; every Track call goes through a null-conditional, so a missing telemetry service
    /// only skips events.
    /// </summary>
    private readonly ITelemetryService? _telemetry;
    /// <summary>
    /// Holds at most one holder at a time and is not reentrant, so a method that already holds it
    /// must call the Core helpers rather than the public methods, or it would wait on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    /// <summary>
    /// Filled only by InitializeAsync and ApplyAsync, so until InitializeAsync runs it holds just
    /// the transactions this instance applied. Writes happen under the gate, but History reads
    /// without it; the concurrent dictionary lets those reads enumerate while a write is in
    /// progress.
    /// </summary>
    private readonly ConcurrentDictionary<string, TweakTransaction> _history = new(StringComparer.Ordinal);

    public TweakEngine(
        ITweakCatalog catalog,
        ITransactionStore transactionStore,
        ITweakJournal journal,
        IRestorePointService restorePointService,
        ITelemetryService? telemetry = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _transactionStore = transactionStore ?? throw new ArgumentNullException(nameof(transactionStore));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _restorePointService = restorePointService ?? throw new ArgumentNullException(nameof(restorePointService));
        _telemetry = telemetry;
    }

    /// <summary>
    /// Builds a new sorted list on every read, so callers get a snapshot and not a live view; ties
    /// in StartedAtUtc have no defined order.
    /// </summary>
    public IReadOnlyList<ITweakTransaction> History =>
        _history.Values.OrderByDescending(t => t.StartedAtUtc).Cast<ITweakTransaction>().ToList();

    /// <summary>
    /// Not part of ITweakEngine and nothing forces it to run first. It loads every persisted
    /// record, rolls back any left Pending, and rebuilds the history with IsCommitted true only for
    /// Committed records, so Reverted and Failed ones load as not committed.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var persisted = await _transactionStore.LoadAllAsync(ct).ConfigureAwait(false);
            foreach (var record in persisted)
            {
                // A Pending record means a process stopped mid-apply; recovery returns it
                // rewritten as Failed, so the history entry built below reflects the recovered
                // state rather than Pending.
                var effective = record.Status == TransactionRecordStatus.Pending
                    ? await RecoverIncompleteTransactionAsync(record, ct).ConfigureAwait(false)
                    : record;
                _history[effective.Id] = new TweakTransaction(
                    this,
                    effective.Id,
                    effective.StartedAtUtc,
                    effective.TweakIds,
                    effective.Status == TransactionRecordStatus.Committed);
            }
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    public async Task<ITweakTransaction> ApplyAsync(IReadOnlyList<IApplicableTweak> tweaks, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        // An empty batch is rejected before the gate is taken, so it never creates a record or a
        // journal entry.
        if (tweaks.Count == 0)
        {
            throw new ArgumentException("At least one tweak is required.", nameof(tweaks));
        }

        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The "N" format gives 32 hex digits with no hyphens, and this id keys both the store
            // and the history.
            var transactionId = Guid.NewGuid().ToString("N");
            var startedAt = DateTimeOffset.UtcNow;
            var tweakIds = tweaks.Select(t => t.Id).ToList();

            var record = TransactionRecord.CreatePending(transactionId, startedAt, tweakIds);
            // Saving Pending before anything is applied lets InitializeAsync find this transaction
            // if the process dies later. The save, the journal entry and the restore point below
            // still use ct, so a cancellation here throws out of ApplyAsync and can leave that
            // Pending record for the next startup to recover.
            await _transactionStore.SaveAsync(record, ct).ConfigureAwait(false);
            await _journal.AppendAsync(new TweakJournalEntry(
                startedAt, transactionId, null, TweakJournalAction.Apply, true,
                $"Transaction started: {tweakIds.Count} tweak(s) ({string.Join(", ", tweakIds)})."), ct).ConfigureAwait(false);

            // The outcome of the restore point is only recorded: a failed restore point does not
            // stop the apply.
            if (ShouldAttemptRestorePoint(tweaks))
            {
                var rpResult = await _restorePointService.CreateAsync(
                    "DravoLix apply: " + string.Join(", ", tweakIds), ct).ConfigureAwait(false);
                record = record with { RestorePointAttempted = true, RestorePointSucceeded = rpResult.Success, RestorePointDetail = rpResult.Detail };
                await _transactionStore.SaveAsync(record, ct).ConfigureAwait(false);
                await _journal.AppendAsync(new TweakJournalEntry(
                    DateTimeOffset.UtcNow, transactionId, null, TweakJournalAction.RestorePoint, rpResult.Success, rpResult.Detail), ct).ConfigureAwait(false);
            }

            // The steps are indexed by tweak position, so steps[i] must describe tweaks[i] for the
            // status updates below to land on the right step.
            var steps = record.Steps.ToList();
            // Keeps each applied tweak's position with the tweak so the rollback can update the
            // matching step and revert in exact reverse order.
            var appliedSoFar = new List<(int Index, IApplicableTweak Tweak)>();
            var allSucceeded = true;
            string? failureDetail = null;
            var failureReason = TweakFailureReason.None;
            string? failedTweakId = null;

            for (var i = 0; i < tweaks.Count; i++)
            {
                // Cancellation is checked only between tweaks. Example with three tweaks canceled
                // before the second: step 0 stays Applied and is rolled back below, step 1 becomes
                // ApplyFailed, step 2 SkippedAfterEarlierFailure, and failedTweakId stays null.
                if (ct.IsCancellationRequested)
                {
                    steps[i] = steps[i] with { Status = TweakStepStatus.ApplyFailed, Detail = "Apply canceled before this tweak was attempted." };
                    for (var r = i + 1; r < tweaks.Count; r++)
                    {
                        steps[r] = steps[r] with { Status = TweakStepStatus.SkippedAfterEarlierFailure };
                    }
                    allSucceeded = false;
                    failureDetail = "Apply was canceled.";
                    failureReason = TweakFailureReason.Canceled;
                    record = record with { Steps = steps };
                    // From here on, store and journal writes use CancellationToken.None so a
                    // cancellation cannot leave the record half-updated once steps have started
                    // changing.
                    await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
                    break;
                }

                var tweak = tweaks[i];
                // The token is passed into the tweak itself, so a tweak can also stop mid-apply;
                // SafeInvokeAsync turns that into a Canceled result instead of an exception.
                var result = await SafeInvokeAsync(() => tweak.ApplyAsync(ct), tweak.Id, "applying", ct).ConfigureAwait(false);

                if (result.Success)
                {
                    steps[i] = steps[i] with { Status = TweakStepStatus.Applied, Detail = result.Detail, AppliedAtUtc = DateTimeOffset.UtcNow };
                    appliedSoFar.Add((i, tweak));
                    await _journal.AppendAsync(new TweakJournalEntry(
                        DateTimeOffset.UtcNow, transactionId, tweak.Id, TweakJournalAction.Apply, true, result.Detail), CancellationToken.None).ConfigureAwait(false);
                    record = record with { Steps = steps };
                    // Saved after every applied step, so a crash after this point leaves a record
                    // whose Applied steps recovery can revert.
                    await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
                    _telemetry?.Track("tune_tweak_applied", new { tweakId = tweak.Id, risk = tweak.Risk.ToString() });
                }
                else
                {
                    steps[i] = steps[i] with { Status = TweakStepStatus.ApplyFailed, Detail = result.Detail };
                    for (var r = i + 1; r < tweaks.Count; r++)
                    {
                        steps[r] = steps[r] with { Status = TweakStepStatus.SkippedAfterEarlierFailure };
                    }
                    await _journal.AppendAsync(new TweakJournalEntry(
                        DateTimeOffset.UtcNow, transactionId, tweak.Id, TweakJournalAction.Apply, false, result.Detail), CancellationToken.None).ConfigureAwait(false);
                    _telemetry?.Track("tune_tweak_failed", new { tweakId = tweak.Id, risk = tweak.Risk.ToString(), reason = result.Reason.ToString() });
                    allSucceeded = false;
                    failureDetail = result.Detail;
                    failureReason = result.Reason;
                    failedTweakId = tweak.Id;
                    record = record with { Steps = steps };
                    await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
                    break;
                }
            }

            // All tweaks succeeded, so the loop ran to the end without a break and the transaction
            // is committed.
            if (allSucceeded)
            {
                record = record with { Status = TransactionRecordStatus.Committed };
                await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
                await _journal.AppendAsync(new TweakJournalEntry(
                    DateTimeOffset.UtcNow, transactionId, null, TweakJournalAction.TransactionCommitted, true,
                    $"{tweakIds.Count} tweak(s) applied."), CancellationToken.None).ConfigureAwait(false);

                var committed = new TweakTransaction(this, transactionId, startedAt, tweakIds, true);
                _history[transactionId] = committed;
                return committed;
            }

            // Roll back everything already applied, in reverse order. A rollback that itself
            // fails leaves that tweak in RevertFailed/still-Applied state - recorded honestly.
            var revertFailures = new List<string>();
            for (var i = appliedSoFar.Count - 1; i >= 0; i--)
            {
                var (idx, tweak) = appliedSoFar[i];
                // Rollback uses the tweak objects passed in, not the catalog, and
                // CancellationToken.None, so a canceled apply still undoes its earlier steps. A
                // failed rollback sets the step to RevertFailed, and RevertTransactionCoreAsync
                // can retry that later.
                var result = await SafeInvokeAsync(() => tweak.RevertAsync(CancellationToken.None), tweak.Id, "rolling back", CancellationToken.None).ConfigureAwait(false);
                steps[idx] = steps[idx] with
                {
                    Status = result.Success ? TweakStepStatus.Reverted : TweakStepStatus.RevertFailed,
                    Detail = result.Detail,
                    RevertedAtUtc = result.Success ? DateTimeOffset.UtcNow : steps[idx].RevertedAtUtc,
                };
                await _journal.AppendAsync(new TweakJournalEntry(
                    DateTimeOffset.UtcNow, transactionId, tweak.Id, TweakJournalAction.Revert, result.Success, result.Detail), CancellationToken.None).ConfigureAwait(false);
                if (!result.Success)
                {
                    revertFailures.Add(tweak.Id);
                }

                record = record with { Steps = steps };
                await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
            }

            // The record becomes Failed whether or not the rollback fully succeeded; any
            // RevertFailed steps are what make it eligible for a later revert.
            record = record with { Status = TransactionRecordStatus.Failed };
            await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);

            // Example: with the third of three tweaks failing and both earlier rollbacks
            // succeeding, the message reports 2 previously-applied tweaks rolled back.
            var journalDetail = revertFailures.Count == 0
                ? $"Apply failed: {failureDetail} All {appliedSoFar.Count} previously-applied tweak(s) in this batch were rolled back."
                : $"Apply failed: {failureDetail} Rollback also failed for: {string.Join(", ", revertFailures)} - these may still be applied; retry reverting them from History.";
            await _journal.AppendAsync(new TweakJournalEntry(
                DateTimeOffset.UtcNow, transactionId, null, TweakJournalAction.TransactionFailed, false, journalDetail), CancellationToken.None).ConfigureAwait(false);

            var failed = new TweakTransaction(this, transactionId, startedAt, tweakIds, false, failureReason, failedTweakId, failureDetail);
            _history[transactionId] = failed;
            return failed;
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    public async Task<TweakApplyResult> RevertTransactionAsync(string transactionId, CancellationToken ct = default)
    {
        // Only null is rejected; an empty or unknown id reaches the store lookup and returns a
        // successful no-op result.
        ArgumentNullException.ThrowIfNull(transactionId);
        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await RevertTransactionCoreAsync(transactionId, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    public async Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default)
    {
        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reads the store rather than the in-memory history, so it also covers transactions
            // from earlier runs even if InitializeAsync never ran. Failed records with
            // RevertFailed steps are not included, because only Committed records are selected.
            var persisted = await _transactionStore.LoadAllAsync(ct).ConfigureAwait(false);
            var committed = persisted
                .Where(r => r.Status == TransactionRecordStatus.Committed)
                .OrderByDescending(r => r.StartedAtUtc)
                .ToList();

            if (committed.Count == 0)
            {
                return new TweakApplyResult(true, "No committed transactions to revert.");
            }

            var failedIds = new List<string>();
            foreach (var record in committed)
            {
                // Calls the Core helper directly because the gate is already held. One
                // transaction's failure does not stop the rest. Example: three committed, one
                // failing, gives "Reverted 2/3" and an overall failure.
                var result = await RevertTransactionCoreAsync(record.Id, ct).ConfigureAwait(false);
                if (!result.Success)
                {
                    failedIds.Add(record.Id);
                }
            }

            var anyFailed = failedIds.Count > 0;
            var summary = anyFailed
                ? $"Reverted {committed.Count - failedIds.Count}/{committed.Count} transaction(s). Failed to fully revert: {string.Join(", ", failedIds)}."
                : $"Reverted {committed.Count} transaction(s).";
            return new TweakApplyResult(!anyFailed, summary);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Reverts one transaction's applied steps in reverse order. Caller must hold
    /// <see cref="_mutationGate"/>.
    /// </summary>
    private async Task<TweakApplyResult> RevertTransactionCoreAsync(string transactionId, CancellationToken ct)
    {
        // Reloads from the store so the step statuses reflect every earlier save, including
        // rollbacks done during apply or recovery.
        var record = await _transactionStore.LoadAsync(transactionId, ct).ConfigureAwait(false);
        if (record is null)
        {
            return new TweakApplyResult(true, $"Transaction '{transactionId}' was never recorded; nothing to revert.");
        }

        if (record.Status == TransactionRecordStatus.Reverted)
        {
            return new TweakApplyResult(true, $"Transaction '{transactionId}' was already reverted.");
        }

        // Goes on only for a Committed record, or a Failed record that still has a RevertFailed
        // step to retry; Pending and other statuses return a success with nothing done.
        if (record.Status != TransactionRecordStatus.Committed
            && !(record.Status == TransactionRecordStatus.Failed && record.Steps.Any(s => s.Status == TweakStepStatus.RevertFailed)))
        {
            // A Failed transaction with no RevertFailed step already rolled back whatever applied
            // when it failed - there's nothing further to revert here.
            return new TweakApplyResult(true, $"Transaction '{transactionId}' status is {record.Status} (not committed); nothing further to revert.");
        }

        var steps = record.Steps.ToList();
        var failures = new List<string>();

        // Walks backwards so later steps are undone before earlier ones, matching the reverse
        // order used by the apply rollback.
        for (var i = steps.Count - 1; i >= 0; i--)
        {
            // Applied and RevertFailed steps are reverted. Steps already Reverted, failed or
            // skipped are passed over.
            if (steps[i].Status is not (TweakStepStatus.Applied or TweakStepStatus.RevertFailed))
            {
                continue;
            }

            var tweakId = steps[i].TweakId;
            // Unlike the apply rollback, this only has the tweak id, so it depends on the catalog.
            // A missing entry, or one that is not an IApplicableTweak, is recorded as RevertFailed
            // so a later call can retry it.
            var tweak = _catalog.Find(tweakId) as IApplicableTweak;
            TweakApplyResult result;
            if (tweak is null)
            {
                result = new TweakApplyResult(false,
                    $"Tweak '{tweakId}' is not registered in the catalog (module not loaded?) - cannot revert.");
            }
            else
            {
                result = await SafeInvokeAsync(() => tweak.RevertAsync(CancellationToken.None), tweakId, "reverting", CancellationToken.None).ConfigureAwait(false);
            }

            steps[i] = steps[i] with
            {
                Status = result.Success ? TweakStepStatus.Reverted : TweakStepStatus.RevertFailed,
                Detail = result.Detail,
                RevertedAtUtc = result.Success ? DateTimeOffset.UtcNow : steps[i].RevertedAtUtc,
            };
            await _journal.AppendAsync(new TweakJournalEntry(
                DateTimeOffset.UtcNow, transactionId, tweakId, TweakJournalAction.Revert, result.Success, result.Detail), CancellationToken.None).ConfigureAwait(false);
            if (!result.Success)
            {
                failures.Add(tweakId);
            }

            record = record with { Steps = steps };
            // Saved after each step, so a crash mid-revert leaves every finished step marked
            // Reverted and a retry skips it.
            await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
        }

        var success = failures.Count == 0;
        // Only a Committed record moves to Reverted. A Failed record whose retried steps all
        // succeed keeps the Failed status but has no RevertFailed steps left, so later calls
        // return the nothing-to-revert result.
        if (success && record.Status == TransactionRecordStatus.Committed)
        {
            record = record with { Status = TransactionRecordStatus.Reverted };
            await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
            if (_history.TryGetValue(transactionId, out var active))
            {
                // Keeps the in-memory entry in line with the store; a transaction not in the
                // history is updated only in the store.
                active.IsCommitted = false;
            }
        }

        var summary = success
            ? $"Transaction '{transactionId}' fully reverted."
            : $"Transaction '{transactionId}' partially reverted; failed to revert: {string.Join(", ", failures)}.";
        return new TweakApplyResult(success, summary);
    }

    private async Task<TransactionRecord> RecoverIncompleteTransactionAsync(TransactionRecord record, CancellationToken ct)
    {
        // Cancellation is honored only before recovery starts; once a revert begins, all calls use
        // CancellationToken.None so the record is not left half-recovered.
        ct.ThrowIfCancellationRequested();
        var steps = record.Steps.ToList();
        for (var i = steps.Count - 1; i >= 0; i--)
        {
            // Steps that are Applied or RevertFailed get reverted; Pending-era steps never
            // reached, or already reverted, are skipped.
            if (steps[i].Status is TweakStepStatus.Applied or TweakStepStatus.RevertFailed)
            {
                var tweakId = steps[i].TweakId;
                var tweak = _catalog.Find(tweakId) as IApplicableTweak;
                TweakApplyResult result;
                if (tweak is null)
                {
                    result = new TweakApplyResult(false,
                        $"Tweak '{tweakId}' is not registered in the catalog during crash recovery - cannot verify or revert; check manually.");
                }
                else
                {
                    result = await SafeInvokeAsync(() => tweak.RevertAsync(CancellationToken.None), tweakId, "crash-recovery reverting", CancellationToken.None).ConfigureAwait(false);
                }

                steps[i] = steps[i] with
                {
                    Status = result.Success ? TweakStepStatus.Reverted : TweakStepStatus.RevertFailed,
                    Detail = result.Detail,
                    RevertedAtUtc = result.Success ? DateTimeOffset.UtcNow : steps[i].RevertedAtUtc,
                };
                await _journal.AppendAsync(new TweakJournalEntry(
                    DateTimeOffset.UtcNow, record.Id, tweakId, TweakJournalAction.Revert, result.Success, result.Detail), CancellationToken.None).ConfigureAwait(false);
                record = record with { Steps = steps };
                await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
            }
        }

        // Marked Failed even if some reverts failed here; those RevertFailed steps remain
        // retryable through RevertTransactionAsync.
        record = record with { Status = TransactionRecordStatus.Failed, RecoveredAfterCrash = true };
        await _transactionStore.SaveAsync(record, CancellationToken.None).ConfigureAwait(false);
        await _journal.AppendAsync(new TweakJournalEntry(
            DateTimeOffset.UtcNow, record.Id, null, TweakJournalAction.TransactionRecoveredAfterCrash, true,
            "Process exited mid-transaction; every step this engine could confirm was applied has been rolled back conservatively on restart."), CancellationToken.None).ConfigureAwait(false);
        return record;
    }

    /// <summary>
    /// A batch of only Safe-risk tweaks skips the restore point entirely.
    /// </summary>
    private static bool ShouldAttemptRestorePoint(IReadOnlyList<IApplicableTweak> tweaks)
        => tweaks.Any(t => t.Risk is TweakRisk.Moderate or TweakRisk.Advanced);

    /// <summary>
    /// Turns any exception from a tweak into a failed result with state Unknown, so the apply,
    /// rollback and revert loops keep going and record the failure instead of aborting.
    /// </summary>
    private static async Task<TweakApplyResult> SafeInvokeAsync(
        Func<Task<TweakApplyResult>> action,
        string tweakId,
        string verb,
        CancellationToken ct)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new TweakApplyResult(false, $"{verb} '{tweakId}' was canceled.", TweakState.Unknown, TweakFailureReason.Canceled);
        }
        catch (Exception ex)
        {
            return new TweakApplyResult(false, $"Unexpected exception while {verb} '{tweakId}': {ex.Message}", TweakState.Unknown, TweakFailureReason.Exception);
        }
    }
}
