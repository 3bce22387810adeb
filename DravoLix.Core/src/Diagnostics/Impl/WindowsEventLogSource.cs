/*
 * Reads Windows event-log records that match an XPath query and turns each into an EventEvidence,
 * stopping after maxEvents records. If the query or reader cannot be built, an empty array comes
 * back; if reading fails partway, the records gathered so far are returned, and a record that
 * fails to convert is skipped.
 */
using System.Diagnostics.Eventing.Reader;

namespace DravoLix.Core.Diagnostics.Impl;

/// <summary>
/// Windows implementation of <see cref="IEventLogSource"/> backed by
/// <see cref="EventLogReader"/>. Failures (access denied, missing log) return empty.
/// </summary>
public sealed class WindowsEventLogSource : IEventLogSource
{
    public IReadOnlyList<EventEvidence> Query(string log, string xpath, int maxEvents)
    {
        var results = new List<EventEvidence>();
        // Declared outside the try so the reader can be disposed by the using block after setup
        // succeeds.
        EventLogReader? reader;

        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath);
            reader = new EventLogReader(query);
        }
        catch (EventLogException)
        {
            return Array.Empty<EventEvidence>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<EventEvidence>();
        }
        catch
        {
            return Array.Empty<EventEvidence>();
        }

        using (reader)
        {
            try
            {
                // A maxEvents of zero or less returns an empty list without reading anything.
                while (results.Count < maxEvents)
                {
                    // Each record is disposed per iteration; null means the query has no more
                    // results.
                    using var record = reader.ReadEvent();
                    if (record is null) break;

                    try
                    {
                        // Null property values become empty strings, so Properties never holds
                        // nulls.
                        var props = record.Properties
                            .Select(p => p.Value?.ToString() ?? string.Empty)
                            .ToArray();

                        // A record with no creation time gets DateTimeOffset.MinValue instead of
                        // failing.
                        var time = record.TimeCreated.HasValue
                            ? new DateTimeOffset(record.TimeCreated.Value).ToUniversalTime()
                            : DateTimeOffset.MinValue;

                        results.Add(new EventEvidence(
                            Log: log,
                            Provider: record.ProviderName ?? string.Empty,
                            EventId: record.Id,
                            TimeUtc: time,
                            Properties: props
                        ));
                    }
                    catch
                    {
                        // Skip individual records that fail to project.
                    }
                }
            }
            catch (EventLogException)
            {
                // Return whatever was collected so far.
            }
            catch (UnauthorizedAccessException)
            {
                // Return whatever was collected so far.
            }
            catch
            {
                // Return whatever was collected so far.
            }
        }

        return results;
    }
}
