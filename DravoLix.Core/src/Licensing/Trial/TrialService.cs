using System.Globalization;
using System.Security.Cryptography;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// The client trial state machine. Every decision it remembers — trial id, arm and dates,
/// the local high-water clock, the persisted skew, ended and holdout flags, the everPaid
/// latch — is written UNDER THE SAME LOCK as the value it persists, and Current computes
/// the effective status and publishes under that lock too. Nothing is memoised: a licence
/// activation on the UI thread can never be overwritten by a Current computed, and stored,
/// before it. Expiry enforcement is time-derived — no app timer waits for the deadline,
/// and no path downgrades what the licence service grants.
/// </summary>
public sealed class TrialService : ITrialService, IDisposable
{
    /// <summary>
    /// The allowed backward gap: a skew-adjusted clock more than 24h behind the high-water flags
    /// the clock as suspect.
    /// </summary>
    public static readonly TimeSpan ClockSuspectThreshold = TimeSpan.FromHours(24);
    public static readonly TimeSpan OffRecheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Tick, and the CheckAsync that follows it, run at this cadence once StartTicking is called.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Local minimum between /trial/check retries while the trial is still open. The cadence
    /// is a minimum, not a calendar anchor.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Minimum between /trial/check attempts while an active trial saw no answer: a
    /// failed attempt is otherwise invisible to RecheckDue (it records no outcome), so
    /// RecheckInterval alone retried the check on every tick. Only a 'trial' arm is
    /// throttled this way.
    /// </summary>
    public static readonly TimeSpan RecheckRetryInterval = TimeSpan.FromHours(1);

    private readonly ISettingsStore _settings;
    private readonly TrialClient _client;
    private readonly TimeProvider _time;
    private readonly ILog? _log;
    private readonly Action<string, object>? _track;
    private readonly string? _appVersion;
    private readonly ITrialIdentityStore? _identity;
    private readonly Func<string?>? _freeProfileProbe;
    /// <summary>
    /// Null until StartTicking; set once and never replaced.
    /// </summary>
    private ITimer? _timer;

    /// <summary>
    /// Guards every field below and their matching settings writes; Compute and Publish read under
    /// it.
    /// </summary>
    private readonly object _gate = new();
    // Guards the server round trip: one /trial/check at a time.
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private string? _id;
    private string? _arm;
    private DateTimeOffset? _started;
    private DateTimeOffset? _ends;
    private DateTimeOffset? _highWater;
    private DateTimeOffset? _lastCheck;
    private TimeSpan _skew = TimeSpan.Zero;
    private TimeSpan _offInterval = OffRecheckInterval;
    private bool _endedFlag;
    private bool _everPaid;
    /// <summary>
    /// Session-only: turns NotAsked into Pending once a check has been tried, and is not persisted.
    /// </summary>
    private bool _attempted;
    private bool _earlierState;
    // False until the machine id has been reconciled with the server during this
    // session. Once true, every EnsureMachineIdAsync call short-circuits.
    private bool _machineSynced;
    /// <summary>
    /// A TimeProvider timestamp paired with _highWater; elapsed time since it moves the high-water
    /// forward whatever the wall clock does.
    /// </summary>
    private long _lastStamp;
    /// <summary>
    /// Timestamp of the last applied answer; RecheckDue uses it so a wall clock set back cannot
    /// hold off the recheck.
    /// </summary>
    private long? _lastCheckStamp;
    // When the last /trial/check ATTEMPT happened, granted or not — the throttle that keeps a
    // gateless window from retrying the check on every 15-minute tick.
    private long? _lastAskStamp;
    /// <summary>
    /// Starts as NotAsked with a shut gate, so the first Publish fires only if the state differs.
    /// </summary>
    private (TrialState State, bool Gate) _lastPublished = (TrialState.NotAsked, false);

    public TrialService(
        ISettingsStore settings,
        TrialClient client,
        TimeProvider? time = null,
        ILog? log = null,
        Action<string, object>? track = null,
        string? appVersion = null,
        ITrialIdentityStore? identity = null,
        Func<string?>? freeProfileProbe = null)
    {
        _identity = identity;
        _freeProfileProbe = freeProfileProbe;
        _settings = settings;
        _client = client;
        _time = time ?? TimeProvider.System;
        _log = log;
        _track = track;
        _appVersion = appVersion;
        // Seeded here so MonotonicHighWater never measures from zero before Initialize runs.
        _lastStamp = _time.GetTimestamp();
    }

