using DravoLix.Core.Platform;

namespace DravoLix.Core.Updates;

/// <summary>
/// When an update may be applied without the user noticing — the gate, as data.
/// </summary>
public readonly record struct UpdateMoment(bool WindowVisible, bool GameRunning, bool JobActive)
{
    /// <summary>Applicable without the user noticing: no window in the way, nothing running, nothing busy.</summary>
    public bool AllowsUnattendedInstall => !WindowVisible && !GameRunning && !JobActive;
}

/// <summary>
/// Keeps the suite's own software current — STAGE in the background, INSTALL in the gap.
/// </summary>
/// <remarks>
/// Stage first; install only in a gap; never two installs at once; a busy worker is retried, never
/// fatal; and nothing runs unattended unless <see cref="IUpdateInstaller.CanInstallSilently"/>.
/// </remarks>
public sealed class AutoUpdateCoordinator : IDisposable
{
    /// <summary>The release check cadence.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>How long to wait before looking at the machine again when it was busy — or, for a stage
    /// that found the worker busy, before the next attempt.</summary>
    public static readonly TimeSpan WaitInterval = TimeSpan.FromMinutes(5);

    /// <summary>A stage that keeps finding the worker busy is abandoned rather than retried forever:
    /// the next RELEASE CHECK tries again, so nothing is lost.</summary>
    public const int MaxBusyRetries = 6;

    private readonly IUpdateService _update;
    private readonly IUpdateInstaller _installer;
    private readonly ISettingsStore _settings;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;
    private readonly Func<UpdateMoment> _moment;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Cancelled once an install is handed off, which ends the background loop, and on Dispose.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// One slot: at most one install is in flight, whichever path started it.
    /// </summary>
    private readonly SemaphoreSlim _installGate = new(1, 1);
    /// <summary>
    /// Guards _state, _readyVersion and _loop, which both the loop and the UI-facing members read.
    /// </summary>
    private readonly object _gate = new();

    private AutoUpdateState _state = AutoUpdateState.Idle;
    private string? _readyVersion;
    private Task? _loop;

    public AutoUpdateCoordinator(
        IUpdateService update,
        IUpdateInstaller installer,
        ISettingsStore settings,
        ITelemetryService telemetry,
        ILog log,
        Func<UpdateMoment> moment,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _update = update ?? throw new ArgumentNullException(nameof(update));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _moment = moment ?? throw new ArgumentNullException(nameof(moment));
        // The wait is injectable so the retries and cadences can be driven without real time
        // passing.
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
    }

    /// <summary>Fired on the coordinator's thread once a stage has succeeded. The shell marshals to its
    /// UI thread; the core stays off it.</summary>
    public event Action<string>? ReadyToInstall;

    /// <summary>Fired once, when an install has been HANDED to the installer and the suite should exit so
    /// the files are free.</summary>
    public event Action<string>? ShutdownRequested;

    public AutoUpdateState State { get { lock (_gate) return _state; } }
    public string? ReadyVersion { get { lock (_gate) return _readyVersion; } }

    /// <summary>Whether the installer can apply an update without prompting.</summary>
    public bool CanInstallSilently => _installer.CanInstallSilently;

    /// <summary>
    /// Whether a verified update is applied on its own. ON BY DEFAULT: an absent value counts as on;
    /// a machine the setter has touched keeps exactly what it chose.
    /// </summary>
    public bool AutoInstallEnabled
    {
        get => _settings.GetInt("updates.autoInstall", 1) != 0;
        set => _settings.SetInt("updates.autoInstall", value ? 1 : 0);
    }

    /// <summary>Starts the background loop. Safe to call once; a second call is ignored.</summary>
    public void Start(UpdateCheckResult? initial)
    {
        lock (_gate)
        {
            if (_loop is not null) return;
            // Task.Run keeps the first release check off the caller's thread.
            _loop = Task.Run(() => RunAsync(initial, _stopping.Token));
        }
    }

