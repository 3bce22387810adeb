namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Applies tweaks as one transaction each, keeps their history, and reverts them.
/// </summary>
public interface ITweakEngine
{
    /// <summary>Transactions known to this engine, newest first.</summary>
    IReadOnlyList<ITweakTransaction> History { get; }

    /// <summary>
    /// Applies the tweaks in order as one transaction: the first failure rolls back every tweak
    /// already applied, and the returned transaction names the failed tweak and why.
    /// </summary>
    Task<ITweakTransaction> ApplyAsync(IReadOnlyList<IApplicableTweak> tweaks, CancellationToken ct = default);

    /// <summary>Reverts the applied steps of one committed transaction.</summary>
    Task<TweakApplyResult> RevertTransactionAsync(string transactionId, CancellationToken ct = default);

    /// <summary>Reverts every committed transaction, newest first.</summary>
    Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default);
}
