/*
 * Keeps the single previous snapshot that the diff compares against, as compact JSON in a fixed
 * file under the data directory. Load and Save lock one per-instance gate, so calls through the
 * same store never interleave. Failures in either are logged and swallowed: Load returns null and
 * Save simply returns.
 */
using System;
using System.IO;
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Persistence for the one-step machine-state baseline at upkeep/machine-state.json under the data directory.
/// Load tolerates a missing or mangled file as "first run" (null) rather than throwing; Save
/// writes through a temp file so an interrupted write can never truncate it.
/// </summary>
public sealed class MachineStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _path;
    private readonly ILog _log;
    /// <summary>
    /// The gate only serializes calls on this instance, not on other stores that point at the same
    /// file.
    /// </summary>
    private readonly object _gate = new();

    public MachineStateStore(IAppPaths paths, ILog log)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.DataDirectory, "upkeep", "machine-state.json");
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public MachineStateSnapshot Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var loaded = JsonSerializer.Deserialize<MachineStateSnapshot>(File.ReadAllText(_path), JsonOptions);
                if (loaded == null) return null;
                // Missing members are filled in so callers get empty lists and a build with no
                // number, which the diff treats as unknown.
                return loaded with
                {
                    Windows = loaded.Windows ?? new WindowsBuild(null, null, null),
                    Gpus = loaded.Gpus ?? Array.Empty<GpuDriverState>(),
                    Games = loaded.Games ?? Array.Empty<GameVersionState>(),
                };
            }
            catch (Exception ex)
            {
                // A parse or IO failure makes the next pass a first run, so that pass reports no
                // changes.
                TryLog($"[upkeep] machine state unreadable, treating as first run: {ex.Message}");
                return null;
            }
        }
    }

    public void Save(MachineStateSnapshot s)
    {
        if (s == null) return;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // The temp file has a unique name next to the target, and Move with overwrite
                // replaces the target in one step, so an interrupted write leaves the old file
                // intact.
                var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, JsonSerializer.Serialize(s, JsonOptions));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex)
            {
                TryLog($"[upkeep] machine state save failed: {ex.Message}");
            }
        }
    }

    private void TryLog(string message)
    {
        // A failing logger must not turn a handled load or save failure into an exception.
        try { _log.Line(message); } catch { }
    }
}
