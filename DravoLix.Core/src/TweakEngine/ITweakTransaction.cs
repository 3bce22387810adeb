namespace DravoLix.Core.TweakEngine;

/// <summary>
/// A batch of tweaks applied as a single logical operation: every member's pre-apply state is
/// (implicitly, through <see cref="ITweak"/>'s own snapshot-once-on-first-apply design) already
/// journaled/restorable per-tweak; this interface wraps a set of those applied TOGETHER under
/// one transaction id so a partial batch (one tweak succeeds, a later one fails) can be rolled
/// back as a unit, and an ABANDONED batch (process or power died before the user confirmed /
/// every member committed) can still be recovered and reverted on the next launch.
/// </summary>
public interface ITweakTransaction
{
    /// <summary>
    /// This names the batch as a whole. Each member tweak keeps its own per-tweak snapshot, and
    /// reverting the batch goes through each tweak's RevertAsync, which uses that snapshot.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// This is kept in UTC so it can be compared between the run that started the batch and a later
    /// launch that recovers it.
    /// </summary>
    DateTimeOffset StartedAtUtc { get; }

    /// <summary>The ordered set of tweak ids that were ATTEMPTED as part of this transaction
    /// (whether or not each one succeeded - <see cref="IsCommitted"/> distinguishes a fully
    /// applied batch from an abandoned/partial one).</summary>
    IReadOnlyList<string> TweakIds { get; }

    /// <summary>False for an abandoned/partial batch still pending user confirmation or pending
    /// recovery after a crash. True once the batch has been committed.</summary>
    bool IsCommitted { get; }

    /// <summary>
    /// Reverts the tweaks attempted in this transaction via their own
    /// <see cref="IApplicableTweak.RevertAsync"/>. Used to roll back a partial batch where a
    /// later tweak failed, AND for recovering an orphaned/abandoned batch on the next app
    /// launch.
    /// </summary>
    Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default);

    /// <summary>What, if anything, went wrong in this transaction. The default means
    /// "no recorded failure" - an implementation need not track this at all.</summary>
    public TweakFailureReason FailureReason => TweakFailureReason.None;

    /// <summary>The tweak id whose failure triggered the rollback (null when nothing failed).</summary>
    public string? FailedTweakId => null;

    /// <summary>A short, human-readable detail for the failure (null when nothing failed).</summary>
    public string? FailureDetail => null;
}
