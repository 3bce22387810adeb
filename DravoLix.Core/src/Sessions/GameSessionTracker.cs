using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Licensing;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Sessions;

/// <summary>
/// Tracks play sessions of watched games: frame captures, applied
/// timer/stretch modes and watchdog drift.
///
/// Each session gets up to eight captures, the first 3 min in, then every
/// 15 min: 60 s each. A capture whose present mode changed or whose counter
/// data was unusable is discarded. Discovered game exes get sessions too.
/// </summary>
public sealed partial class GameSessionTracker : IDisposable
{
    public const string WatchListSourceKey = "sessions";

    public const int SampleSeconds = 60;

    // One minute captures on a 15 minute cadence; eight slots cover a two
    // hour session.
    public const int MaxSamples = 8;
    public static readonly TimeSpan MinimumSessionLength = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan FirstSampleDelay = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(15);

    // Below this the capture window was not a real measurement.
    private const double MinPlausibleFps = 10;

    private readonly GameWatchList _games;
    private readonly IGameProfileStore _profiles;
    private readonly IGameSessionHistoryStore _history;
    private readonly ITweakCatalog _catalog;
    private readonly ISettingsStore _settings;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly IFrameCaptureRequester? _frameCapture;
    private readonly IWatchdogActivitySource? _watchdog;
    private readonly IGameCatalog? _gameCatalog;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Guards _active, _enabled, _disposed and _finishing.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one session. Game exit, disabling or Dispose clears it, each under the lock.
    /// </summary>
    private ActiveSession? _active;
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// Starts completed, so the first finish runs at once and FlushAsync resolves immediately when
    /// nothing is queued.
    /// </summary>
    private Task _finishing = Task.CompletedTask;

    public GameSessionTracker(
        GameWatchList games,
        IGameProfileStore profiles,
        IGameSessionHistoryStore history,
        ITweakCatalog catalog,
        ISettingsStore settings,
        ILicenseService license,
        ITelemetryService telemetry,
        ILog log,
        IFrameCaptureRequester? frameCapture = null,
        IWatchdogActivitySource? watchdog = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IGameCatalog? gameCatalog = null)
    {
        _gameCatalog = gameCatalog;
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _frameCapture = frameCapture;
        _watchdog = watchdog;
        _time = time ?? TimeProvider.System;
        // The clock and the delay both default to real time when not supplied.
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _games.Detection.GameDetected += OnGameDetected;
        _games.Detection.GameExited += OnGameExited;
        _games.Detection.DiscoveredGameDetected += OnDiscoveredGameDetected;
        // Discovered games share the exit handler, which matches only by exe name.
        _games.Detection.DiscoveredGameExited += OnGameExited;
    }

    /// <summary>Raised when a session ends (game exited), after summarization.</summary>
    public event Action<GameSessionSummary>? SessionEnded;

    /// <summary>
    /// Raised on the capture thread when a session slot fills with a usable
    /// frame window (on top of <see cref="SessionEnded"/>, which only
    /// fires at game exit). Handler exceptions are logged and swallowed.
    /// </summary>
    public event Action<string, FrameCaptureSummary>? SampleCaptured;

    public bool IsEnabled
    {
        get
        {
            lock (_gate)
            {
                return _enabled;
            }
        }
    }

    public bool HasActiveSession
    {
        get
        {
            lock (_gate)
            {
                return _active is not null;
            }
        }
    }

    /// <summary>Applies the persisted on/off setting (default on) and watch-list role.</summary>
    public void Start()
    {
        // A missing setting reads as 1, so tracking is on by default. ApplyEnabled ignores a call
        // that matches the current state.
        ApplyEnabled(_settings.GetInt("sessions.cardEnabled", 1) != 0);
    }

    /// <summary>Toggles measurement + watching, persisting the choice.</summary>
    public void SetEnabled(bool enabled)
    {
        _settings.SetInt("sessions.cardEnabled", enabled ? 1 : 0);
        ApplyEnabled(enabled);
    }

