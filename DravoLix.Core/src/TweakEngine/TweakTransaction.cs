namespace DravoLix.Core.TweakEngine;

/// <summary>
/// The engine's view of one transaction. Reverting it goes back through the engine, which looks
/// the steps up in its store.
/// </summary>
public sealed class TweakTransaction : ITweakTransaction
{
    private readonly ITweakEngine _engine;

    public TweakTransaction(
        ITweakEngine engine,
        string id,
        DateTimeOffset startedAtUtc,
        IReadOnlyList<string> tweakIds,
        bool isCommitted,
        TweakFailureReason failureReason = TweakFailureReason.None,
        string? failedTweakId = null,
        string? failureDetail = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Id = id ?? throw new ArgumentNullException(nameof(id));
        StartedAtUtc = startedAtUtc;
        TweakIds = tweakIds ?? throw new ArgumentNullException(nameof(tweakIds));
        IsCommitted = isCommitted;
        FailureReason = failureReason;
        FailedTweakId = failedTweakId;
        FailureDetail = failureDetail;
    }

    public string Id { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public IReadOnlyList<string> TweakIds { get; }

    /// <summary>Set to false by the engine once the transaction is fully reverted.</summary>
    public bool IsCommitted { get; internal set; }

    public TweakFailureReason FailureReason { get; }
    public string? FailedTweakId { get; }
    public string? FailureDetail { get; }

    public Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default)
        => _engine.RevertTransactionAsync(Id, ct);
}
