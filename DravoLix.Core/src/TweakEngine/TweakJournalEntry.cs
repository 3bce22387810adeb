namespace DravoLix.Core.TweakEngine;

/// <summary>One line of the tweak journal: what happened to which transaction and tweak.</summary>
public sealed record TweakJournalEntry(
    DateTimeOffset TimestampUtc,
    string TransactionId,
    string? TweakId,
    TweakJournalAction Action,
    bool Success,
    string? Detail);

/// <summary>Append-only record of every apply, revert and restore point.</summary>
public interface ITweakJournal
{
    Task AppendAsync(TweakJournalEntry entry, CancellationToken ct = default);

    Task<IReadOnlyList<TweakJournalEntry>> ReadAllAsync(CancellationToken ct = default);
}
