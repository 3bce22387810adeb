using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Sessions;

/// <summary>Bounded `history.json` in the data folder; corrupt files start empty. Thread-safe.</summary>
public sealed class FileGameSessionHistoryStore : IGameSessionHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    public const int MaxRecords = 200;
    private readonly string _path;
    private readonly ILog _log;
    private readonly object _gate = new();

    public FileGameSessionHistoryStore(IAppPaths appPaths, ILog log)
    {
        ArgumentNullException.ThrowIfNull(appPaths);
        _path = Path.Combine(appPaths.DataDirectory, "sessions", "history.json");
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public IReadOnlyList<GameSessionRecord> Load()
    {
        lock (_gate)
        {
            return LoadUnlocked();
        }
    }

    public void Append(GameSessionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            try
            {
                // Keeps the newest MaxRecords entries. With 200 already stored, the oldest is
                // dropped, so the file never holds more than 200. A malformed file restarts the
                // history with only this record; one that can't be read fails the append instead.
                var records = LoadUnlocked(appending: true).Append(record).TakeLast(MaxRecords).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // A unique temporary file per write means a failed write leaves the existing
                // history untouched.
                var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tmp, JsonSerializer.Serialize(records, JsonOptions));
                File.Move(tmp, _path, overwrite: true); // atomic replace
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers never see an exception and the record is
                // lost.
                TryLog("[sessions] history append failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate; Append reads and rewrites inside one lock so concurrent appends
    /// cannot drop each other's records.
    /// </summary>
    private List<GameSessionRecord> LoadUnlocked(bool appending = false)
    {
        try
        {
            if (!File.Exists(_path))
                return new List<GameSessionRecord>();
            // A file containing the JSON literal null gives an empty list rather than null.
            return JsonSerializer.Deserialize<List<GameSessionRecord>>(File.ReadAllText(_path), JsonOptions) ?? new List<GameSessionRecord>();
        }
        catch (Exception ex) when (!appending || ex is not (IOException or UnauthorizedAccessException))
        {
            TryLog("[sessions] history unreadable, starting empty: " + ex.Message);
            return new List<GameSessionRecord>();
        }
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { /* logging must never throw */ }
    }
}