    /// <summary>Completes when the background loop has stopped.</summary>
    public Task Completion { get { lock (_gate) return _loop ?? Task.CompletedTask; } }

    /// <summary>
    /// Installs whatever is staged, NOW, at the user's request. A stage already in flight is waited
    /// for rather than duplicated; with nothing staged yet, one is staged first. Installs are
    /// serialised against the background loop's own, so the two paths cannot race.
    /// </summary>
    public async Task<bool> InstallNowAsync(CancellationToken ct = default)
    {
        // An installer that would prompt is never driven from here, even at the user's request.
        if (!_installer.CanInstallSilently) return false;

        // A stage already in flight is this loop's to finish — observed, never duplicated.
        while (State == AutoUpdateState.Staging)
            await _delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);

        // No known-good version yet: stage NOW.
        if (ReadyVersion is null && await StageWithRetriesAsync(ct).ConfigureAwait(false) is null)
            return false;

        // Returns false at once if the background loop is installing at this moment.
        return await InstallAsync(relaunchVisible: true, "user", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses <paramref name="initial"/> as the first check when given (otherwise checks once), then
    /// checks again every <see cref="CheckInterval"/>.
    /// </summary>
    private async Task RunAsync(UpdateCheckResult? initial, CancellationToken ct)
    {
        try
        {
            // A check the caller already made is reused instead of being repeated at startup.
            var latest = initial ?? await _update.CheckAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // Rechecked on every pass, so switching auto-install off takes effect at the next
                // release check.
                if (latest.Status == UpdateStatus.UpdateAvailable && AutoInstallEnabled
                    && _installer.CanInstallSilently
                    && await RunOneUpdateAsync(ct).ConfigureAwait(false))
                {
                    return;   // installed and leaving — there is nothing further for this loop to do
                }

                // Cancellation surfaces here as OperationCanceledException and ends the loop
                // quietly; any other exception ends it too, after a log line, and nothing restarts
                // it.
                await _delay(CheckInterval, ct).ConfigureAwait(false);
                latest = await _update.CheckAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { TryLog($"[update] auto-update loop stopped: {ex}"); }
    }

    /// <summary>
    /// Stages once an update appears (waiting while a game runs), then waits for a gap. Returns true
    /// only when an install was handed off (the app must then leave, so the files are free); returns
    /// false once the state has fallen back to idle.
    /// </summary>
    private async Task<bool> RunOneUpdateAsync(CancellationToken ct)
    {
        // Stage first — unless a previous pass already did and is parked on a busy window.
        if (ReadyVersion is null)
        {
            // A probe that throws reads as a game running, so staging keeps waiting.
            while (Probe().GameRunning)
            {
                await _delay(WaitInterval, ct).ConfigureAwait(false);
            }

            if (await StageWithRetriesAsync(ct).ConfigureAwait(false) is null)
            {
                return false;
            }
        }

        while (!ct.IsCancellationRequested)
        {
            // Idle means the staged version was dropped, for example by a refused install; back to
            // the check cadence, which stages afresh.
            if (State == AutoUpdateState.Idle) return false;

            // With auto-install off, the staged version stays Ready and this loop keeps polling;
            // InstallNowAsync can still install it.
            if (AutoInstallEnabled && Probe().AllowsUnattendedInstall
                && await InstallAsync(relaunchVisible: false, "auto", ct).ConfigureAwait(false))
            {
                return true;
            }

            await _delay(WaitInterval, ct).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Stage, retrying a BUSY worker up to <see cref="MaxBusyRetries"/> times. A busy worker is not a
    /// failed update, so it costs nothing but a little patience.
    /// </summary>
    private async Task<string?> StageWithRetriesAsync(CancellationToken ct)
    {
        // Staging is what InstallNowAsync polls for, so it waits for this attempt instead of
        // starting its own.
        SetState(AutoUpdateState.Staging, null);
        var busySeen = 0;
        try
        {
            // One first try plus MaxBusyRetries retries: up to 7 attempts, each busy answer followed
            // by WaitInterval, so about 35 minutes before giving up.
            while (busySeen <= MaxBusyRetries)
            {
                var outcome = await _installer.StageAsync(ct).ConfigureAwait(false);
                if (outcome.IsStaged)
                {
                    // State is set before the event, so a handler already sees ReadyVersion.
                    SetState(AutoUpdateState.Ready, outcome.Version);
                    _telemetry.Track("suite_update_staged", new { Version = outcome.Version });
                    ReadyToInstall?.Invoke(outcome.Version!);
                    return outcome.Version;
                }

                if (!outcome.IsBusy)
                {
                    // Any failure other than busy is abandoned at once; the next release check tries
                    // again.
                    SetState(AutoUpdateState.Idle, null);
                    _telemetry.Track("suite_update_stage_failed", new { Outcome = outcome.Failure });
                    return null;
                }

                busySeen++;
                await _delay(WaitInterval, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // A stage that throws leaves nothing in flight, so InstallNowAsync must not keep waiting.
            SetState(AutoUpdateState.Idle, null);
            throw;
        }

        SetState(AutoUpdateState.Idle, null);
        _telemetry.Track("suite_update_stage_failed", new { Outcome = "busy" });
        return null;
    }

    /// <summary>
    /// Performs the staged install. Returns true when the installer accepted and the app should exit.
    ///
    /// One install at a time, ever: a caller that finds one already in flight returns false at once,
    /// and a refused attempt falls back to idle.
    /// </summary>
    private async Task<bool> InstallAsync(bool relaunchVisible, string trigger, CancellationToken ct)
    {
        // A zero timeout never waits: a second caller gets false instead of queueing behind the
        // running install.
        if (!await _installGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return false;
        }
        try
        {
        var version = ReadyVersion;
        // Null when the state fell back to idle after staging.
        if (version is null) return false;

        // Installing keeps the version, per the rule in SetState.
        SetState(AutoUpdateState.Installing, version);
        var result = await _installer.InstallAsync(relaunchVisible, ct).ConfigureAwait(false);
        if (!result.IsStarted)
        {
            _telemetry.Track("suite_update_install_failed", new { version, outcome = result.Failure, trigger });
            SetState(AutoUpdateState.Idle, null);
            return false;
        }

        _telemetry.Track("suite_update_install_started", new { version, trigger });
        // Cancelled before the event, so the loop starts no further pass while the app shuts down.
        _stopping.Cancel();
        ShutdownRequested?.Invoke(version!);
        return true;
        }
        finally { _installGate.Release(); }
    }

    /// <summary>
    /// The shell's answer to "is now a decent moment to work on this machine". A probe that throws
    /// counts as busy in every respect until the next look.
    /// </summary>
    private UpdateMoment Probe()
    {
        try
        {
            return _moment();
        }
        catch (Exception ex)
        {
            TryLog("[update] moment probe failed: " + ex.Message);
            // All-true blocks any unattended install and, before staging, counts as a game
            // running.
            return new UpdateMoment(true, true, true);
        }
    }

    private void SetState(AutoUpdateState state, string? readyVersion)
    {
        lock (_gate)
        {
            _state = state;
            // Idle and Staging always clear the version, so a non-null ReadyVersion means a
            // completed stage.
            _readyVersion = (state is AutoUpdateState.Ready or AutoUpdateState.Installing) ? readyVersion : null;
        }
    }

    // Best effort: a log that cannot be written must never take the updater down with it.
    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }

    public void Dispose()
    {
        // Cancel ends any delay in flight, so the loop exits through its cancellation catch.
        try { _stopping.Cancel(); }
        catch (ObjectDisposedException) { }
        // Deliberately not disposed: the loop may still be finishing its last instruction.
    }
}
