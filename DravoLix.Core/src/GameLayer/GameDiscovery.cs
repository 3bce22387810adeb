using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Platform;

namespace DravoLix.Core.GameLayer;

/// <summary>A snapshot of one process: enough to decide whether it is a game.</summary>
public sealed record RunningProcessInfo(int Pid, string ExeName, string? Path, long WorkingSetBytes);

public sealed class GameDiscovery : IGameDiscovery
{
    /// <summary>How long one process scan stays valid. The library list underneath is cached far longer.</summary>
    public const int ScanCacheSeconds = 10;

    /// <summary>
    /// Fragments that mark an auxiliary process. Matched anywhere in the exe name, on top of the exact
    /// denylist below — Electron apps (Discord etc.) spin up endless helper copies of themselves that no
    /// fixed list can keep up with.
    /// </summary>
    private static readonly string[] IgnoredNameFragments =
    [
        "crashhandler", "crashreport", "crashpad",     // crash reporters
        "webhelper", "easyanticheat", "beservice", "battleye",  // per-game anti-cheat / web-view sidecars
        "unins", "vcredist", "dxsetup", "dotnet", "redist", "setup", "installer", "updater",
        "cefsharp", "eossdk"
    ];

    /// <summary>
    /// Processes that are never a game even when they are fullscreen or library-backed (shell, launchers, overlays).
    /// The user's own "not a game" list is consulted too, at the same two seams: a memory guess must not beat
    /// an explicit "not a game" the user set.
    /// </summary>
    private static readonly HashSet<string> IgnoredExes = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "dwm.exe", "searchhost.exe", "startmenuexperiencehost.exe", "shellexperiencehost.exe",
        "lockapp.exe", "logonui.exe", "applicationframehost.exe", "textinputhost.exe", "taskmgr.exe",
        "steam.exe", "steamwebhelper.exe", "epicgameslauncher.exe", "galaxyclient.exe",
        "ubisoftconnect.exe", "upc.exe", "ealauncher.exe", "eadesktop.exe", "battle.net.exe",
        "xboxpcapp.exe", "gamingservices.exe"
    };

    private readonly IProcessSnapshot _processes;
    private readonly IFullscreenProbe _fullscreen;
    private readonly IGameLibraryLocator _library;
    private readonly ILog? _log;
    private readonly TimeProvider _time;
    private readonly string _ownExe;
    private readonly IGameIgnoreList? _ignored;
    private DiscoveredGame? _scanResult;

    private readonly object _gate = new();
    private DateTimeOffset _scannedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _rootsAt = DateTimeOffset.MinValue;
    private IReadOnlyList<string> _roots = [];

    public GameDiscovery(IProcessSnapshot processes, IFullscreenProbe fullscreen, IGameLibraryLocator library,
                         ILog? log = null, TimeProvider? time = null, string? ownExeName = null,
                         IGameIgnoreList? ignored = null)
    {
        _ignored = ignored;
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _fullscreen = fullscreen ?? throw new ArgumentNullException(nameof(fullscreen));
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _log = log;
        _time = time ?? TimeProvider.System;
        // Own exe is normalized once so the comparison in IsIgnored matches; with no name it stays
        // empty, and empty exes are already ignored.
        _ownExe = ownExeName is null ? string.Empty : Normalize(ownExeName);
    }

    public DiscoveredGame? FindRunningGame()
    {
        // A game holds fullscreen — catches anything, including unpackaged builds with no identifiable parent folder.
        try
        {
            // Fullscreen is checked on every call and bypasses the scan cache, so a newly
            // fullscreen game is reported immediately.
            var fg = _fullscreen.ForegroundFullscreenExe();
            if (fg is not null)
            {
                var exe = Normalize(fg);
                if (!IsIgnored(exe))
                    return Describe(exe, KnownGames.FindByExe(exe) is not null ? GameDiscoverySource.Known : GameDiscoverySource.Fullscreen);
            }

            return Scan();   // otherwise the (briefly cached) process scan
        }
        catch (Exception ex)
        {
            _log?.Line($"[gamelayer] discovery failed: {ex.GetType().Name}");
            return null;
        }
    }

    // ------------------------------------------------------------- detection

    private DiscoveredGame? Scan()
    {
        // Short cache: the poller and the "game detected" toast don't each pay for a full process walk and roots walk.
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // A cached null is returned too, so a recent miss isn't repeated within ten seconds.
            if (now - _scannedAt < TimeSpan.FromSeconds(ScanCacheSeconds)) return _scanResult;   // cached too — see below
        }

        var processes = _processes.Snapshot();

        string? found = null;
        GameDiscoverySource foundSource = GameDiscoverySource.Library;
        // KnownGames order decides which title wins when several known games run together; a known
        // exe is not checked against the ignore lists here.
        foreach (var known in KnownGames.All)   // explicit recognition wins over the library heuristic
        {
            var hit = processes.FirstOrDefault(p => known.ExeNames.Any(e => e.Equals(p.ExeName, StringComparison.OrdinalIgnoreCase)));
            if (hit is not null) { found = Normalize(hit.ExeName); foundSource = GameDiscoverySource.Known; break; }
        }

        // The result is cached whether or not anything was found, so a miss doesn't redo the roots walk on every visit.
        DiscoveredGame? result = found is null ? null : Describe(found, foundSource);
        if (result is null)
        {
            var roots = LibraryRoots(now);   // genuinely empty when the machine has no libraries — then the heuristic has nothing to say
            if (roots.Count > 0)
            {
                // Among non-ignored processes under a library root, the one with the largest
                // working set is taken as the game.
                var hit = processes
                    .Where(p => p.Path is not null)
                    .Where(p => !IsIgnored(Normalize(p.ExeName)))
                    .Where(p => IsUnderAny(p.Path!, roots))
                    .OrderByDescending(p => p.WorkingSetBytes)
                    .FirstOrDefault();
                if (hit is not null) result = Describe(Normalize(hit.ExeName), GameDiscoverySource.Library);
            }
        }

        lock (_gate) { _scannedAt = now; _scanResult = result; }
        return result;
    }

    private IReadOnlyList<string> LibraryRoots(DateTimeOffset now)
    {
        // Library roots are cached for two minutes, longer than the process scan.
        lock (_gate) { if (now - _rootsAt < TimeSpan.FromMinutes(2)) return _roots; }
        var roots = _library.GetLibraryRoots();
        lock (_gate) { _rootsAt = now; _roots = roots; }
        return roots;
    }

    /// <summary>True if <paramref name="path"/> sits under one of the library roots.</summary>
    public static bool IsUnderAny(string path, IReadOnlyList<string> roots)
    {
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            // The trailing separator stops "D:\Games" from matching "D:\GamesOld\x.exe"; paths are
            // compared with a backslash only.
            var r = root.TrimEnd('\\', '/') + "\\";
            if (path.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Ignored: empty names, this app, the fixed denylist, helper fragments, and the user's list.
    /// </summary>
    private bool IsIgnored(string exe) => exe.Length == 0
        || exe.Equals(_ownExe, StringComparison.OrdinalIgnoreCase)
        || IgnoredExes.Contains(exe) || IsHelperName(exe)
        || (_ignored?.IsIgnored(exe) ?? false);   // the user's own "not a game" entries

    /// <summary>True for auxiliary/helper processes that merely live under a game's library folder.</summary>
    public static bool IsHelperName(string exe) =>
        IgnoredNameFragments.Any(f => exe.Contains(f, StringComparison.OrdinalIgnoreCase));

    private static DiscoveredGame Describe(string exe, GameDiscoverySource source)
    {
        var known = KnownGames.FindByExe(exe);
        // Unknown exes are named by their stem, e.g. "foo.exe" becomes "foo".
        return new DiscoveredGame(exe, known?.DisplayName ?? Path.GetFileNameWithoutExtension(exe), known?.Id, source);
    }

    private static string Normalize(string exe) => ProcessGameDetectionService.Normalize(exe) ?? string.Empty;
}
