namespace DravoLix.Core.Diagnostics;

/// <summary>
/// Runs each <see cref="CrashEvidenceQueries"/> query against an <see cref="IEventLogSource"/>
/// and returns the raw evidence keyed by that query's stable identifier. Deliberately free of
/// any game-specific filtering — the check whether an application crash is actually about a
/// game lives entirely in the correlation rules.
/// </summary>
public sealed class CrashEvidenceCollector
{
    private readonly IEventLogSource _source;

    /// <summary>
    /// Initialises the collector against the given event-log source.
    /// </summary>
    /// <param name="source">The <see cref="IEventLogSource"/> to query.</param>
    public CrashEvidenceCollector(IEventLogSource source)
    {
        // A null source fails here, at construction, rather than at the first CollectAll.
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>
    /// Executes all six <see cref="CrashEvidenceQueries.All"/> queries, capped at
    /// <see cref="CrashEvidenceQueries.MaxEventsPerQuery"/> records per query. The returned
    /// dictionary contains one entry per query key.
    /// </summary>
    /// <returns>
    /// A dictionary keyed by <see cref="CrashEvidenceQueries.Keys"/> identifiers containing lists
    /// of <see cref="EventEvidence"/> captured from the configured <see cref="IEventLogSource"/>.
    /// </returns>
    public IReadOnlyDictionary<string, IReadOnlyList<EventEvidence>> CollectAll()
    {
        // Ordinal keys match the exact Keys constants the diagnoser looks up.
        var result = new Dictionary<string, IReadOnlyList<EventEvidence>>(StringComparer.Ordinal);

        foreach (var query in CrashEvidenceQueries.All)
        {
            // Results are stored exactly as the source returns them, and every call queries the
            // source again. An exception from one query is not caught here, so it aborts the whole
            // collection.
            result[query.Key] = _source.Query(query.Log, query.XPath, CrashEvidenceQueries.MaxEventsPerQuery);
        }

        return result;
    }
}
