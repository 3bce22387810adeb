/*
 * Stores the watchdog report snapshot as compact JSON in the app data directory, with gated
 * temp-file-then-move saves and lock-free loads. Load never returns null: a missing file, a read
 * or parse failure, and a JSON null all yield the shared Empty snapshot.
 */
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Watchdog;

public sealed class FileWatchdogReportStore : IWatchdogReportStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Empty has no last-run time and no drift records, and its Recent is left at the null default,
    /// so callers reading Recent after a fallback load get null.
    /// </summary>
    private static readonly WatchdogReportSnapshot Empty = new(null, Array.Empty<WatchdogDriftRecord>());

    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileWatchdogReportStore(IAppPaths appPaths)
    {
        _path = Path.Combine(appPaths.DataDirectory, "watchdog-report.json");
    }

    public async Task<WatchdogReportSnapshot> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return Empty;
            }

            var json = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<WatchdogReportSnapshot>(json, JsonOptions) ?? Empty;
        }
        catch
        {
            return Empty;
        }
    }

    public async Task SaveAsync(WatchdogReportSnapshot snapshot, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The Guid suffix keeps concurrent temp files from colliding, and the move with
            // overwrite replaces any existing report in one step.
            var tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");

            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
