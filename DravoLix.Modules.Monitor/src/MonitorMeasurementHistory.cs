using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;

namespace DravoLix.Modules.Monitor;

/// <summary>Compact Monitor measurement history entry.</summary>
public sealed record MonitorMeasurementRecord(
    DateTimeOffset CapturedAtUtc,
    int Frames,
    double AverageFps,
    double OnePercentLowFps,
    double P99FrameTimeMs)
{
    public static MonitorMeasurementRecord From(FrameCaptureSummary summary, DateTimeOffset capturedAtUtc)
        => new(capturedAtUtc, summary.Frames, summary.AverageFps, summary.OnePercentLowFps, summary.P99FrameTimeMs);
}

/// <summary>Saved Monitor measurements, kept per game id.</summary>
public interface IMonitorMeasurementHistoryStore
{
    /// <summary>The game's saved runs in append order; empty when there are none or the file can't be read.</summary>
    Task<IReadOnlyList<MonitorMeasurementRecord>> LoadAsync(string gameId, CancellationToken ct = default);

    /// <summary>Adds one run to the game's history.</summary>
    Task AppendAsync(string gameId, MonitorMeasurementRecord record, CancellationToken ct = default);
}

public sealed class FileMonitorMeasurementHistoryStore : IMonitorMeasurementHistoryStore
{
    /// <summary>
    /// Once the cap is passed the oldest entries are dropped, keeping the newest 50 in append
    /// order.
    /// </summary>
    private const int MaxEntriesPerGame = 50;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Serialises appends on this instance only. LoadAsync does not take the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileMonitorMeasurementHistoryStore(IAppPaths appPaths) => _appPaths = appPaths;

    public async Task<IReadOnlyList<MonitorMeasurementRecord>> LoadAsync(string gameId, CancellationToken ct = default)
    {
        // Any failure (missing directory, unreadable or malformed file, cancellation) yields an
        // empty history. Appends read the file themselves: a malformed one is rewritten holding
        // only the new record, and one that can't be read fails the append rather than being
        // overwritten.
        try
        {
            return await ReadExistingAsync(PathFor(gameId), ct).ConfigureAwait(false);
        }
        catch
        {
            return Array.Empty<MonitorMeasurementRecord>();
        }
    }

    public async Task AppendAsync(string gameId, MonitorMeasurementRecord record, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entries = await ReadExistingAsync(PathFor(gameId), ct).ConfigureAwait(false);
            entries.Add(record);
            // With 51 entries, RemoveRange(0, 1) drops the single oldest.
            if (entries.Count > MaxEntriesPerGame)
                entries.RemoveRange(0, entries.Count - MaxEntriesPerGame);

            var path = PathFor(gameId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The history is written to a uniquely named temp file and then moved over the target,
            // so the old file is replaced in one step rather than rewritten in place.
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            var json = JsonSerializer.Serialize(entries, JsonOptions);
            await File.WriteAllTextAsync(temp, json, ct).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        finally { _gate.Release(); }
    }

    private static async Task<List<MonitorMeasurementRecord>> ReadExistingAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return new List<MonitorMeasurementRecord>();
        var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // A file holding JSON null also gives an empty list.
        try { return JsonSerializer.Deserialize<List<MonitorMeasurementRecord>>(json, JsonOptions) ?? []; }
        catch (JsonException) { return []; }
    }

    private string PathFor(string gameId)
    {
        // Only letters, digits and '-' survive, e.g. "my game/1" becomes "mygame1". Ids differing
        // only in removed characters share one file.
        var safe = new string(gameId.Where(c => char.IsLetterOrDigit(c) || c is '-').ToArray());
        return Path.Combine(_appPaths.GetModuleDataDirectory("monitor"), safe + ".json");
    }
}
