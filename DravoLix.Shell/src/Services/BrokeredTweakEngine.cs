/*
 * Routes tweak apply and revert between the in-process TweakEngine and the broker service, and
 * tags every transaction id it returns with its origin: "u:" for local, "m:" for a broker
 * transaction, "c:machine|user" for a mixed one. RevertTransactionAsync reads that prefix to send
 * each half to the right place, so ids must be passed back unchanged. Broker transactions are kept
 * in a locked dictionary keyed by the bare broker id. It is filled from apply replies and
 * RefreshMachineHistoryAsync, trimmed on successful reverts, and merged with local history in
 * History.
 */
using DravoLix.Core.Broker;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.Services;

/// <summary>
/// Applies tweaks that need elevation through the background service and the rest
/// in-process. <b>Machine first</b>: a mixed request applies its machine half through the
/// service, and only on that commit does the user half run locally. If the user half then
/// fails, the already-committed machine transaction is reverted again before the failure
/// is returned.
/// </summary>
public sealed class BrokeredTweakEngine : ITweakEngine
{
    /// <summary>
    /// In-process engine. It applies user-scope tweaks and, when the broker is unavailable, every
    /// tweak, including those that need elevation.
    /// </summary>
    private readonly TweakEngine _local;
    private readonly IBrokerClient _broker;
    private readonly object _machineCacheGate = new();
    /// <summary>
    /// Broker transaction summaries keyed by the id without the "m:" prefix. Every read and write
    /// takes _machineCacheGate, because continuations after ConfigureAwait(false) and History
    /// readers may run on different threads.
    /// </summary>
    private readonly Dictionary<string, BrokerTransactionSummary> _machineCache =
        new(StringComparer.Ordinal);

    public BrokeredTweakEngine(TweakEngine local, IBrokerClient broker)
    {
        _local = local;
        _broker = broker;
    }

    public async Task<ITweakTransaction> ApplyAsync(
        IReadOnlyList<IApplicableTweak> tweaks, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tweaks);

        // Split on elevation: only tweaks that need it go through the service.
        var machineTweaks = tweaks.Where(t => t.NeedsElevation()).ToList();
        var userTweaks = tweaks.Where(t => !t.NeedsElevation()).ToList();

        // With no service, tweaks that need elevation go to the local engine along with the rest,
        // and the result is still tagged "u:".
        if (machineTweaks.Count == 0 || !_broker.IsAvailable)
        {
            // Nothing to broker, or no service to broker it: apply everything locally.
            var local = await _local.ApplyAsync(tweaks, ct).ConfigureAwait(false);
            return WrapLocalOnly(local);
        }

        var machineIds = machineTweaks.Select(t => t.Id).ToList();
        var machineReply = await _broker.ApplyTweaksAsync(machineIds, ct).ConfigureAwait(false);
        // This runs before the outcome is checked, so a reply with an id is recorded even when it
        // did not commit.
        CacheMachineReply(machineReply, machineIds);

        // A missing Committed counts as not committed. User tweaks are then never applied, and the
        // returned record carries the broker's failure reason and failed tweak id.
        if (!machineReply.Ok || machineReply.Committed != true)
        {
            return BuildMachineOnlyTransaction(machineReply, machineIds, committed: false);
        }

        if (userTweaks.Count == 0)
        {
            return BuildMachineOnlyTransaction(machineReply, machineIds, committed: true);
        }

        // This runs only after the machine half committed, so a user-half failure is the one case
        // that needs the compensation below.
        var userTransaction = await _local.ApplyAsync(userTweaks, ct).ConfigureAwait(false);

        if (!userTransaction.IsCommitted)
        {
            // Never half-apply: take the machine half back before reporting failure.
            var revert = await _broker.RevertTransactionAsync(machineReply.TransactionId!, ct)
                .ConfigureAwait(false);
            // The cache entry is dropped only if the revert reports success. The returned
            // transaction is failed either way and carries the user half's failure reason.
            CacheMachineRevert(machineReply.TransactionId!, revert);

            return BuildCompositeTransaction(
                machineReply, userTransaction, machineIds, committed: false);
        }

