namespace DravoLix.Core.Diagnostics;

/// <summary>
/// One Windows event-log record collected by the Agent for diagnosis.
/// </summary>
/// <param name="Log">Event log channel name, e.g. "Application" or "System".</param>
/// <param name="Provider">Provider/source name, e.g. "Application Error".</param>
/// <param name="EventId">Numeric event id.</param>
/// <param name="TimeUtc">Event time in UTC.</param>
/// <param name="Properties">Stringified event properties.</param>
public sealed record EventEvidence(
    string         Log,
    string         Provider,
    int            EventId,
    DateTimeOffset TimeUtc,
    IReadOnlyList<string> Properties
);
