/*
 * Watches for profiled game executables and, while Auto Mode is on, switches the primary display
 * to the profile's stretch resolution, applies full-panel scaling, and reverts to native when the
 * game exits. SetEnabled adds or removes this module's exe names on the shared GameWatchList;
 * detection events arrive through its Detection source, subscribed in the constructor and detached
 * in Dispose. _gate guards _enabled, _appliedForActiveGame and the default resolution, while
 * display, scaling and telemetry calls run outside the lock. _appliedForActiveGame is a single
 * flag, so one switched game is tracked at a time, and it alone decides whether an exit or disable
 * reverts.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

public sealed class StretchAutoModeController : IDisposable
{
    /// <summary>Source key for the <see cref="GameWatchList"/> contribution.</summary>
    public const string WatchListSourceKey = "stretch";

    private readonly GameWatchList _games;
    private readonly IGameProfileStore _profileStore;
    /// <summary>
    /// Optional; when null, every stored profile counts as usable.
    /// </summary>
    private readonly IProfileLockPolicy _profileLock;
    /// <summary>
    /// Optional; when it returns false, detection leaves the display alone and the next game exit
    /// turns Auto Mode off.
    /// </summary>
    private readonly Func<bool> _mayAutoSwitch;
    private readonly DisplayService _display;
    private readonly ScalingService _scaling;
    private readonly NvScalingService _nvScaling;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;

    private readonly object _gate = new();
    private bool _enabled;
    private bool _appliedForActiveGame;
    private (int w, int h)? _defaultResolution;

    /// <summary>Fires when the auto-watcher switches to a game's profile.</summary>
    public event Action<string, int, int, int>? GameProfileApplied;

    public StretchAutoModeController(
        GameWatchList games,
        IGameProfileStore profileStore,
        DisplayService display,
        ScalingService scaling,
        NvScalingService nvScaling,
        ITelemetryService telemetry,
        ILog log,
        IProfileLockPolicy? profileLockPolicy = null,
        Func<bool>? isResolutionEnabled = null)
    {
        _games = games;
        _profileStore = profileStore;
        _display = display;
        _scaling = scaling;
        _nvScaling = nvScaling;
        _telemetry = telemetry;
        _log = log;
        _profileLock = profileLockPolicy;
        _mayAutoSwitch = isResolutionEnabled;

        _games.Detection.GameDetected += OnGameDetected;
        _games.Detection.GameExited += OnGameExited;
        // The watcher is not running until SetEnabled(true) contributes the profiled names.
    }

    public event Action<bool>? EnabledChanged;

    public bool IsEnabled { get { lock (_gate) return _enabled; } }

    /// <summary>Global default resolution for profiles with no per-game entry; null = ignore.</summary>
    public (int w, int h)? DefaultResolution
    {
        get { lock (_gate) return _defaultResolution; }
        set { lock (_gate) _defaultResolution = value; }
    }

    /// <summary>
    /// Turns Auto Mode on or off. On → contributes every exe in the profile store to
    /// <see cref="GameWatchList"/> (which starts the watcher when needed). Off → releases that
    /// contribution and, if Auto Mode had switched the display for a running game, restores the
    /// native mode.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            // A repeated call with the same value returns before touching the watch list or
            // raising EnabledChanged.
            if (_enabled == enabled) return;
            _enabled = enabled;
        }

        if (enabled)
        {
            // Names are contributed before the running request, so the list already holds the
            // current profiles when it is asked to run.
            RefreshWatchList();
            _games.RequestRunning(WatchListSourceKey);
        }
        else
        {
            _games.ReleaseRunning(WatchListSourceKey);
            bool wasApplied;
            // The flag is read and cleared in one locked step, so a disable racing with a game
            // exit reverts at most once.
            lock (_gate) { wasApplied = _appliedForActiveGame; _appliedForActiveGame = false; }
            if (wasApplied) _display.RevertToNative();
        }

        // Raised outside the lock, including when OnGameExited turns Auto Mode off.
        EnabledChanged?.Invoke(enabled);
    }

    /// <summary>
    /// Recomputes this module's contribution to the shared watch list from the profile store
    /// (on enable and after any save).
    /// </summary>
    public void RefreshWatchList()
    {
        // Names come from the profiles left after the lock policy filters them, so locked profiles
        // are not watched.
        var names = UsableProfiles().Select(p => p.ExeName);
        _games.Contribute(WatchListSourceKey, names);
    }

    private void OnGameDetected(string exeName)
    {
        if (!IsEnabled) return;
        // Checked on each detection; a false result skips the switch but keeps Auto Mode enabled
        // until the game exits.
        if (_mayAutoSwitch is not null && !_mayAutoSwitch())
        {
            _log.Line("[stretch] Auto Mode: not switching - Pro preview ended");
            return;
        }

        // Exe names match case-insensitively, and the first usable profile wins when several share
        // a name.
        var profile = UsableProfiles()
            .FirstOrDefault(p => string.Equals(p.ExeName, exeName, StringComparison.OrdinalIgnoreCase));

        var hasProfile = false;
        // The global default is the starting target, and a profile overrides it only when its
        // stretch blob parses. Example: no profile and DefaultResolution (1280, 960) still
        // switches to 1280x960, with has_profile false.
        var target = DefaultResolution;
        if (profile is not null &&
            profile.ModuleSettings.TryGetValue(WatchListSourceKey, out var blob) &&
            StretchModuleSettingsCodec.TryParse(blob, out var pw, out var ph))
        {
            target = (pw, ph);
            hasProfile = true;
        }

        _telemetry.Track("stretch_game_detected",
            new { profile = StretchGamePresets.SafeExeForTelemetry(exeName), has_profile = hasProfile });

        if (target is null)
        {
            _log.Line($"[stretch] Auto Mode: '{exeName}' detected but has no profile entry " +
                      "or default resolution — leaving resolution unchanged");
            return;
        }

        // Among modes of exactly the target size, 32 bpp comes first, then the native refresh
        // rate, then the highest rate. Example: 60 and 144 Hz modes with native 144 Hz pick 144;
        // with native 165 Hz neither matches, and 144 still wins as highest.
        var candidate = _display.SupportedModes
            .Where(m => m.Width == target.Value.w && m.Height == target.Value.h)
            .OrderByDescending(m => m.BitsPerPel == 32)
            .ThenByDescending(m => m.Frequency == _display.NativeMode.Frequency)
            .ThenByDescending(m => m.Frequency)
            .Cast<RawDisplayMode?>()
            .FirstOrDefault();
        if (candidate is not { } mode)
        {
            _log.Line($"[stretch] Auto Mode: {target.Value.w}x{target.Value.h} is not available on this display.");
            return;
        }

        var current = _display.CaptureCurrentMode(_display.PrimaryDeviceName);
        // When the display already has this size, nothing is applied and the flag stays unset, so
        // this game's exit will not revert.
        if (mode.SameResolution(current)) return;

        var apply = _display.Apply(mode);
        if (!apply.Success)
        {
            _log.Line($"[stretch] Auto Mode: apply {target.Value.w}x{target.Value.h} failed: {apply.Message}");
            return;
        }

        // NVAPI scaling is tried first; the registry path runs only when NVAPI is unavailable or
        // fails, and its result is not checked, so a scaling failure does not undo the mode
        // switch.
        if (!_nvScaling.Available || !_nvScaling.ApplyFullPanelScaling(out var scalingDetail))
            _scaling.TrySetFullPanelScaling(out scalingDetail);

        // Set only after a successful apply; this flag is what makes a later exit or disable
        // revert to native.
        lock (_gate) _appliedForActiveGame = true;
        _log.Line($"[stretch] Auto Mode: applied {mode.ResolutionLabel()} for {exeName} profile={hasProfile}");
        _telemetry.Track("stretch_applied",
            new { width = mode.Width, height = mode.Height, refresh = mode.Frequency, preset = false, profile = true });

        GameProfileApplied?.Invoke(exeName, mode.Width, mode.Height, mode.Frequency);
    }

    private void OnGameExited(string exeName)
    {
        _telemetry.Track("stretch_game_exited",
            new { profile = StretchGamePresets.SafeExeForTelemetry(exeName) });

        bool wasApplied;
        // Same read-and-clear under the lock as in SetEnabled.
        lock (_gate) { wasApplied = _appliedForActiveGame; _appliedForActiveGame = false; }

        if (wasApplied)
        {
            var revert = _display.RevertToNative();
            if (!revert.Success)
                _log.Line($"[stretch] Auto Mode: revert failed after '{exeName}' exited — {revert.Message}");
        }

        // When the switch check now fails, Auto Mode turns itself off; the flag was already
        // cleared above, so SetEnabled(false) finds nothing to revert.
        if (_mayAutoSwitch is not null && !_mayAutoSwitch() && IsEnabled)
            SetEnabled(false);
    }

    private IReadOnlyList<GameProfile> UsableProfiles()
    {
        // Profiles are loaded from the store on each call rather than cached in this class.
        var all = _profileStore.Load();
        return _profileLock is null ? all : _profileLock.Usable(all);
    }

    public void Dispose()
    {
        // Only detaches the handlers; the watch list contribution and any applied mode are left as
        // they are.
        _games.Detection.GameDetected -= OnGameDetected;
        _games.Detection.GameExited -= OnGameExited;
    }
}
