/*
 * Persists the watchdog policy as one compact JSON file in the app data directory. Saves are
 * serialised by a one-slot semaphore and are written to a uniquely named temp file, which is then
 * moved over the target, so the target is only ever replaced by a fully written file. Loads take
 * no lock and return null for a missing, unreadable or unparsable file alike. With
 * restrictToAdministrators set, the temp file goes through RestrictedFileAcl before it is moved
 * into place.
 */
using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Watchdog;

public sealed class FileWatchdogPolicyStore : IWatchdogPolicyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _path;
    private readonly bool _restrictToAdministrators;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileWatchdogPolicyStore(IAppPaths appPaths, bool restrictToAdministrators = false)
    {
        _path = Path.Combine(appPaths.DataDirectory, "watchdog-policy.json");
        _restrictToAdministrators = restrictToAdministrators;
    }

    public async Task<WatchdogPolicy?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<WatchdogPolicy>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveAsync(WatchdogPolicy policy, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // If cancellation fires while waiting, the wait throws before the gate is held, so the
        // finally below only runs for a slot that was actually acquired.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");

            var json = JsonSerializer.Serialize(policy, JsonOptions);
            await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);

            if (_restrictToAdministrators)
            {
                RestrictedFileAcl.Apply(tempPath);
            }

            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
