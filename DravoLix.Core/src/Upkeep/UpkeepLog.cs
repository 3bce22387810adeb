using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// The local upkeep log at upkeep/log.json under the data directory: what changed on this PC and
/// what the watchdog and the sessions did, the source of the monthly report. Append skips a row
/// already logged (same kind, time and subject), so a pass that sees the same event again adds
/// nothing. A missing or mangled file reads as an empty log; writes go through a temp file.
/// </summary>
public sealed class UpkeepLog
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Kinds are stored by name, so adding a kind never shifts the meaning of stored rows.
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly ILog _log;
    private readonly object _gate = new();

    public UpkeepLog(IAppPaths paths, ILog log)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.DataDirectory, "upkeep", "log.json");
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Every row, oldest first.</summary>
    public IReadOnlyList<UpkeepEntry> Load()
    {
        lock (_gate)
        {
            return LoadLocked()!;
        }
    }

    /// <summary>Appends the rows not logged yet and returns how many were written.</summary>
    public int Append(IEnumerable<UpkeepEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        lock (_gate)
        {
            var loaded = LoadLocked(appending: true);
            if (loaded is null) return 0;
            var rows = loaded.ToList();
            var known = new HashSet<(UpkeepEntryKind, DateTimeOffset, string)>(rows.Select(Key));
            var added = 0;
            foreach (var entry in entries)
            {
                if (entry is null || !known.Add(Key(entry))) continue;
                rows.Add(entry);
                added++;
            }

            if (added == 0) return 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, JsonSerializer.Serialize(rows.OrderBy(e => e.AtUtc).ToList(), JsonOptions));
                File.Move(temp, _path, overwrite: true);
                return added;
            }
            catch (Exception ex)
            {
                TryLog($"[upkeep] log write failed: {ex.GetType().Name}");
                return 0;
            }
        }
    }

    private IReadOnlyList<UpkeepEntry>? LoadLocked(bool appending = false)
    {
        try
        {
            if (!File.Exists(_path)) return Array.Empty<UpkeepEntry>();
            var rows = JsonSerializer.Deserialize<List<UpkeepEntry>>(File.ReadAllText(_path), JsonOptions);
            return rows?.Where(e => e is not null && e.Subject is not null).ToList() ?? (IReadOnlyList<UpkeepEntry>)Array.Empty<UpkeepEntry>();
        }
        catch (Exception ex)
        {
            TryLog($"[upkeep] log unreadable, reading as empty: {ex.GetType().Name}");
            // An append must not overwrite a log it could not read; a mangled one starts afresh.
            return appending && ex is IOException or UnauthorizedAccessException ? null : Array.Empty<UpkeepEntry>();
        }
    }

    private static (UpkeepEntryKind, DateTimeOffset, string) Key(UpkeepEntry e) =>
        (e.Kind, e.AtUtc.ToUniversalTime(), e.Subject ?? string.Empty);

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