    public event Action<TrialStatus>? Changed;

    /// <summary>Compute-on-demand — never a memoised settings value.</summary>
    public TrialStatus Current
    {
        get { lock (_gate) return Compute(_time.GetUtcNow()); }
    }

    /// <summary>The stable id, once it is safe to ship: gate open.</summary>
    public string? ActiveTrialId
    {
        // The id is withheld unless the gate is open, so a holdout, ended or pending install
        // returns null.
        get { lock (_gate) { var s = Compute(_time.GetUtcNow()); return s.GateOpen && _id is not null ? _id : null; } }
    }

    /// <summary>
    /// Loads the persisted state and reconciles it with the machine identity, then ticks once.
    /// No timer starts, so it is safe to call before the crash filter is armed; StartTicking
    /// owns that. Never throws: unreadable local dates are ignored, and a corrupt store is
    /// overwritten by the first successful answer.
    /// </summary>
    public void Initialize()
    {
        try
        {
            lock (_gate)
            {
                _everPaid = _settings.GetInt("license.everPaid", 0) == 1;
                var idStored = _settings.GetString("trial.id");
                // A malformed stored id is dropped, and the next check mints a fresh one.
                _id = TrialClient.IsValidId(idStored) ? idStored : null;
                var armStored = _settings.GetString("trial.arm");
                _arm = armStored is "trial" or "holdout" or "off" ? armStored : null;
                _started = ParseUtc(_settings.GetString("trial.startedUtc"));
                _ends = ParseUtc(_settings.GetString("trial.endsUtc"));
                _highWater = ParseUtc(_settings.GetString("trial.highWaterUtc"));
                _lastCheck = ParseUtc(_settings.GetString("trial.lastCheckUtc"));
                _endedFlag = _settings.GetInt("trial.ended", 0) == 1;
                // An unparsable or missing skew reads as 0 seconds.
                _skew = TimeSpan.FromSeconds(ParseLong(_settings.GetString("trial.skewSeconds")));
                // A trial arm without both dates cannot be enforced, so it falls back to asking
                // the server again.
                if (_arm == "trial" && (_started is null || _ends is null))
                    _arm = null;
                // Resets the monotonic base, so time before launch never inflates the loaded
                // high-water.
                _lastStamp = _time.GetTimestamp();

                // Called under _gate; it may rewrite the id and clear the trial fields.
                ReconcileMachineIdentity();
            }
            // Outside the lock: Tick takes _gate itself and may raise Changed.
            Tick();
        }
        catch (Exception ex) { TryLog($"[trial] initialize failed: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Detects an existing machine identity that this user's per-user cache doesn't know
    /// about — one user set the machine up, then another user signs in. The machine id
    /// wins, so every user on the device shares one trial id.
    /// </summary>
    private void ReconcileMachineIdentity()
    {
        // "Earlier state" evidence: any locally held id or arm, the everPaid latch,
        // or residual trial and licence settings.
        _earlierState = _id is not null || _arm is not null || _everPaid
            || TrialCohort.HasEarlierState(_settings);
        // With no identity store, only the per-user settings decide earlier state.
        if (_identity is null) return;
        var machineId = _identity.ReadMachineId();
        if (machineId is not null)
        {
            // A machine id exists, so this machine has history — record that for the cohort
            // line even when nothing in the per-user settings shows it yet.
            _earlierState = true;

            if (!string.Equals(_id, machineId, StringComparison.Ordinal))
                AdoptMachineId(machineId);
            else
            {
                // Already on the machine id.
                _machineSynced = true;
            }
            return;
        }

        // No machine id, but the machine still shows licence state from an earlier life:
        // record the earlier-state fact so the cohort line is right.
        if (_identity.MachineHasLicenceState())
            _earlierState = true;
    }

    private void AdoptMachineId(string machineId)
    {
        // Existing per-user id is a different id, or this install has never had one.
        // The machine identity wins; per-user trial state tied to the old id is dropped.
        if (_id is not null)
        {
            // Clears the state in memory and then in settings, so a restart cannot revive the old
            // id's arm or dates.
            _arm = null;
            _started = null;
            _ends = null;
            _lastCheck = null;
            _endedFlag = false;
            _attempted = false;
            _lastCheckStamp = null;
            _lastAskStamp = null;
            foreach (var key in new[] { "trial.arm", "trial.startedUtc", "trial.endsUtc", "trial.lastCheckUtc", "trial.ended" })
                _settings.Delete(key);
        }
        _id = machineId;
        // Written even when _id was null, so the per-user cache matches the machine id.
        _settings.SetString("trial.id", machineId);
        _machineSynced = true;
    }

    /// <summary>
    /// Registers the current id as the machine-wide id and adopts whatever the store returns.
    /// Runs once per session until it succeeds.
    /// </summary>
    private async Task EnsureMachineIdAsync(CancellationToken ct)
    {
        if (_identity is null) return;
        string? before;
        lock (_gate)
        {
            // _gate is released before the await below; the SemaphoreSlim in CheckAsync keeps two
            // registrations from overlapping.
            if (_machineSynced) return;     // Reconciled already this session.
            before = _id;
        }
        // Registration needs an id; CheckAsync mints one and then calls this again.
        if (before is null) return;         // Nothing to register against.

        string? registered;
        try
        {
            // The store may return the id another user registered first; that value is adopted
            // below.
            registered = await _identity.RegisterAsync(before, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { registered = null; }

        if (!TrialClient.IsValidId(registered))
        {
            // Treats as failed (either exception or invalid id). Don't mark
            // _machineSynced — the next attempt retries. The per-user id keeps
            // the trial alive in the meantime.
            TryLog("[trial] machine-wide trial id not written (service unavailable); keeping the per-user id, will retry");
            return;
        }

        lock (_gate)
        {
            _machineSynced = true;
            // _id is compared again because it may have changed while the lock was released.
            if (!string.Equals(_id, registered, StringComparison.Ordinal))
                AdoptMachineId(registered!);
        }
        // Outside the lock, since adopting an id can drop an active trial and change the published
        // state.
        Publish();
    }

    /// <summary>
    /// Starts the fifteen-minute timer. CALLER CONTRACT: only call after the crash filter is
    /// armed. The timer's callback calls Tick synchronously and CheckAsync can continue inline
    /// on the timer thread; both reach Publish, which fires the Changed event.
    /// </summary>
    public void StartTicking()
    {
        // A second call is a no-op; this check is not locked, so callers start ticking from one
        // thread.
        if (_timer is not null) return;
        // The discarded task is safe to drop because CheckAsync catches everything except
        // cancellation.
        _timer = _time.CreateTimer(_ => { Tick(); _ = CheckAsync(); }, null, TickInterval, TickInterval);
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The check decision, a single trial.id settings write, and its in-memory copy are
            // ONE atomic unit under this gate, so a duplicate firing cannot plant two ids.
            await _checkGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var created = false;
                // Reconcile an existing id with the machine-wide id before deciding.
                await EnsureMachineIdAsync(ct).ConfigureAwait(false);
                string id; string cohort;
                lock (_gate)
                {
                    // ShouldAsk runs after the machine-id step, so the decision sees any adopted
                    // id and its cleared state.
                    if (!ShouldAsk(_time.GetUtcNow()))
                        return;
                    _attempted = true;
                    // Only a running trial is throttled by attempt time; pending installs ask on
                    // every call.
                    if (_arm == "trial") _lastAskStamp = _time.GetTimestamp();
                    if (_id is null)
                    {
                        var fresh = NewId();
                        // An id that cannot be persisted is not kept in memory either, so no
                        // unstored id is ever sent.
                        if (!_settings.SetString("trial.id", fresh)) return;   // cannot persist — no trial this session
                        _id = fresh;
                        created = true;
                    }
                }

                // A freshly minted id is registered as the machine id too, or replaced by the
                // one another install on this workstation registered first.
                if (created) await EnsureMachineIdAsync(ct).ConfigureAwait(false);

                TrialAnswer? answer;
                // The cohort is captured at send time and stays fixed after that.
                lock (_gate) { id = _id!; cohort = TrialCohort.Capture(_settings, _earlierState); }
                answer = await _client.CheckAsync(id, cohort, _appVersion, ct).ConfigureAwait(false);
                if (answer is null)
                {
                    TryLog("[trial] no usable answer (offline or server error); no trial granted, will retry next launch");
                    // Publish still runs so NotAsked moves to Pending when the first attempt
                    // fails.
                    Publish();
                    return;
                }
                ApplyAnswer(answer, cohort);
                Publish();
            }
            finally
            {
                // Released on every path, including the early returns inside the lock.
                _checkGate.Release();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { TryLog($"[trial] check failed: {ex.GetType().Name}"); }
    }

    public void Tick()
    {
        try
        {
            string? expired = null;
            lock (_gate)
            {
                // Only a running trial advances the high-water; other states leave it unchanged.
                if (!_everPaid && _arm == "trial")
                {
                    var now = _time.GetUtcNow();
                    var adjusted = now + _skew;
                    var stamp = _time.GetTimestamp();
                    var prev = MonotonicHighWater(stamp);
                    // The high-water only moves forward: a wall clock set back keeps the larger
                    // value.
                    var newHigh = prev is { } h && h > adjusted ? h : adjusted;
                    _highWater = newHigh;
                    _lastStamp = stamp;
                    // Persisted on every tick, so a restart resumes from the latest high-water.
                    _settings.SetString("trial.highWaterUtc", Format(newHigh));

                    // Compute sees the just-raised high-water, so a clock set back cannot hold off
                    // expiry past the deadline.
                    if (Compute(now).State == TrialState.Ended && !_endedFlag)
                    {
                        _endedFlag = true;
                        _settings.SetInt("trial.ended", 1);
                        expired = "expired";
                    }
                }
            }
            // Outside the lock: the notification handlers must never hold up a tick.
            if (expired is not null)
                Track("license_trial_ended", new { via = expired });
            Publish();
        }
        catch (Exception ex) { TryLog($"[trial] tick failed: {ex.GetType().Name}"); }
    }

    public void OnLicenseActivated()
    {
        var wasTrial = false;
        lock (_gate)
        {
            // Read before _everPaid is set, since afterwards Compute always reports Ineligible.
            wasTrial = Compute(_time.GetUtcNow()).State == TrialState.Active;
            _everPaid = true;
            // The latch is persisted at once; no path in this class clears it.
            _settings.SetInt("license.everPaid", 1);
        }
        // Only a trial actually in effect gets an analytics event. A purchase during the
        // holdout, expired, or skew-"ineligible" still suppresses and freezes everything —
        // Compute covers all of them — but would have read as a spurious conversion.
        if (wasTrial)
            Track("license_trial_ended", new { via = "purchased" });
        Publish();
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // The semaphore goes after the timer; a CheckAsync already in flight can then hit
        // ObjectDisposedException, which its catch logs.
        _checkGate.Dispose();   // After the timer: a final Tick can still enter here.
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Whether a /trial/check call is needed now. Caller holds _gate. Time decisions are
    /// local clock arithmetic — there is no OS-clock scheduling anywhere in the machine.
    /// </summary>
    private bool ShouldAsk(DateTimeOffset now)
    {
        if (_everPaid) return false;
        var status = Compute(now);
        switch (status.State)
        {
            case TrialState.Holdout:
            case TrialState.Ended:
            case TrialState.Ineligible:
                return false;
            case TrialState.Active:
                // A suspect clock forces a recheck at once, whatever the recheck cadence.
                return status.ClockSuspect || RecheckDue(now);
            default:
                // Pending. An off-arm install re-decides at the server's cadence (or a
                // conservative daily when the server sent none); any other pending state
                // asks every launch until a first answer lands.
                return _arm == "off" ? _lastCheck is null || now - _lastCheck.Value >= _offInterval || now < _lastCheck.Value : true;
        }
    }

    /// <summary>Effective forward-monotonic time under the lock. Null = no high-water yet.</summary>
    private DateTimeOffset? MonotonicHighWater(long nowStamp)
    {
        if (_highWater is not { } hw) return null;
        var elapsed = _time.GetElapsedTime(_lastStamp, nowStamp);
        // A zero or negative elapsed time leaves the high-water unchanged.
        return elapsed > TimeSpan.Zero ? hw + elapsed : hw;
    }

    private bool RecheckDue(DateTimeOffset now) =>
        _arm == "trial"
        && (_lastAskStamp is not { } ask || _time.GetElapsedTime(ask) >= RecheckRetryInterval)
        && (_lastCheck is not { } check
            || now < check                          // backward move — re-check now
            || now - check >= RecheckInterval       // elapsed past the local minimum
            || _lastCheckStamp is { } s && _time.GetElapsedTime(s) >= RecheckInterval);

    /// <summary>
    /// Pure computation (caller holds _gate). The effective clock is the later of the
    /// skew-adjusted local time and the monotonic high-water.
    /// </summary>
    private TrialStatus Compute(DateTimeOffset local)
    {
        // The skew is the server-minus-local offset in whole seconds; +3600 reads a local 10:00 as
        // 11:00.
        var adjusted = local + _skew;
        var mono = MonotonicHighWater(_time.GetTimestamp());
        var clock = mono is { } h && h > adjusted ? h : adjusted;

        // A bought licence beats every arm, ended trials included, so the gate stays shut here.
        if (_everPaid)
            return new TrialStatus(TrialState.Ineligible, _arm, _started, _ends, false, clock);

        switch (_arm)
        {
            case "holdout":
                return new TrialStatus(TrialState.Holdout, _arm, null, null, false, clock);
            case "trial":
                // The persisted ended flag keeps a trial ended even if the clock later reads
                // earlier.
                var expired = _endedFlag || (_ends is { } e && e <= clock);
                if (expired)
                    return new TrialStatus(TrialState.Ended, _arm, _started, _ends, false, clock);
                // Suspect when the adjusted wall clock trails the high-water by more than 24h; the
                // trial stays active and a recheck is forced.
                var skew = mono is { } hw && adjusted < hw - ClockSuspectThreshold;
                return new TrialStatus(TrialState.Active, _arm, _started, _ends, skew, clock);
            default:
                return new TrialStatus(
                    _attempted || _arm == "off" ? TrialState.Pending : TrialState.NotAsked,
                    _arm, null, null, false, clock);
        }
    }

    /// <summary>
    /// Adopt a server answer: clock sample, local lastCheck, server skew and high-water, then
    /// the arm. A "trial" answer is granted only to an install with no arm or an "off" arm;
    /// a "holdout" answer likewise never downgrades an active trial; an "off" answer only
    /// records its recheck cadence. A fresh grant records the free profile and sends the
    /// one-time started notice, outside the lock.
    /// </summary>
    private void ApplyAnswer(TrialAnswer answer, string? cohort)
    {
        var grantedNow = false;
        lock (_gate)
        {
        var now = _time.GetUtcNow();
        // The local wall time is stored, not the server time; ShouldAsk compares it with local
        // now.
        _lastCheck = now;
        _settings.SetString("trial.lastCheckUtc", Format(now));

        if (answer.ServerNowUtc is { } server)
        {
            // Rounded to whole seconds to match the integer stored below; a 2.6s gap is stored as
            // 3.
            _skew = TimeSpan.FromSeconds(Math.Round((server - now).TotalSeconds));
            _settings.SetString("trial.skewSeconds", ((long)_skew.TotalSeconds).ToString(CultureInfo.InvariantCulture));
            // Server time replaces the high-water outright, so an answer can also move it back.
            _highWater = server;
            _lastStamp = _time.GetTimestamp();
            _settings.SetString("trial.highWaterUtc", Format(server));
        }
        _lastCheckStamp = _time.GetTimestamp();
        // Fallback cadence: an answer without a positive hours value rechecks in a day.
        // Negative, zero, and absent all take it.
        var hours = answer.RecheckAfterHours is { } h && h > 0 ? h : (int)OffRecheckInterval.TotalHours;
        var offInterval = TimeSpan.FromHours(hours);

        switch (answer.Arm)
        {
            case "trial":
                // A trial already held, ended or not, keeps its original dates; a held holdout is
                // never upgraded.
                if (_arm is null or "off")
                {
                    _arm = "trial";
                    _started = answer.StartedUtc;
                    _ends = answer.EndsUtc;
                    _settings.SetString("trial.arm", "trial");
                    // ParseCheck guarantees both dates on a trial answer, so these values are
                    // non-null.
                    _settings.SetString("trial.startedUtc", Format(_started!.Value));
                    _settings.SetString("trial.endsUtc", Format(_ends!.Value));
                    grantedNow = true;
                }
                break;
            case "holdout":
                if (_arm is null or "off")     // never downgrade an active trial
                {
                    _arm = "holdout";
                    _settings.SetString("trial.arm", "holdout");
                }
                break;
            case "off":
                // Only a fresh install or one already off takes the cadence; a trial or holdout
                // ignores the off answer.
                if (_arm is null) { _arm = "off"; _offInterval = offInterval; _settings.SetString("trial.arm", "off"); }
                else if (_arm == "off") _offInterval = offInterval;
                // holdout + off: already permanent.
                // trial + off: an eligible trial is never declined.
                break;
        }

        if (_arm == "trial" && !_endedFlag
            && (answer.State == "ended" || (_ends is { } e && e <= _highWater.GetValueOrDefault(now))))
        {
            _endedFlag = true;
            _settings.SetInt("trial.ended", 1);
        }
        }
        if (grantedNow)
        {
            // Outside the lock: the probe and Track call into caller code.
            RememberFreeProfile();
            var days = _ends is { } en && _started is { } st
                ? (int)Math.Round((en - st).TotalDays) : 7;
            Track("license_trial_started", new { cohort, days });
        }
    }

    /// <summary>
    /// Notes which free profile the user was running at trial start. Written ONCE (a null
    /// probe or an already-recorded value is a no-op), so a mid-trial profile switch cannot
    /// rewrite it. Only called for a granted trial; a failure is logged and ignored.
    /// </summary>
    private void RememberFreeProfile()
    {
        try
        {
            // Any non-empty stored value wins, so only the first grant records a profile.
            if (_freeProfileProbe is null || _settings.GetString("trial.freeProfile") is { Length: > 0 }) return;
            var profile = _freeProfileProbe();
            if (profile is { Length: > 0 })
                _settings.SetString("trial.freeProfile", profile);
        }
        catch (Exception ex) { TryLog($"[trial] could not note the free profile: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Compares the published shape (state and gate) and fires Changed only when it moved —
    /// a silent crossing into Ended (gate stays shut) still fires.
    /// </summary>
    private void Publish()
    {
        TrialStatus status;
        var changed = false;
        lock (_gate)
        {
            status = Compute(_time.GetUtcNow());
            var shape = (status.State, status.GateOpen);
            // Only state and gate are compared, so a change in dates or skew alone fires no event.
            changed = shape != _lastPublished;
            _lastPublished = shape;
        }
        if (changed)
        {
            // Raised outside the lock, so a handler can read Current without deadlocking.
            try { Changed?.Invoke(status); }
            catch (Exception ex) { TryLog($"[trial] Changed handler failed: {ex.GetType().Name}"); }
        }
    }

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters, the form IsValidId requires.
    /// </summary>
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // Analytics hooks are best-effort: an exception never fails the lifecycle step, so the
    // seam swallows it, and the caller may invoke outside the gate.
    private void Track(string name, object args)
    {
        try { _track?.Invoke(name, args); } catch { }
    }

    private void TryLog(string message)
    {
        try { _log?.Line(message); } catch { }
    }

    /// <summary>
    /// Round-trip "O" in UTC, so ParseUtc reads back the same instant whatever the culture.
    /// </summary>
    private static string Format(DateTimeOffset t) => t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset? ParseUtc(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;

    /// <summary>
    /// Unparsable or missing text reads as 0, giving no skew.
    /// </summary>
    private static long ParseLong(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
