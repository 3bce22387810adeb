/*
 * Collects the Windows build, GPU driver states and recent game versions into a snapshot, saves it
 * through MachineStateStore, and diffs it against the previous snapshot to report machine changes.
 * Runs are serialized by a semaphore and moved to the thread pool. A probe that throws or returns
 * empty keeps the last known value, so a failed read is not reported as a change. The first
 * snapshot ever taken is recorded and reports no changes.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Upkeep;

public sealed record WindowsBuild(string? CurrentBuild, int? Ubr, string? DisplayVersion)
{
    /// <summary>e.g. <c>26200.8580</c>; just the build when the UBR is unknown, null when the build is.</summary>
    public string? Full => string.IsNullOrWhiteSpace(CurrentBuild) ? null : Ubr is { } u ? $"{CurrentBuild}.{u}" : CurrentBuild;
}

public sealed record GpuDriverState(string? Vendor, string? Model, string? RawVersion, string? NativeVersion);

public sealed class MachineChangeDetector
{
    private readonly IWindowsBuildReader _windows;
    private readonly IGpuDriverReader _gpus;
    private readonly IGameVersionReader _games;
    private readonly IGameCatalog _catalog;
    private readonly MachineStateStore _store;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    /// <summary>
    /// Allows one detection at a time, and concurrent callers wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>
    /// Volatile so Current, read from other threads, sees the latest snapshot written by Detect.
    /// </summary>
    private volatile MachineStateSnapshot? _current;

    public MachineChangeDetector(
        IWindowsBuildReader windows,
        IGpuDriverReader gpus,
        IGameVersionReader games,
        IGameCatalog catalog,
        MachineStateStore store,
        ILog log,
        TimeProvider? time = null)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _gpus = gpus ?? throw new ArgumentNullException(nameof(gpus));
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The snapshot this process most recently detected, if any.</summary>
    public MachineStateSnapshot? Current => _current;

    public async Task<IReadOnlyList<MachineChange>> DetectAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation while waiting returns an empty list instead of throwing. The gate was
            // not taken, so nothing is released.
            await _runGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog("[upkeep] detect skipped: " + ex.Message);
            return Array.Empty<MachineChange>();
        }
        try
        {
            // Once started, a run ignores the caller's token. Its blocking file and registry reads
            // happen off the caller's thread.
            return await Task.Run(Detect, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog("[upkeep] detect failed: " + ex.Message);
            return Array.Empty<MachineChange>();
        }
        finally
        {
            _runGate.Release();
        }
    }

    private IReadOnlyList<MachineChange> Detect()
    {
        // Last known state: the stored snapshot, else the one this process detected.
        var previous = _store.Load() ?? _current;
        var now = _time.GetUtcNow();

        // Each probe degrades on its own: a throwing build read still leaves the rest of the
        // snapshot reading the same way it did last time (no change), never "everything changed".
        var build = previous?.Windows ?? new WindowsBuild(null, null, null);
        try { build = _windows.Read() ?? build; }
        catch (Exception ex) { TryLog("[upkeep] windows build read failed, keeping last: " + ex.Message); }

        var gpus = previous?.Gpus ?? Array.Empty<GpuDriverState>();
        try { gpus = _gpus.Read() ?? gpus; }
        catch (Exception ex) { TryLog("[upkeep] gpu driver read failed, keeping last: " + ex.Message); }

        var versions = previous?.Games ?? Array.Empty<GameVersionState>();
        try
        {
            var catalogGames = _catalog.GetGames() ?? Array.Empty<CatalogGame>();
            versions = _games.Read(catalogGames, now) ?? versions;
        }
        catch (Exception ex) { TryLog("[upkeep] game version read failed, keeping last: " + ex.Message); }

        // A probe that came back empty is not a change this machine made: fall back to the last
        // known value wherever there is one.
        if (previous is not null)
        {
            // If the new read lacks the build or the UBR while the previous snapshot had both, the
            // whole previous build is kept, so a partial read never produces a build change.
            if ((string.IsNullOrWhiteSpace(build.CurrentBuild) || build.Ubr is null) &&
                previous.Windows is { CurrentBuild: { Length: > 0 } } w &&
                w.Ubr is not null)
            {
                build = previous.Windows;
            }
            if (gpus.Count == 0 && previous.Gpus is { Count: > 0 } pg)
            {
                gpus = previous.Gpus;
            }
            // A game whose new version is blank takes the previous entry with the same exe name
            // (case-insensitive), if that entry had a version. Null entries are dropped.
            if (previous.Games is { Count: > 0 })
            {
                versions = versions
                    .Select(g =>
                    {
                        if (g is null || !string.IsNullOrWhiteSpace(g.Version)) return g;
                        var last = previous.Games.FirstOrDefault(p =>
                            p is not null && string.Equals(p.ExeName, g.ExeName, StringComparison.OrdinalIgnoreCase));
                        return last is null || string.IsNullOrWhiteSpace(last.Version) ? g : last;
                    })
                    .Where(g => g is not null)
                    .Select(g => g!)
                    .ToList();
            }
        }

        // Copying the lists detaches the snapshot from the probe results.
        var current = new MachineStateSnapshot(now, build, gpus.ToList(), versions.ToList());
        _current = current;
        // Saved before diffing, so the next run compares against this snapshot even on the first
        // run.
        _store.Save(current);

        if (previous is null)
        {
            TryLog("[upkeep] first machine snapshot recorded");
            return Array.Empty<MachineChange>();
        }

        var changes = MachineStateDiff.Diff(previous, current);
        if (changes.Count > 0)
        {
            TryLog($"[upkeep] {changes.Count} machine change(s): {string.Join(", ", changes.Select(c => c.Kind))}");
        }
        return changes;
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); }
        catch { /* logging must never fail the detector */ }
    }
}
