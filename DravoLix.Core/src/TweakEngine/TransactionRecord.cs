namespace DravoLix.Core.TweakEngine;

public enum TransactionRecordStatus
{
    /// <summary>Saved before the first tweak runs; still Pending at startup means the process died mid-batch.</summary>
    Pending = 0,
    Committed = 1,
    Failed = 2,
    Reverted = 3
}

/// <summary>One tweak's step within a <see cref="TransactionRecord"/>.</summary>
public sealed record TweakStepRecord(
    string TweakId,
    TweakStepStatus Status,
    string? Detail = null,
    DateTimeOffset? AppliedAtUtc = null,
    DateTimeOffset? RevertedAtUtc = null);

/// <summary>
/// The persisted form of a transaction: one step per tweak, in the order the tweaks were given.
/// </summary>
public sealed record TransactionRecord(
    string Id,
    DateTimeOffset StartedAtUtc,
    IReadOnlyList<string> TweakIds,
    TransactionRecordStatus Status,
    IReadOnlyList<TweakStepRecord> Steps,
    bool RestorePointAttempted = false,
    bool RestorePointSucceeded = false,
    string? RestorePointDetail = null,
    bool RecoveredAfterCrash = false)
{
    public static TransactionRecord CreatePending(string id, DateTimeOffset startedAtUtc, IReadOnlyList<string> tweakIds)
        => new(
            id,
            startedAtUtc,
            tweakIds.ToList(),
            TransactionRecordStatus.Pending,
            tweakIds.Select(t => new TweakStepRecord(t, TweakStepStatus.Pending)).ToList());
}

/// <summary>Durable store of <see cref="TransactionRecord"/>s, one per transaction id.</summary>
public interface ITransactionStore
{
    Task SaveAsync(TransactionRecord record, CancellationToken ct = default);

    Task<TransactionRecord?> LoadAsync(string transactionId, CancellationToken ct = default);

    Task<IReadOnlyList<TransactionRecord>> LoadAllAsync(CancellationToken ct = default);
}