        return BuildCompositeTransaction(machineReply, userTransaction, machineIds, committed: true);
    }

    public async Task<TweakApplyResult> RevertTransactionAsync(
        string transactionId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transactionId);

        // Example: "m:abc" sends "abc" to the service, and a successful revert removes "abc" from
        // the cache.
        if (transactionId.StartsWith("m:", StringComparison.Ordinal))
        {
            var innerId = transactionId[2..];
            var reply = await _broker.RevertTransactionAsync(innerId, ct).ConfigureAwait(false);
            CacheMachineRevert(innerId, reply);
            return ToResult(reply);
        }

        if (transactionId.StartsWith("u:", StringComparison.Ordinal))
        {
            return await _local.RevertTransactionAsync(transactionId[2..], ct).ConfigureAwait(false);
        }

        if (transactionId.StartsWith("c:", StringComparison.Ordinal))
        {
            // The split is limited to 2, so anything after the first '|' stays in the user id. An
            // id with no '|' gives one part and returns the malformed result.
            var parts = transactionId[2..].Split('|', 2);
            if (parts.Length != 2)
            {
                return new TweakApplyResult(false, "Malformed transaction id.",
                    TweakState.Unknown, TweakFailureReason.Unknown);
            }

            // Revert the machine half first, then the user half.
            var machineReply = await _broker.RevertTransactionAsync(parts[0], ct).ConfigureAwait(false);
            CacheMachineRevert(parts[0], machineReply);
            // The user half is reverted even when the machine revert failed.
            var userResult = await _local.RevertTransactionAsync(parts[1], ct).ConfigureAwait(false);

            // Success needs the broker call to go through with Success true and the local revert
            // to succeed. The failure reason here is always Unknown.
            var ok = machineReply.Ok && machineReply.Success == true && userResult.Success;
            return new TweakApplyResult(ok,
                ok ? "Reverted." : "Could not revert everything - see history for what's left.",
                ok ? TweakState.NotApplied : TweakState.Unknown,
                TweakFailureReason.Unknown);
        }

        // Untagged id — treat as local user-scope.
        return await _local.RevertTransactionAsync(transactionId, ct).ConfigureAwait(false);
    }

    public async Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default)
    {
        // Local changes are reverted first. Without a service, the local result becomes the whole
        // answer.
        var localResult = await _local.RevertAllAsync(ct).ConfigureAwait(false);

        if (!_broker.IsAvailable)
        {
            return localResult;
        }

        var reply = await _broker.RevertAllAsync(ct).ConfigureAwait(false);
        lock (_machineCacheGate)
        {
            // The cache is emptied whatever the reply says. A later RefreshMachineHistoryAsync
            // puts back what the service still lists.
            _machineCache.Clear();
        }

        var machineOk = reply.Ok && reply.Success == true;
        var ok = localResult.Success && machineOk;
        return new TweakApplyResult(ok,
            ok ? "Everything was reverted." : "Some changes could not be reverted - see history.",
            ok ? TweakState.NotApplied : TweakState.Unknown,
            TweakFailureReason.Unknown);
    }

    public IReadOnlyList<ITweakTransaction> History
    {
        get
        {
            // The values are copied under the lock, so the query below works on a snapshot rather
            // than the live dictionary.
            List<BrokerTransactionSummary> machine;
            lock (_machineCacheGate)
            {
                machine = _machineCache.Values.ToList();
            }

            // Merged newest first. Machine entries appear as "m:" views without a revert callback,
            // so calling RevertAllAsync on them reports failure.
            return _local.History
                .Concat(machine.Select(ToMachineTransactionView))
                .OrderByDescending(t => t.StartedAtUtc)
                .ToList();
        }
    }

    /// <summary>
    /// Repopulate the machine-transaction cache from the service. No-op when the broker is
    /// unreachable; a reply without a transaction list changes nothing.
    /// </summary>
    public async Task RefreshMachineHistoryAsync(CancellationToken ct = default)
    {
        if (!_broker.IsAvailable)
        {
            return;
        }

        var reply = await _broker.ListMachineTransactionsAsync(ct).ConfigureAwait(false);
        if (!reply.Ok || reply.Transactions == null)
        {
            return;
        }

        lock (_machineCacheGate)
        {
            foreach (var summary in reply.Transactions)
            {
                // Entries are added or overwritten by id. Entries the service no longer lists stay
                // cached.
                _machineCache[summary.Id] = summary;
            }
        }
    }

    /// <summary>
    /// Both the record id and its revert callback use the "u:" form, so reverting through the
    /// record reaches RevertTransactionAsync's local branch.
    /// </summary>
    private ITweakTransaction WrapLocalOnly(ITweakTransaction local) =>
        new BrokeredTransactionRecord
        {
            Id = $"u:{local.Id}",
            StartedAtUtc = local.StartedAtUtc,
            TweakIds = local.TweakIds,
            IsCommitted = local.IsCommitted,
            FailureReason = local.FailureReason,
            FailedTweakId = local.FailedTweakId,
            FailureDetail = local.FailureDetail,
            RevertAllFunc = ct => RevertTransactionAsync($"u:{local.Id}", ct)
        };

    private ITweakTransaction BuildMachineOnlyTransaction(
        BrokerReply machineReply,
        IReadOnlyList<string> machineIds,
        bool committed)
    {
        // Without a broker id, a random GUID in 32-hex-digit form gives the record a unique "m:"
        // id. StartedAtUtc is when the record is built.
        var innerId = machineReply.TransactionId ?? Guid.NewGuid().ToString("N");
        var id = $"m:{innerId}";

        return new BrokeredTransactionRecord
        {
            Id = id,
            StartedAtUtc = DateTimeOffset.UtcNow,
            TweakIds = machineIds,
            IsCommitted = committed,
            FailureReason = committed ? TweakFailureReason.Unknown : ParseFailureReason(machineReply.FailureReason),
            FailedTweakId = committed ? null : machineReply.FailedTweakId,
            RevertAllFunc = ct => RevertTransactionAsync(id, ct)
        };
    }

    private ITweakTransaction BuildCompositeTransaction(
        BrokerReply machineReply,
        ITweakTransaction userTransaction,
        IReadOnlyList<string> machineIds,
        bool committed)
    {
        var innerId = machineReply.TransactionId ?? Guid.NewGuid().ToString("N");
        // Example: broker id "abc" and local id "42" give "c:abc|42", which RevertTransactionAsync
        // splits back into both halves.
        var id = $"c:{innerId}|{userTransaction.Id}";

        // Machine tweak ids come first, then the user ones. A failed composite takes its failure
        // details from the user half.
        return new BrokeredTransactionRecord
        {
            Id = id,
            StartedAtUtc = DateTimeOffset.UtcNow,
            TweakIds = machineIds.Concat(userTransaction.TweakIds).ToList(),
            IsCommitted = committed,
            FailureReason = committed ? TweakFailureReason.Unknown : userTransaction.FailureReason,
            FailedTweakId = committed ? null : userTransaction.FailedTweakId,
            RevertAllFunc = ct => RevertTransactionAsync(id, ct)
        };
    }

    private void CacheMachineReply(BrokerReply reply, IReadOnlyList<string> tweakIds)
    {
        // Failed replies and replies without a transaction id leave the cache untouched.
        if (!reply.Ok || reply.TransactionId == null)
        {
            return;
        }

        // Committed is true only when the reply says so; null counts as false. The start time is
        // when the reply is cached.
        var summary = new BrokerTransactionSummary(
            reply.TransactionId,
            DateTimeOffset.UtcNow,
            tweakIds.ToArray(),
            reply.Committed == true);

        lock (_machineCacheGate)
        {
            _machineCache[reply.TransactionId] = summary;
        }
    }

    private void CacheMachineRevert(string transactionId, BrokerReply revertReply)
    {
        // A failed revert, or one whose Success is not true, keeps the entry visible in History.
        if (!revertReply.Ok || revertReply.Success != true)
        {
            return;
        }

        lock (_machineCacheGate)
        {
            _machineCache.Remove(transactionId);
        }
    }

    private static ITweakTransaction ToMachineTransactionView(BrokerTransactionSummary summary) =>
        new BrokeredTransactionRecord
        {
            Id = $"m:{summary.Id}",
            StartedAtUtc = summary.StartedAtUtc,
            TweakIds = summary.TweakIds,
            IsCommitted = summary.Committed,
            FailureReason = TweakFailureReason.Unknown
        };

    private static TweakApplyResult ToResult(BrokerReply reply)
    {
        if (!reply.Ok)
        {
            return new TweakApplyResult(false, "The background service could not complete this.",
                TweakState.Unknown, TweakFailureReason.Unknown);
        }

        // A null Success counts as failure. Only a failed revert gets a parsed failure reason.
        var ok = reply.Success == true;
        return new TweakApplyResult(
            ok,
            ok ? "Reverted." : "Could not revert.",
            ok ? TweakState.NotApplied : TweakState.Unknown,
            ok ? TweakFailureReason.Unknown : ParseFailureReason(reply.FailureReason));
    }

    private static TweakFailureReason ParseFailureReason(string? raw)
    {
        // Enum.TryParse is case-sensitive here, so unknown text, or text that differs only in
        // case, yields Unknown.
        return raw != null && Enum.TryParse<TweakFailureReason>(raw, out var parsed)
            ? parsed
            : TweakFailureReason.Unknown;
    }

    /// <summary>
    /// A transaction record for brokered and wrapped transactions; revert is driven
    /// entirely by the prefixed id through <see cref="RevertAllFunc"/>.
    /// </summary>
    private sealed class BrokeredTransactionRecord : ITweakTransaction
    {
        public required string Id { get; init; }
        public required DateTimeOffset StartedAtUtc { get; init; }
        public required IReadOnlyList<string> TweakIds { get; init; }
        public required bool IsCommitted { get; init; }
        public TweakFailureReason FailureReason { get; init; }
        public string? FailedTweakId { get; init; }
        public string? FailureDetail { get; init; }
        public Func<CancellationToken, Task<TweakApplyResult>>? RevertAllFunc { get; init; }

        /// <summary>
        /// Records built without RevertAllFunc, such as the cached machine views, return a failed
        /// result instead of throwing.
        /// </summary>
        public Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default) =>
            RevertAllFunc != null
                ? RevertAllFunc(ct)
                : Task.FromResult(new TweakApplyResult(false, "This transaction cannot be reverted.",
                    TweakState.Unknown, TweakFailureReason.Unknown));
    }
}
