using DravoLix.Core.Platform;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
/// Polls the process list while started. A watched exe that appears raises GameDetected and,
/// once its process is gone, GameExited. While no watched game runs, discovery may recognise
/// another running game: that one raises DiscoveredGameDetected and, when its process is gone,
/// DiscoveredGameExited. Events are raised on the polling thread, outside the lock.
/// </summary>
public sealed class ProcessGameDetectionService : IGameDetectionService, IDisposable
{
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>Characters that cannot stand in a Windows file name.</summary>
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '|', '?', '*', '\0'];

    private readonly IProcessSnapshot _processes;
    private readonly ILog? _log;
    private readonly IGameDiscovery? _discovery;
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;

    private readonly object _gate = new();
    private HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _running = new(StringComparer.OrdinalIgnoreCase);
    private string? _discovered;
    private ITimer? _timer;
    private int _polling;   // 0/1 via Interlocked: a slow walk is not overlapped by the next tick

    public ProcessGameDetectionService(IProcessSnapshot? processes = null, ILog? log = null,
        IGameDiscovery? discovery = null, TimeProvider? time = null, TimeSpan? pollInterval = null)
    {
        _processes = processes ?? new Win32ProcessSnapshot();
        _log = log;
        _discovery = discovery;
        _time = time ?? TimeProvider.System;
        _interval = pollInterval ?? DefaultPollInterval;
    }

    public event Action<string>? GameDetected;
    public event Action<string>? GameExited;
    public event Action<string>? DiscoveredGameDetected;
    public event Action<string>? DiscoveredGameExited;

    /// <summary>
    /// The key every part of the game layer compares exes by: the file name only, with ".exe",
    /// lower case. Null for a blank name or one no file can carry.
    /// </summary>
    public static string? Normalize(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        var name = exe.Trim().Trim('"');
        var slash = name.LastIndexOfAny(['\\', '/']);
        if (slash >= 0) name = name[(slash + 1)..];
        name = name.Trim();
        if (name.Length == 0 || name.IndexOfAny(InvalidNameChars) >= 0 || name.Any(char.IsControl)) return null;
        // Process names come without the extension; files and profiles carry it.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        return name.Length > ".exe".Length ? name.ToLowerInvariant() : null;
    }

    public void SetWatchedExes(IEnumerable<string> exeNames)
    {
        var watched = (exeNames ?? [])
            .Select(Normalize)
            .Where(e => e is not null)
            .Select(e => e!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate) _watched = watched;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_timer is not null) return;
            _timer = _time.CreateTimer(_ => Poll(), null, TimeSpan.Zero, _interval);
        }
        _log?.Line("[games] detection started");
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
            _running.Clear();
            _discovered = null;
        }
        _log?.Line("[games] detection stopped");
    }

    /// <summary>One pass over the process list: exits first, then starts.</summary>
    internal void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            HashSet<string> present;
            try
            {
                present = _processes.Snapshot()
                    .Select(p => Normalize(p.ExeName))
                    .Where(e => e is not null)
                    .Select(e => e!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _log?.Line($"[games] process snapshot failed: {ex.GetType().Name}");
                return;
            }

            var started = new List<string>();
            var exited = new List<string>();
            string? discoveredExited = null;
            bool mayDiscover;
            lock (_gate)
            {
                // A detected game stays tracked until its process is gone, even if it left the
                // watch set meanwhile, so every detection is paired with an exit.
                foreach (var exe in _running.Where(e => !present.Contains(e)).ToList())
                {
                    _running.Remove(exe);
                    exited.Add(exe);
                }
                foreach (var exe in _watched.Where(present.Contains))
                    if (_running.Add(exe)) started.Add(exe);
                if (_discovered is not null && (!present.Contains(_discovered) || _running.Contains(_discovered)))
                {
                    discoveredExited = _discovered;
                    _discovered = null;
                }
                mayDiscover = _discovery is not null && _discovered is null && _running.Count == 0;
            }

            string? discoveredStarted = null;
            if (mayDiscover)
            {
                var key = Normalize(SafeDiscover()?.ExeName);
                if (key is not null && present.Contains(key))
                {
                    lock (_gate)
                    {
                        if (_discovered is null && !_watched.Contains(key)) discoveredStarted = _discovered = key;
                    }
                }
            }

            if (discoveredExited is not null) Raise(DiscoveredGameExited, discoveredExited);
            foreach (var exe in exited) Raise(GameExited, exe);
            foreach (var exe in started) Raise(GameDetected, exe);
            if (discoveredStarted is not null) Raise(DiscoveredGameDetected, discoveredStarted);
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    private DiscoveredGame? SafeDiscover()
    {
        try { return _discovery!.FindRunningGame(); }
        catch (Exception ex) { _log?.Line($"[games] discovery failed: {ex.GetType().Name}"); return null; }
    }

    private void Raise(Action<string>? handler, string exe)
    {
        if (handler is null) return;
        // Each subscriber is called on its own, so one that throws does not starve the others.
        foreach (var h in handler.GetInvocationList().Cast<Action<string>>())
        {
            try { h(exe); }
            catch (Exception ex) { _log?.Line($"[games] handler for {exe} threw: {ex.GetType().Name}"); }
        }
    }

    public void Dispose() => Stop();
}