    /// <summary>
    /// Whether sessions take frame captures. Default on. Turning it off
    /// keeps session tracking + timer/stretch recording but takes no frame
    /// captures. Checked before each capture, so it also applies to an
    /// active session.
    /// </summary>
    public bool MeasureFps
    {
        get
        {
            return _settings.GetInt("sessions.measureFps", 1) != 0;
        }
        set
        {
            _settings.SetInt("sessions.measureFps", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Contributes the known-game, stretch preset and saved profile exes
    /// to the watch list.
    /// </summary>
    public void RefreshWatchList()
    {
        IEnumerable<string> profileExes;
        try
        {
            // ToList forces the load inside the try, so a failure while enumerating also falls
            // back to known games only.
            profileExes = _profiles.Load().Select(p => p.ExeName).ToList();
        }
        catch (Exception ex)
        {
            TryLog("[sessions] profile load failed, watching known games only: " + ex.Message);
            profileExes = Array.Empty<string>();
        }

        var exes = KnownGames.All
            .SelectMany(g => g.ExeNames)
            .Concat(StretchGamePresets.AllExeNames)
            .Concat(profileExes);

        _games.Contribute(WatchListSourceKey, exes);
    }

    /// <summary>
    /// Records the Sleep Timer value applied to a game, starting a session
    /// for that game if persistence was down at detection.
    /// </summary>
    public void RecordTimerApplied(string exeName, double resolutionMs)
    {
        // Null when tracking is off, after Dispose, or while another game holds the session. The
        // value is then dropped.
        var session = EnsureSession(exeName);
        if (session is not null)
        {
            session.TimerResolutionMs = resolutionMs;
        }
    }

    /// <summary>
    /// Records a stretch mode change for a game's session, starting a
    /// session for that game if persistence was down at detection.
    /// </summary>
    public void RecordStretchApplied(string exeName, int width, int height, int refreshHz)
    {
        var session = EnsureSession(exeName);
        if (session is not null)
        {
            session.Stretch = new StretchSessionMode(width, height, refreshHz);
        }
    }

    /// <summary>Resolves once queued session finalization is done.</summary>
    public Task FlushAsync()
    {
        // A snapshot: finishes queued after this call are not awaited.
        lock (_gate)
        {
            return _finishing;
        }
    }

    private void ApplyEnabled(bool enabled)
    {
        ActiveSession? stale = null;
        lock (_gate)
        {
            // Repeating the current value does nothing. After Dispose no state changes.
            if (_disposed || _enabled == enabled)
            {
                return;
            }
            _enabled = enabled;
            // Disabling drops the active session without queueing finalization, so it yields no
            // summary or history record.
            if (!enabled)
            {
                stale = _active;
                _active = null;
            }
        }
        // Cancelled outside the lock. The sample loop stops at its next delay or token check.
        if (stale is not null)
        {
            stale.CancelSampling();
        }
        if (enabled)
        {
            RefreshWatchList();
            _games.RequestRunning(WatchListSourceKey);
        }
        else
        {
            // Undoes both steps of enabling under the same source key.
            _games.ReleaseRunning(WatchListSourceKey);
            _games.Withdraw(WatchListSourceKey);
        }
    }

    private void OnGameDetected(string exeName)
    {
        EnsureSession(exeName);
    }

    private void OnDiscoveredGameDetected(string exeName)
    {
        EnsureSession(exeName, discovered: true);
    }

    private ActiveSession? EnsureSession(string exeName, bool discovered = false)
    {
        ActiveSession created;
        if (string.IsNullOrWhiteSpace(exeName))
        {
            return null;
        }
        lock (_gate)
        {
            if (!_enabled || _disposed)
            {
                return null;
            }
            if (_active is { } active)
            {
                // Only one session runs at a time. A different exe detected or recorded meanwhile
                // gets null and is not tracked. The same exe, matched case-insensitively, reuses
                // the session.
                return active.Matches(exeName) ? active : null;
            }
            created = new ActiveSession(exeName, _time.GetUtcNow()) { Discovered = discovered };
            _active = created;
        }
        // Without a capture requester no loop starts, but timer and stretch recording still work.
        if (_frameCapture is not null)
        {
            // Fire-and-forget: the loop catches its own exceptions and ends on the session's
            // token.
            _ = Task.Run(() => SampleLoopAsync(created));
        }
        return created;
    }

    private void OnGameExited(string exeName)
    {
        ActiveSession ended;
        lock (_gate)
        {
            // An exit for any exe other than the active one is ignored.
            if (_active is not { } active || !active.Matches(exeName))
            {
                return;
            }
            ended = active;
            _active = null;
        }
        // The session is already detached, so a new detection can open a fresh session while this
        // one finishes.
        ended.CancelSampling();
        var endedUtc = _time.GetUtcNow();
        lock (_gate)
        {
            // Serialize finalization (watchdog collection + persistence)
            // so back-to-back sessions cannot interleave their writes.
            _finishing = _finishing.ContinueWith(
                _ => FinishAsync(ended, endedUtc),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    private async Task SampleLoopAsync(ActiveSession session)
    {
        var ct = session.Token;
        try
        {
            // A session that ends within 3 min is cancelled here and takes no capture.
            await _delay(FirstSampleDelay, ct).ConfigureAwait(false);
            for (var i = 0; i < MaxSamples; ++i)
            {
                ct.ThrowIfCancellationRequested();
                // Read on every slot, so toggling MeasureFps or capture availability applies
                // mid-session. A skipped slot still counts toward the eight.
                if (MeasureFps && _frameCapture is { IsAvailable: true })
                {
                    var sample = await _frameCapture
                        .CaptureAsync(session.ExeName, SampleSeconds, ct)
                        .ConfigureAwait(false);
                    if (IsUsable(sample))
                    {
                        session.AddSample(sample);
                        RaiseSampleCaptured(session.ExeName, sample);
                    }
                    else
                    {
                        TryLog($"[sessions] frame sample for {session.ExeName} skipped: {sample.UnavailableReason ?? "not usable"}");
                    }
                }
                // The wait starts after the capture returns. With full 60 s captures, slots begin
                // about 3, 19 and 35 min in.
                await _delay(SampleInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Session ended or sampling was cancelled.
        }
        catch (Exception ex)
        {
            // Any other failure ends sampling for this session. Captures taken so far are kept.
            TryLog("[sessions] frame sampling stopped: " + ex.Message);
        }
    }

    private void RaiseSampleCaptured(string exeName, FrameCaptureSummary sample)
    {
        try
        {
            SampleCaptured?.Invoke(exeName, sample);
        }
        catch (Exception ex)
        {
            TryLog($"[sessions] {nameof(SampleCaptured)} handler threw: {ex.GetType().Name}");
        }
    }

    // Mode changed (restart / HDR toggle) mid-capture = counters mix two
    // paths; implausible rate = window never saw real frames. Either way the
    // capture is not used.
    private static bool IsUsable(FrameCaptureSummary sample)
    {
        // P99 > 0 also keeps 1000 / p99 in AggregatePerformance finite. Example: 500 frames over
        // 60 s is 8.3 fps, below 10, so the capture is rejected.
        return sample.IsAvailable
            && !sample.PresentModeChanged
            && sample.Frames > 0
            && sample.DurationSeconds > 0
            && sample.P99FrameTimeMs > 0
            && sample.Frames / sample.DurationSeconds >= MinPlausibleFps;
    }

    // Re-applied drift newer than the stored watermark is reported; pending
    // drift is reported once and then remembered until it clears from the
    // watchdog.
    private async Task<IReadOnlyList<WatchdogSessionEvent>> CollectWatchdogAsync(DateTimeOffset sessionStartedUtc)
    {
        if (_watchdog is null)
        {
            return Array.Empty<WatchdogSessionEvent>();
        }
        // Not cancellable. A failure propagates to the caller before either setting is written.
        var activities = await _watchdog.CollectAsync(CancellationToken.None).ConfigureAwait(false);
        // With no stored, parseable watermark, only re-applies after this session started count.
        // The watermark is written below in round-trip O format.
        var watermark = DateTimeOffset.TryParse(
            _settings.GetString("sessions.watchdogWatermarkUtc"), out var wm) ? wm : sessionStartedUtc;
        var reported = (_settings.GetString("sessions.reportedPendingDrift") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        var events = new List<WatchdogSessionEvent>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Starting at now keeps the saved watermark from falling behind this collection, so later
        // collections do not report the same re-apply again.
        var newestSeen = _time.GetUtcNow();

        foreach (var activity in activities)
        {
            // Only the first entry per TweakId is used.
            if (!seen.Add(activity.TweakId))
            {
                continue;
            }
            if (activity.ReappliedUtc is { } at)
            {
                if (at > watermark)
                {
                    events.Add(new(activity.TweakId, NameOf(activity.TweakId), true));
                }
                if (at > newestSeen)
                {
                    newestSeen = at;
                }
                continue;
            }
            // Pending drift already reported by an earlier session is skipped.
            if (!reported.Contains(activity.TweakId))
            {
                events.Add(new(activity.TweakId, NameOf(activity.TweakId), false));
            }
        }

        // Replacing the set with only the ids pending now forgets cleared ones, so drift that
        // clears and later returns is reported again.
        var pending = activities
            .Where(a => !a.ReappliedUtc.HasValue)
            .Select(a => a.TweakId)
            .Distinct(StringComparer.Ordinal);
        _settings.SetString("sessions.reportedPendingDrift", string.Join(",", pending));
        _settings.SetString("sessions.watchdogWatermarkUtc", newestSeen.ToString("O"));
        return events;
    }

    private string NameOf(string tweakId)
    {
        // Unknown ids and failed lookups fall back to the raw id.
        try { return _catalog.Find(tweakId)?.Name ?? tweakId; }
        catch { return tweakId; }
    }

    // Last session with captured perf for the same game; sessions without
    // perf are skipped.
    private GameSessionPerformance? FindPreviousPerformance(string exeName)
    {
        // Exe match is case-insensitive, as in ActiveSession.Matches. The newest EndedUtc wins.
        return _history.Load()
            .Where(r => r.Performance is not null && string.Equals(r.ExeName, exeName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.EndedUtc)
            .FirstOrDefault()
            ?.Performance;
    }

    private void TryLog(string message)
    {
        // Logging failures are swallowed so they never stop tracking.
        try { _log.Line(message); } catch { /* logging never breaks tracking */ }
    }

    /// <summary>
    /// Repeat calls do nothing. Cancels the active session without queueing finalization and does
    /// not wait for queued finishes. FlushAsync covers those.
    /// </summary>
    public void Dispose()
    {
        ActiveSession? session;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            session = _active;
            _active = null;
        }
        if (session is not null)
        {
            session.CancelSampling();
        }
        _games.Detection.GameDetected -= OnGameDetected;
        _games.Detection.DiscoveredGameDetected -= OnDiscoveredGameDetected;
        _games.Detection.DiscoveredGameExited -= OnGameExited;
        _games.Detection.GameExited -= OnGameExited;
    }

    private sealed class ActiveSession
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly List<FrameCaptureSummary> _samples = new();
        /// <summary>
        /// Its own lock, because Record calls and the capture loop touch this state from different
        /// threads than summarization.
        /// </summary>
        private readonly object _gate = new();
        private double? _timerResolutionMs;
        private StretchSessionMode? _stretch;

        public ActiveSession(string exeName, DateTimeOffset startedUtc)
        {
            ExeName = exeName;
            StartedUtc = startedUtc;
        }

        public string ExeName { get; }

        // Set when the session is opened for a discovered game.
        public bool Discovered { get; init; }

        public DateTimeOffset StartedUtc { get; }

        public CancellationToken Token => _cts.Token;

        public double? TimerResolutionMs
        {
            get { lock (_gate) { return _timerResolutionMs; } }
            set { lock (_gate) { _timerResolutionMs = value; } }
        }

        public StretchSessionMode? Stretch
        {
            get { lock (_gate) { return _stretch; } }
            set { lock (_gate) { _stretch = value; } }
        }

        public bool Matches(string exeName) =>
            string.Equals(ExeName, exeName, StringComparison.OrdinalIgnoreCase);

        public void AddSample(FrameCaptureSummary sample)
        {
            lock (_gate)
            {
                _samples.Add(sample);
            }
        }

        public void CancelSampling() => _cts.Cancel();

        // Average rate over all captured seconds; P99 frame time is a
        // frame-weighted mean, so a capture with more frames counts more.
        public GameSessionPerformance? AggregatePerformance()
        {
            lock (_gate)
            {
                // Example: 6000 frames in 60 s at P99 20 ms, plus 3000 frames in 60 s at P99 40
                // ms, gives 9000/120 = 75 fps. P99 is (120000 + 120000)/9000 = 26.7 ms, reported
                // as 1000/26.7 = 37.5.
                var totalFrames = _samples.Sum(s => s.Frames);
                var totalSeconds = _samples.Sum(s => s.DurationSeconds);
                if (totalFrames <= 0 || totalSeconds <= 0)
                {
                    return null; // nothing captured: omitted, never invented
                }
                var p99FrameTimeMs = _samples.Sum(s => s.P99FrameTimeMs * s.Frames) / totalFrames;
                return new GameSessionPerformance(
                    totalFrames / totalSeconds,
                    1000.0 / p99FrameTimeMs,
                    _samples.Count,
                    totalSeconds);
            }
        }
    }
}
