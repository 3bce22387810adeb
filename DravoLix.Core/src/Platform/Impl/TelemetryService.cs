using System.Text.Json;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// Records usage events as JSON lines under the data folder, each with this installation's
/// anonymous id (a random id made on first use and kept beside the events).
/// </summary>
public sealed class TelemetryService : ITelemetryService
{
    private readonly object _gate = new();
    private readonly string _eventsPath;
    private readonly string _anonIdPath;
    private readonly ILog? _log;
    private string? _anonId;

    public TelemetryService(IAppPaths paths, ILog? log = null)
    {
        var dir = Path.Combine(paths.DataDirectory, "telemetry");
        _eventsPath = Path.Combine(dir, "events.jsonl");
        _anonIdPath = Path.Combine(dir, "anon-id");
        _log = log;
    }

    public string AnonId
    {
        get
        {
            lock (_gate)
            {
                return _anonId ??= LoadOrCreateAnonId();
            }
        }
    }

    public void Track(string eventName, object? properties = null)
    {
        try
        {
            var line = JsonSerializer.Serialize(new { ts = DateTimeOffset.UtcNow, anonId = AnonId, @event = eventName, properties });
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_eventsPath)!);
                File.AppendAllText(_eventsPath, line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _log?.Line("[telemetry] could not record " + eventName + ": " + ex.Message);
        }
    }

    private string LoadOrCreateAnonId()
    {
        try
        {
            if (File.Exists(_anonIdPath))
            {
                var stored = File.ReadAllText(_anonIdPath).Trim();
                if (Guid.TryParse(stored, out _))
                    return stored;
            }
            var id = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(_anonIdPath)!);
            File.WriteAllText(_anonIdPath, id);
            return id;
        }
        catch
        {
            // An id that cannot be kept still identifies this run.
            return Guid.NewGuid().ToString("D");
        }
    }
}
