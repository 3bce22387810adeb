using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;

namespace DravoLix.Core.GameLayer;

public sealed class GameCatalog : IGameCatalog
{
    /// <summary>How often the console-scan behind the library list is redone. A game installed while the app is running shows up within this, with no restart and nothing asked of the user.</summary>
    public static readonly TimeSpan ScanTtl = TimeSpan.FromMinutes(5);

    private readonly IInstalledGameSource _installed;
    private readonly IGameSessionHistoryStore _history;
    private readonly IGameProfileStore _profiles;
    private readonly IRunningProcessProbe _processes;
    private readonly ILog? _log;
    private readonly TimeProvider _time;
    private readonly IGameIgnoreList? _ignored;

    private readonly object _gate = new();
    private IReadOnlyList<InstalledGame> _scan = [];
    private DateTimeOffset _scannedAt = DateTimeOffset.MinValue;
    private int _scanning;   // 0/1 via Interlocked — the poller and a manual Refresh don't stack their disk walks

    /// <summary>
    /// Only installed, history and profiles are required; a null probe falls back to the Win32 one,
    /// a null clock to the system clock, and a null ignore list means nothing is filtered by the
    /// user.
    /// </summary>
    public GameCatalog(IInstalledGameSource installed, IGameSessionHistoryStore history,
        IGameProfileStore profiles, IRunningProcessProbe? processes = null, ILog? log = null, TimeProvider? time = null,
        IGameIgnoreList? ignored = null)
    {
        _ignored = ignored;
        _installed = installed ?? throw new ArgumentNullException(nameof(installed));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _processes = processes ?? Win32RunningProcessProbe.Instance;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Fires (on the scanning thread) when a background refresh actually changed the list. Only then — the common
    /// case is an unchanged console, and rebuilding the popup's rows on every poll would cost more than the scan.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Returns the cached scan at once and may start a background rescan; the list is rebuilt from
    /// every source on each call, so running and last-played flags are current even when the scan
    /// is old.
    /// </summary>
    public IReadOnlyList<CatalogGame> GetGames()
    {
        MaybeRefreshInBackground();
        IReadOnlyList<InstalledGame> scan;
        lock (_gate) scan = _scan;

        var running = SafeRunning();
        var lastPlayed = LastPlayedByExe();
        var profileExes = SafeProfileExes();

        // One entry per exe, and a real console game is never downgraded to Known.
        var byExe = new Dictionary<string, CatalogGame>(StringComparer.OrdinalIgnoreCase);
        // First writer wins: the order of the loops below sets priority, so a console entry keeps
        // its launcher name and path over a later known or seen entry.
        void Merge(string exe, string name, string? knownId, GameSourceKind source, string? path)
        {
            var key = Normalize(exe);
            // A null key (unusable exe name) and any exe on the user's ignore list are dropped
            // here, for every source alike.
            if (key == null || byExe.ContainsKey(key) || (_ignored?.IsIgnored(key) ?? false)) return;
            byExe[key] = new CatalogGame(key, name, knownId, source, path,
                lastPlayed.TryGetValue(key, out var at) ? at : null, running.Contains(key), profileExes.Contains(key));
        }

        // Console entries with no exe cannot be keyed by exe and are left out.
        foreach (var g in scan.Where(g => g.ExePath != null))
        {
            var exe = Path.GetFileName(g.ExePath!);
            var known = KnownGames.FindByExe(exe);
            // The launcher's name wins over the known-game one.
            Merge(exe, g.DisplayName, known?.Id, g.Source, g.ExePath);
        }
        foreach (var known in KnownGames.All)                       // every known title is listed, installed or not
            foreach (var exe in known.ExeNames)
                Merge(exe, known.DisplayName, known.Id, GameSourceKind.Known, null);
        // Seen entries get a name built by Tidy, e.g. "my-game_x.exe" shows as "My Game X".
        foreach (var exe in lastPlayed.Keys.Concat(profileExes))    // history / console profiles with no install to show
            Merge(exe, Tidy(exe), null, GameSourceKind.SeenPlaying, null);

        // Running games first, then most recently played; never-played games sort as MinValue,
        // after every played one, then by name.
        return byExe.Values
            .OrderByDescending(g => g.IsRunning)
            .ThenByDescending(g => g.LastPlayedUtc ?? DateTimeOffset.MinValue)
            .ThenBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds the full merged list to look up one exe, so it may also trigger a background rescan.
    /// </summary>
    public CatalogGame? Find(string exeName)
    {
        var key = Normalize(exeName);
        return key is null ? null : GetGames().FirstOrDefault(g => g.ExeName.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    public string DisplayNameFor(string exeName)
    {
        var key = Normalize(exeName);
        // Empty for an unusable name; otherwise the catalog's name, or the tidied exe name when
        // the catalog has no entry.
        return key is null ? string.Empty : Find(key)?.DisplayName ?? Tidy(key);
    }

    /// <summary>Walks the console libraries now, and raises <see cref="Changed"/> if the result differs.</summary>
    public void Refresh()
    {
        // A second caller while a walk is in progress returns at once instead of waiting, and
        // raises no event.
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try
        {
            var games = _installed.GetInstalledGames();   // the expensive walk: outside the lock, at most once at a time
            bool changed;
            lock (_gate)
            {
                // Only a list that actually changed counts — an unchanged console re-scans to the same list every five minutes.
                changed = !_scan.Select(g => g.DisplayName + "|" + g.ExePath)
                                .SequenceEqual(games.Select(g => g.DisplayName + "|" + g.ExePath));
                _scan = games;
                _scannedAt = _time.GetUtcNow();
            }
            // A throwing subscriber is logged, not rethrown, so it can't mark the scan itself as
            // failed.
            if (changed) try { Changed?.Invoke(); } catch (Exception ex) { _log?.Line($"[catalog] Changed handler threw: {ex.GetType().Name}"); }
        }
        catch (Exception ex) { _log?.Line($"[catalog] scan failed: {ex.GetType().Name}"); }
        finally { Interlocked.Exchange(ref _scanning, 0); }
    }

    private void MaybeRefreshInBackground()
    {
        bool stale;
        // The timestamp is moved forward under the lock before the task starts, so callers
        // arriving during a slow walk don't queue further refreshes.
        lock (_gate) { stale = _time.GetUtcNow() - _scannedAt >= ScanTtl; if (stale) _scannedAt = _time.GetUtcNow(); }
        if (stale) Task.Run(Refresh);   // fire and forget: the caller gets the last-known list now, fresh by the time it reopens
    }

    // ---------------------------------------------------------------- sources

    private HashSet<string> SafeRunning()
    {
        try { return new HashSet<string>(_processes.GetRunningExeNames(), StringComparer.OrdinalIgnoreCase); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>When this game was last *run* through this app, by exe.</summary>
    private Dictionary<string, DateTimeOffset> LastPlayedByExe()
    {
        var map = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var r in _history.Load())
            {
                var key = Normalize(r.ExeName);
                // Several sessions of one exe keep the latest end time.
                if (key != null && (!map.TryGetValue(key, out var at) || r.EndedUtc > at)) map[key] = r.EndedUtc;
            }
        }
        catch { /* history unreadable */ }
        return map;
    }

    private HashSet<string> SafeProfileExes()
    {
        try { return _profiles.Load().Select(p => Normalize(p.ExeName)).Where(e => e != null).Select(e => e!).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    private static string? Normalize(string? exe) => ProcessGameDetectionService.Normalize(exe);

    /// <summary>"my-game_x.exe" → "My Game X": a readable name built from the exe name alone.</summary>
    public static string Tidy(string exeName)
    {
        // A name with no stem (null, empty, or just an extension) is returned as given, null as
        // empty.
        var stem = Path.GetFileNameWithoutExtension(exeName ?? string.Empty);
        if (stem.Length == 0) return exeName ?? string.Empty;
        var words = stem.Split(['-', '_', ' ', '.'], StringSplitOptions.RemoveEmptyEntries);
        // Only the first letter of each word is raised; the rest keeps its case.
        return string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }
}

/// <summary>A recognised title that is actually running right now.</summary>
public sealed record DiscoveredGame(string ExeName, string DisplayName, string? KnownId, GameDiscoverySource Source);
