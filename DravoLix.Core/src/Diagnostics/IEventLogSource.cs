namespace DravoLix.Core.Diagnostics;

/// <summary>Reads Windows event-log records for the crash diagnosis.</summary>
public interface IEventLogSource
{
    /// <summary>
    /// Runs an XPath query against one log and returns at most <paramref name="maxEvents"/>
    /// records. A log that cannot be read gives an empty list.
    /// </summary>
    IReadOnlyList<EventEvidence> Query(string log, string xpath, int maxEvents);
}
