using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Timer;

/// <summary>
/// Sets the timer resolution a game's profile asks for (or the default) when a watched game
/// starts, and restores the Windows default when it exits. The timer twin of the stretch
/// controller: the same shared watch list, profile store and lock policy. Only one "applied"
/// flag is kept, so overlapping games share a single restore. Whether it is on is persisted by
/// its callers under <see cref="AutomationPreferenceKeys.TimerAutoModeEnabled"/>.
/// </summary>
public sealed class TimerAutoModeController : IDisposable
{
    /// <summary>Source key for the <see cref="GameWatchList"/> contribution and the profile's module key.</summary>
    public const string WatchListSourceKey = "timer";

    private readonly GameWatchList _games;
    private readonly IGameProfileStore _profileStore;
    private readonly TimerResolutionService _timer;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly double _defaultResolutionMs;
    private readonly IProfileLockPolicy? _profileLock;

    private readonly object _gate = new();
    private bool _enabled;
    private bool _appliedForActiveGame;

    /// <summary>Fires with the exe and the resolution in force when a game's timer was set.</summary>
    public event Action<string, double>? GameProfileApplied;

    public event Action<bool>? EnabledChanged;

    /// <param name="defaultResolutionMs">Applied to a detected game whose profile holds no timer value.</param>
    public TimerAutoModeController(
        GameWatchList games,
        IGameProfileStore profileStore,
        TimerResolutionService timer,
        ITelemetryService telemetry,
        ILog log,
        double defaultResolutionMs,
        IProfileLockPolicy? profileLockPolicy = null)
    {
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _defaultResolutionMs = defaultResolutionMs;
        _profileLock = profileLockPolicy;

        _games.Detection.GameDetected += OnGameDetected;
        _games.Detection.GameExited += OnGameExited;
    }

    public bool IsEnabled { get { lock (_gate) return _enabled; } }

    /// <summary>
    /// On: contributes the profiled exes to the watch list and asks for the watcher. Off: releases
    /// the watcher and, if a game's timer was set, restores the default.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_enabled == enabled) return;
            _enabled = enabled;
        }

        if (enabled)
        {
            RefreshWatchList();
            _games.RequestRunning(WatchListSourceKey);
        }
        else
        {
            _games.ReleaseRunning(WatchListSourceKey);
            bool wasApplied;
            lock (_gate) { wasApplied = _appliedForActiveGame; _appliedForActiveGame = false; }
            if (wasApplied) _timer.Restore();
        }

        EnabledChanged?.Invoke(enabled);
    }

    /// <summary>Recomputes this controller's watch-list contribution from the usable profiles.</summary>
    public void RefreshWatchList()
    {
        _games.Contribute(WatchListSourceKey, UsableProfiles().Select(p => p.ExeName));
    }

    private void OnGameDetected(string exeName)
    {
        if (!IsEnabled) return;

        var all = _profileStore.Load();
        var profile = all.FirstOrDefault(p => string.Equals(p.ExeName, exeName, StringComparison.OrdinalIgnoreCase));
        if (profile is not null && _profileLock is not null && _profileLock.IsLocked(profile, all))
        {
            _log.Line($"[timer] Auto Mode: '{exeName}' profile is locked - leaving the timer unchanged");
            return;
        }

        var hasProfile = false;
        var target = _defaultResolutionMs;
        if (profile is not null &&
            profile.ModuleSettings.TryGetValue(WatchListSourceKey, out var blob) &&
            TimerModuleSettingsCodec.TryParse(blob, out var ms))
        {
            target = ms;
            hasProfile = true;
        }

        _telemetry.Track("timer_game_detected", new { has_profile = hasProfile });

        var result = _timer.Apply(target);
        if (!result.Success)
        {
            _log.Line($"[timer] Auto Mode: setting {target} ms for '{exeName}' failed");
            return;
        }

        lock (_gate) _appliedForActiveGame = true;
        _log.Line($"[timer] Auto Mode: {result.ActualMs:F3} ms for {exeName} profile={hasProfile}");
        GameProfileApplied?.Invoke(exeName, result.ActualMs);
    }

    private void OnGameExited(string exeName)
    {
        bool wasApplied;
        lock (_gate) { wasApplied = _appliedForActiveGame; _appliedForActiveGame = false; }
        if (!wasApplied) return;
        _timer.Restore();
        _log.Line($"[timer] Auto Mode: '{exeName}' exited - default restored");
    }

    private IReadOnlyList<GameProfile> UsableProfiles()
    {
        var all = _profileStore.Load();
        return _profileLock is null ? all : _profileLock.Usable(all);
    }

    public void Dispose()
    {
        _games.Detection.GameDetected -= OnGameDetected;
        _games.Detection.GameExited -= OnGameExited;
    }
}
