/*
 * Keeps one JSON snapshot file per tweak id in a "state" folder under the restore point directory,
 * holding whatever pre-apply state a tweak chose to record. Save, Load and Clear resolve the same
 * sanitized path and wait on the same per-id semaphore, so operations on one tweak run one at a
 * time while different tweaks do not block each other. A save writes a unique temp file and moves
 * it over the target. A clear deletes the file, after which Load returns null again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Durable single-file-per-tweak-id store for <see cref="TweakStateSnapshot"/>:
/// <c>[restore point directory]\state\[tweak-id].json</c>.
///
/// Writes are atomic (temp -> File.Move over) and guarded by a per-id lock.
/// </summary>
public sealed class FileTweakStateStore : ITweakStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Semaphores are added on first use of an id and never removed, so this map grows by one entry
    /// per distinct tweak id seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public FileTweakStateStore(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    public async Task SaveAsync(TweakStateSnapshot snapshot, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        string path = PathFor(snapshot.TweakId);
        SemaphoreSlim gate = LockFor(snapshot.TweakId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // The unique suffix keeps overlapping or abandoned saves from sharing a temp file.
            string tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            string json = JsonSerializer.Serialize(snapshot, JsonOptions);
            await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
            // With overwrite true, any existing snapshot is replaced. Callers that must keep the
            // first snapshot check LoadAsync before saving, as ServiceTweakBase.ApplyAsync does.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<TweakStateSnapshot?> LoadAsync(string tweakId, CancellationToken ct = default)
    {
        string path = PathFor(tweakId);
        SemaphoreSlim gate = LockFor(tweakId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // An empty or whitespace-only file is reported the same way as a missing one: there is
            // no snapshot.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Malformed JSON is not caught here and reaches the caller as a JsonException.
            return JsonSerializer.Deserialize<TweakStateSnapshot>(json, JsonOptions);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ClearAsync(string tweakId, CancellationToken ct = default)
    {
        string path = PathFor(tweakId);
        SemaphoreSlim gate = LockFor(tweakId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing an id with no file does nothing, so a clear can be repeated without
            // failing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private SemaphoreSlim LockFor(string tweakId) => _locks.GetOrAdd(tweakId, _ => new SemaphoreSlim(1, 1));

    private string PathFor(string tweakId)
    {
        // Tweak ids are in practice letters/digits/dots (e.g. "priority.control",
        // "service.sysmain.manual"), which are already path-safe - but sanitize defensively in
        // case a future id carries something unsafe, rather than trusting every caller forever.
        string stateDir = Path.Combine(_appPaths.RestorePointDirectory, "state");
        return Path.Combine(stateDir, SanitizeFileName(tweakId) + ".json");
    }

    private static string SanitizeFileName(string id)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Replaces each invalid file name character with '_' and keeps the length. For example,
        // "a/b" is stored as "a_b.json".
        return string.Create(id.Length, id, (span, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                span[i] = Array.IndexOf(invalid, source[i]) >= 0 ? '_' : source[i];
            }
        });
    }
}
