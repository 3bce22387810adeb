/*
 * Persists each transaction record as its own compact JSON file in a "transactions" folder under
 * the restore point directory, with the file named after the record's id. SaveAsync and LoadAsync
 * derive the same path from the id and take the same per-id semaphore, so a save and a load of one
 * id never overlap, while different ids proceed in parallel. A save writes a uniquely named temp
 * file and then moves it over the target, so a load reads either the previous whole record or the
 * new one. LoadAllAsync scans the folder without taking the per-id locks and skips files it cannot
 * read or parse.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Durable single-file-per-transaction-id store for <see cref="TransactionRecord"/>:
/// <c>[restore point directory]\transactions\[id].json</c>.
/// Mirrors <see cref="FileTweakStateStore"/>'s write-temp-then-<c>File.Move</c>-over,
/// per-id-<see cref="SemaphoreSlim"/> discipline.
///
/// This store is what lets an ABANDONED multi-tweak apply-batch be recovered and reverted on
/// the next launch rather than left half-applied forever.
/// </summary>
public sealed class FileTransactionStore : ITransactionStore
{
    /// <summary>
    /// The same options are used for both serializing and deserializing, so saved records read back
    /// in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Holds one semaphore per transaction id, created on first use and kept for the store's
    /// lifetime; ordinal comparison gives ids that differ only in letter case separate locks.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public FileTransactionStore(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    public async Task SaveAsync(TransactionRecord record, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        string path = PathFor(record.Id);
        SemaphoreSlim gate = LockFor(record.Id);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The folder is created on every save, so the first save on a fresh install needs no
            // setup step.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // The GUID suffix gives every save its own temp file, so concurrent or interrupted
            // saves never write into the same temp file.
            string tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            string json = JsonSerializer.Serialize(record, JsonOptions);
            await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
            // Replacing the target in a single move means it is never left holding a partly
            // written record.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<TransactionRecord?> LoadAsync(string transactionId, CancellationToken ct = default)
    {
        string path = PathFor(transactionId);
        SemaphoreSlim gate = LockFor(transactionId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // An empty or whitespace-only file counts as no record; malformed JSON is not caught
            // here and reaches the caller as a JsonException.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<TransactionRecord>(json, JsonOptions);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<TransactionRecord>> LoadAllAsync(CancellationToken ct = default)
    {
        string dir = Path.Combine(_appPaths.RestorePointDirectory, "transactions");

        if (!Directory.Exists(dir))
        {
            return Array.Empty<TransactionRecord>();
        }

        var results = new List<TransactionRecord>();
        // Files are returned in the order the file system enumerates them, so the result list has
        // no defined ordering.
        foreach (string file in Directory.EnumerateFiles(dir, "*.json"))
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                string json = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    continue;
                }

                TransactionRecord? record = JsonSerializer.Deserialize<TransactionRecord>(json, JsonOptions);
                if (record is not null)
                {
                    results.Add(record);
                }
            }
            catch (JsonException)
            {
                // A half-written/corrupt record is skipped rather than failing the whole scan -
                // an orphan-recovery pass over every other (healthy) record still proceeds.
            }
            catch (IOException)
            {
                // A transient lock/read failure on one record is skipped, not fatal.
            }
        }

        return results;
    }

    /// <summary>
    /// GetOrAdd can run the factory more than once under contention, but only one semaphore is
    /// stored, and every caller gets that stored instance.
    /// </summary>
    private SemaphoreSlim LockFor(string transactionId) => _locks.GetOrAdd(transactionId, _ => new SemaphoreSlim(1, 1));

    private string PathFor(string transactionId)
    {
        string transactionsDir = Path.Combine(_appPaths.RestorePointDirectory, "transactions");
        return Path.Combine(transactionsDir, SanitizeFileName(transactionId) + ".json");
    }

    private static string SanitizeFileName(string id)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Replaces each character that is invalid in a file name with '_' and keeps the length
        // unchanged. For example, id "a/b" becomes "a_b", so the record is stored as "a_b.json".
        return string.Create(id.Length, id, (span, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                span[i] = Array.IndexOf(invalid, source[i]) >= 0 ? '_' : source[i];
            }
        });
    }
}
