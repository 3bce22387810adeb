using System.Globalization;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>
/// Licensing service: activate + validate + deactivate against the license server, tier state persisted through
/// the shared <see cref="ISettingsStore"/>.
///
///   - One automatic re-validation at startup when it is due for the plan. A failed re-validation inside the
///     grace window keeps Pro with a stale banner; only past the window, or when the server definitively says
///     the instance is not active, does the tier drop to Free.
///   - Deactivate releases the seat server-side and clears local state.
///   - Lapsed subscription: an invalid result with reason "expired" downgrades to Free with a distinct
///     subscription-ended state that keeps the key; a later successful re-validation flips back to Pro silently.
///
/// Telemetry: activated / deactivated / validate_failed (reason <c>invalid</c>, <c>expired</c> or <c>network</c>).
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string ApiBase = "https://license-api.example";
    private const string ActivateUrl = ApiBase + "/license/activate";
    private const string DeactivateUrl = ApiBase + "/license/deactivate";

    /// <summary>
    /// Bounds the activate and deactivate POSTs through a linked source, so the caller's token can
    /// still cancel them sooner.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// While a subscription is lapsed, a startup inside this interval skips the network. Example:
    /// last checked 23 hours ago means no call; 25 hours ago means re-validate.
    /// </summary>
    private static readonly TimeSpan EndedRecheckInterval = TimeSpan.FromHours(24);

    // Settings keys.
    private const string KeyLicenseKey = "LicenseKey";         // raw key as entered (not the hash)
    private const string KeyInstanceId = "InstanceId";
    private const string KeyLastValidatedUtc = "LastValidatedUtc";
    private const string KeyActivatedUtc = "ActivatedUtc";
    private const string KeyProActive = "ProActive";           // 1 = Pro on
    private const string KeyEntitlementSource = "EntitlementSource";
    private const string KeyPlan = "Plan";
    private const string KeySubscriptionEnded = "SubscriptionEnded";       // 1 = lapsed subscription
    private const string KeyLastEndedCheckUtc = "LastEndedCheckUtc";       // daily-recheck clock while ended
    private const string KeyEverPaid = "license.everPaid";                 // lifetime receipt — NEVER cleared

    private readonly ISettingsStore _settings;
    private readonly ITelemetryService _telemetry;
    private readonly IHttpTransport _http;
    private readonly LicenseApiClient _apiClient;
    private readonly ILog? _log;
    private readonly LicenseEntitlementConfig _entitlementConfig;
    private readonly ITrialService? _trial;
    private readonly object _gate = new();
    private LicenseStatus _status = LicenseStatus.Free;
    private string? _lastInvalidReason;    // set on an Invalid result; "expired" → lapsed subscription

    /// <param name="http">Transport injection for tests; null → the shared transport.</param>
    public LicenseService(
        ISettingsStore settings,
        ITelemetryService telemetry,
        IHttpTransport? http = null,
        ILog? log = null,
        LicenseEntitlementConfig? entitlementConfig = null,
        ITrialService? trial = null)
    {
        _settings = settings;
        _telemetry = telemetry;
        _http = http ?? HttpClientTransport.Shared;
        _apiClient = new LicenseApiClient(_http);
        _log = log;
        _entitlementConfig = entitlementConfig ?? LicenseEntitlementConfig.Default;
        _trial = trial;
    }

    /// <summary>
    /// The paid state, with the trial applied on top: Pro wins and never lapses into the trial, and an active
    /// subscription-ended lapse wins over the trial too. Only a Free status can become TrialActive.
    /// </summary>
    public LicenseStatus CurrentStatus
    {
        get
        {
            LicenseStatus paid;
            // Only the paid snapshot is taken under the gate; the trial is composed outside it.
            lock (_gate) paid = _status;
            return ComposeTrial(paid);
        }
    }

    /// <summary>
    /// Pro and lapsed statuses return before the trial is consulted, so the trial service is only
    /// queried for a plain Free status.
    /// </summary>
    private LicenseStatus ComposeTrial(LicenseStatus status)
    {
        if (_trial is null || status.Tier == LicenseTier.Pro || status.SubscriptionEnded) return status;
        var trial = _trial.Current;
        if (!trial.GateOpen) return status;
        // TrialEndsUtc stays null when the trial reports no end time.
        return status with { TrialActive = true, TrialEndsUtc = trial.EndsUtc?.UtcDateTime };
    }

    /// <summary>The stored license key while Pro; null otherwise.</summary>
    public string? LicenseKey { get { lock (_gate) return _status.Tier == LicenseTier.Pro ? _settings.GetString(KeyLicenseKey) : null; } }

    /// <inheritdoc />
    public string? InstanceId { get { lock (_gate) return _status.Tier == LicenseTier.Pro ? _settings.GetString(KeyInstanceId) : null; } }

    /// <inheritdoc />
    public LicenseEntitlementSource? CurrentEntitlementSource
    {
        get
        {
            // A missing or unparseable stored value yields null, not a default source.
            var raw = _settings.GetString(KeyEntitlementSource);
            return raw is not null && Enum.TryParse(raw, out LicenseEntitlementSource source) ? source : null;
        }
    }

    /// <inheritdoc />
    public string? LastEntitlementDiagnostic { get; private set; }

    /// <summary>
    /// Must run before CurrentStatus is meaningful, because _status starts as Free. Pro needs both
    /// the flag and a non-empty stored key; a flag without a key reads as Free.
    /// </summary>
    public void Initialize()
    {
        lock (_gate)
        {
            var pro = (_settings.GetInt(KeyProActive, 0) == 1) && !string.IsNullOrEmpty(_settings.GetString(KeyLicenseKey));
            var activated = ParseUtc(_settings.GetString(KeyActivatedUtc));
            var plan = LicensePlan.Normalize(_settings.GetString(KeyPlan));
            // The lapsed state also needs the stored key, and Pro wins if both flags are set.
            var ended = !pro && _settings.GetInt(KeySubscriptionEnded, 0) == 1 && !string.IsNullOrEmpty(_settings.GetString(KeyLicenseKey));
            _status = pro ? new LicenseStatus(LicenseTier.Pro, activated, false, plan)
                            : ended ? new LicenseStatus(LicenseTier.Free, null, false, plan, SubscriptionEnded: true)
                                    : LicenseStatus.Free;
            // Any Pro-with-history state — Pro itself or a lapsed subscription — records the lifetime paid
            // receipt. Never a clear; once paid, always paid.
            if (pro || ended) _settings.SetInt(KeyEverPaid, 1);
        }
        // Runs after the gate is released, so the trial service's own work never runs under _gate.
        _trial?.Initialize();
        _log?.Line($"License: initialized tier={CurrentStatus.Tier}");
    }

    // MARK: - Activation / validation / deactivation

    /// <summary>Activate a license key for a new instance. On success the tier becomes Pro.</summary>
    public async Task<(bool Ok, string Detail)> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var attempt = await ActivateForClaimAsync(licenseKey, ct).ConfigureAwait(false);
        return (attempt.Ok, attempt.Detail);
    }

    /// <inheritdoc />
    public async Task<ActivationAttempt> ActivateForClaimAsync(string licenseKey, CancellationToken ct = default)
    {
        // Null is treated as empty and surrounding whitespace is dropped, so " KEY " is sent and
        // stored as "KEY".
        licenseKey = (licenseKey ?? string.Empty).Trim();
        if (licenseKey.Length == 0)
            return new ActivationAttempt(false, "Enter a license key.", false);

        try
        {
            var aid = _telemetry.AnonId;
            // The instance id is the telemetry anonymous id.
            var payload = System.Text.Json.JsonSerializer.Serialize(new { key = licenseKey, instance_id = aid });
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Whichever comes first ends the request: this timeout or the caller's token.
            cts.CancelAfter(RequestTimeout);
            var response = await _http.PostJsonAsync(ActivateUrl, payload, cts.Token).ConfigureAwait(false);

            LicenseApiParser.ActivateResult result;
            // Only a JSON parse failure gets this message here; transport errors, timeouts and
            // cancellation reach the outer catch, which returns the same text.
            try { result = LicenseApiParser.ParseActivate(response.Body); }
            catch (System.Text.Json.JsonException)
            {
                _log?.Line("License: activate response was malformed or unreachable");
                return new ActivationAttempt(false, "Could not reach the license server — check your connection and try again.", false);
            }

            if (!result.Activated)
            {
                _log?.Line("License: activate rejected");
                // The third value is true only for a permanent error code, which lets callers tell
                // a retryable rejection from a final one.
                return new ActivationAttempt(false, result.Message, LicenseApiParser.IsPermanentActivateError(result.ErrorCode));
            }

            // Resolved outside the gate; nothing is persisted until the server has confirmed
            // activation.
            var entitlement = LicenseEntitlementResolver.Resolve(result.ProductId, _entitlementConfig);
            RecordDiagnostic(entitlement);
            // One timestamp serves as both activation and last-validated time, so the
            // re-validation clock starts at activation.
            var validatedUtc = DateTime.UtcNow;
            // LicenseKey and InstanceId take the same gate, so readers never see the new key
            // paired with the old status.
            lock (_gate)
            {
                _settings.SetString(KeyLicenseKey, licenseKey);
                _settings.SetString(KeyInstanceId, result.InstanceId);
                _settings.SetString(KeyLastValidatedUtc, FormatUtc(validatedUtc));
                _settings.SetString(KeyActivatedUtc, FormatUtc(validatedUtc));
                _settings.SetInt(KeyProActive, 1);
                _settings.SetInt(KeyEverPaid, 1);                 // lifetime paid receipt — never cleared
                _settings.SetString(KeyEntitlementSource, entitlement.Source.ToString());
                // A null plan removes any plan left over from a previous key.
                StorePlan(result.Plan);
                _settings.Delete(KeySubscriptionEnded);    // a (re)activation means an in-date subscription
                _settings.Delete(KeyLastEndedCheckUtc);
                _status = new LicenseStatus(LicenseTier.Pro, validatedUtc, false, result.Plan);
            }

            // The trial yields to Pro.
            _trial?.OnLicenseActivated();

            _log?.Line($"License: activated OK (entitlement={entitlement.Source})");
            _telemetry.Track("license_activated", new { entitlement_source = entitlement.Source.ToString() });
            // NEVER the key itself.
            return new ActivationAttempt(true, "Pro activated — thank you for supporting DravoLix!", false);
        }
        catch (Exception ex)
        {
            // No setting has been written if the code lands here, so a failed activation leaves
            // the previous state intact.
            _log?.Line($"License: activate failed ({ex.GetType().Name})");
            return new ActivationAttempt(false, "Could not reach the license server — check your connection and try again.", false);
        }
    }

    /// <summary>POST /license/validate with the stored (key, instance). Network issues → NetworkError, which the revalidation battery handles.</summary>
    public async Task<LicenseApiOutcome> ValidateAsync(CancellationToken ct = default)
    {
        string? key, instanceId;
        lock (_gate) { key = _settings.GetString(KeyLicenseKey); instanceId = _settings.GetString(KeyInstanceId); }
        // A missing key or instance returns Invalid without a network call and without setting a
        // reason. Startup telemetry then reports this as "invalid".
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(instanceId))
            return LicenseApiOutcome.Invalid;

        try
        {
            var outcome = await _apiClient.ValidateAsync(key, instanceId, ct).ConfigureAwait(false);
            // Valid only refreshes the validation clock, the entitlement and the plan. It never
            // changes the tier; restoring Pro after a lapse happens in
            // TryResumeEndedSubscriptionAsync.
            if (outcome.Outcome == LicenseApiOutcome.Valid)
            {
                var entitlement = LicenseEntitlementResolver.Resolve(outcome.ProductId, _entitlementConfig);
                RecordDiagnostic(entitlement);
                lock (_gate)
                {
                    _settings.SetString(KeyLastValidatedUtc, FormatUtc(DateTime.UtcNow));
                    _settings.SetString(KeyEntitlementSource, entitlement.Source.ToString());
                    // A Valid response without a plan keeps the stored plan.
                    if (outcome.Plan is { } plan)
                    {
                        StorePlan(plan);
                        // The in-memory plan is updated only while Pro. A lapsed status picks up
                        // the stored plan when it resumes.
                        if (_status.Tier == LicenseTier.Pro)
                            _status = _status with { Plan = plan };
                    }
                }
            }
            else if (outcome.Outcome == LicenseApiOutcome.Invalid)
            {
                // The reason may be null. RevalidateAtStartupAsync reads it right after this call
                // to tell "expired" apart from other rejections.
                lock (_gate) _lastInvalidReason = outcome.Reason;
            }
            return outcome.Outcome;
        }
        catch
        {
            // Any exception, including a cancellation, becomes NetworkError, which the grace logic
            // treats as not definitive.
            return LicenseApiOutcome.NetworkError;
        }
    }

    /// <summary>Deactivate on this PC: releases the seat, clears local state, telemetry.</summary>
    public async Task<(bool Ok, string Detail)> DeactivateAsync(CancellationToken ct = default)
    {
        string? key, instanceId;
        lock (_gate) { key = _settings.GetString(KeyLicenseKey); instanceId = _settings.GetString(KeyInstanceId); }

        // Clears anyway so a partial leftover, such as a key without an instance id, does not
        // linger, and reports success.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(instanceId))
        {
            ClearState();
            return (true, "No license was active on this PC.");
        }

        try
        {
            var payload = System.Text.Json.JsonSerializer.Serialize(new { key, instance_id = instanceId });
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            var response = await _http.PostJsonAsync(DeactivateUrl, payload, cts.Token).ConfigureAwait(false);
            // Local state is cleared even when the server does not confirm; the returned message
            // tells the user which case happened.
            var serverOk = LicenseApiParser.ParseDeactivate(response.Body);
            ClearState();
            _log?.Line($"License: deactivate server={serverOk}");
            _telemetry.Track("license_deactivated", null);
            return (true, serverOk
                ? "License deactivated — the seat is free for another PC."
                : "Deactivated locally (the server did not confirm the seat release — contact support if the seat stays occupied).");
        }
        catch (Exception ex)
        {
            // On failure the local state is kept, so the same key and instance can be released on
            // a retry.
            _log?.Line($"License: deactivate failed ({ex.GetType().Name})");
            return (false, "Could not reach the license server — check your connection and try again.");
        }
    }

    // MARK: - Startup revalidation battery

    /// <summary>
    /// The cold-start re-validation (<c>LicenseGrace.ShouldRevalidate</c>, keyed by plan): fresh result → normal
    /// operation; failure inside the grace window → Pro + stale banner; otherwise → Free.
    /// </summary>
    public async Task<LicenseGraceDecision> RevalidateAtStartupAsync(CancellationToken ct = default)
    {
        LicenseStatus snapshot;
        lock (_gate) snapshot = _status;

        if (snapshot.Tier != LicenseTier.Pro)
        {
            // A lapsed subscription gets ONE thing at startup: the renewal auto-flip-back re-check
            // (throttled to daily). Plain Free never validates.
            return snapshot.SubscriptionEnded ? await TryResumeEndedSubscriptionAsync(ct).ConfigureAwait(false) : LicenseGraceDecision.ProOn;
        }

        var now = DateTime.UtcNow;
        DateTime last;
        // With no stored timestamp, last becomes MinValue, so re-validation is as overdue as it
        // can be.
        lock (_gate) { last = ParseUtc(_settings.GetString(KeyLastValidatedUtc)) ?? DateTime.MinValue; }

        // Throttle: skip the network unless re-validation is due for the plan.
        if (!LicenseGrace.ShouldRevalidate(now, last, snapshot.Plan)) return LicenseGraceDecision.ProOn;

        // Reset first so a reason from an earlier validation cannot steer this decision.
        lock (_gate) _lastInvalidReason = null;
        var outcome = await ValidateAsync(ct).ConfigureAwait(false);

        string? invalidReason;
        lock (_gate) invalidReason = _lastInvalidReason;
        // validate_failed with the reason: expired (lapsed subscription), invalid (server-definitive) or network.
        if (outcome == LicenseApiOutcome.Invalid) _telemetry.Track("license_validate_failed", new { reason = invalidReason == "expired" ? "expired" : "invalid" });
        else if (outcome == LicenseApiOutcome.NetworkError) _telemetry.Track("license_validate_failed", new { reason = "network" });

        // The grace window is measured from the last successful validation, not from now.
        var decision = LicenseGrace.Decide(now, last, outcome);

        lock (_gate)
        {
            if (decision == LicenseGraceDecision.ProOnWithBanner)
            {
                _status = _status with { NeedsStaleBanner = true };
                _log?.Line($"License: unverifiable for {(now - last).TotalDays:F0} days — fail-open with banner");
            }
            else if (decision == LicenseGraceDecision.ProOff)
            {
                // Both branches keep the stored key and instance. Only the "expired" branch sets
                // SubscriptionEnded, so after a restart a plain invalid result reads as Free.
                _settings.SetInt(KeyProActive, 0);
                if (invalidReason == "expired")
                {
                    // Lapsed subscription — distinct from "invalid license": keep the key (it can be
                    // renewed and silently resumes) and mark the subscription as ended.
                    _settings.SetInt(KeySubscriptionEnded, 1);
                    // Stamping the check now defers the first auto-resume attempt by a full
                    // recheck interval.
                    _settings.SetString(KeyLastEndedCheckUtc, FormatUtc(now));   // just checked — throttle recheck
                    // The plan is kept on the lapsed status.
                    _status = new LicenseStatus(LicenseTier.Free, null, false, snapshot.Plan, SubscriptionEnded: true);
                    _log?.Line("License: subscription ended (server says expired)");
                }
                else
                {
                    _status = LicenseStatus.Free;
                    _log?.Line("License: downgraded (server says invalid)");
                }
            }
            else if (_status.NeedsStaleBanner)
            {
                // A Pro decision clears a banner left over from an earlier grace period.
                _status = _status with { NeedsStaleBanner = false };
            }
        }

        return decision;
    }

    /// <summary>
    /// Subscription-ended auto-resume: while Free on a lapsed subscription, re-validate at most daily; if the key
    /// is Valid again (renewed), restore Pro silently. The key survived the lapse locally, so no action from the user.
    /// </summary>
    private async Task<LicenseGraceDecision> TryResumeEndedSubscriptionAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        DateTime lastCheck;
        lock (_gate) { lastCheck = ParseUtc(_settings.GetString(KeyLastEndedCheckUtc)) ?? DateTime.MinValue; }
        // A missing timestamp reads as MinValue, so the first startup after a lapse always checks.
        if (now - lastCheck < EndedRecheckInterval) return LicenseGraceDecision.ProOff;
        // Stamped before the call, so a rejected or unreachable check still waits a full interval
        // before the next try.
        lock (_gate) _settings.SetString(KeyLastEndedCheckUtc, FormatUtc(now));

        // Network errors get no grace here; the subscription stays lapsed until a Valid result.
        if (await ValidateAsync(ct).ConfigureAwait(false) != LicenseApiOutcome.Valid)
            return LicenseGraceDecision.ProOff;

        lock (_gate)
        {
            // Reads the stored plan, which the ValidateAsync call above may have just updated.
            var plan = LicensePlan.Normalize(_settings.GetString(KeyPlan));
            _settings.SetInt(KeyProActive, 1);
            _settings.Delete(KeySubscriptionEnded);
            _settings.Delete(KeyLastEndedCheckUtc);
            // ActivatedUtc survived the lapse, so the resumed status keeps the original activation
            // time.
            _status = new LicenseStatus(LicenseTier.Pro, ParseUtc(_settings.GetString(KeyActivatedUtc)), false, plan);
        }
        _log?.Line("License: subscription resumed (renewal went through)");
        return LicenseGraceDecision.ProOn;
    }

    // MARK: - Internals

    /// <summary>Plan persisted locally (the /license/validate response is the source of truth); null removes it.</summary>
    private void StorePlan(string? plan)
    {
        if (plan is null) _settings.Delete(KeyPlan);
        else _settings.SetString(KeyPlan, plan);
    }

    /// <summary>Best-effort local diagnostic for the resolved entitlement; it never gates entitlement.</summary>
    private void RecordDiagnostic(LicenseEntitlementResult entitlement)
    {
        // Overwritten even with null, so this only ever reflects the latest resolution.
        LastEntitlementDiagnostic = entitlement.Diagnostic;
        if (entitlement.Diagnostic is not null)
            _log?.Line($"License: entitlement diagnostic — {entitlement.Diagnostic}");
    }

    /// <summary>Remove all license state and downgrade to Free.</summary>
    private void ClearState()
    {
        lock (_gate)
        {
            _settings.Delete(KeyLicenseKey);
            _settings.Delete(KeyInstanceId);
            _settings.Delete(KeyLastValidatedUtc);
            _settings.Delete(KeyActivatedUtc);
            _settings.Delete(KeyEntitlementSource);
            _settings.Delete(KeyPlan);
            _settings.Delete(KeySubscriptionEnded);
            _settings.Delete(KeyLastEndedCheckUtc);
            // KeyEverPaid deliberately NOT deleted (lifetime receipt).
            _settings.SetInt(KeyProActive, 0);
            _status = LicenseStatus.Free;
        }
    }

    /// <summary>
    /// The round-trip format keeps the UTC kind, so ParseUtc with RoundtripKind reads the same
    /// instant back.
    /// </summary>
    private static string FormatUtc(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparseable input gives null. A value without an offset parses as unspecified kind
    /// and is converted as if local.
    /// </summary>
    private static DateTime? ParseUtc(string? s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;
}

/// <summary>
/// The single place that decides "is this a Pro feature and is the user allowed?". Every gated action asks
/// <c>license.CurrentStatus.Allows(LicenseTier.Pro)</c> instead of tangling the tier check into feature code.
/// </summary>
public static class LicenseTierGate
{
    /// <summary>True when the status satisfies the required tier (a Pro requirement needs Pro).</summary>
    public static bool Allows(this LicenseStatus status, LicenseTier requiredTier) => requiredTier switch
    {
        LicenseTier.Free => true,
        LicenseTier.Pro => status.Tier == LicenseTier.Pro,
        _ => false,
    };

    /// <summary>Convenience over <see cref="ILicenseService.CurrentStatus"/>.</summary>
    public static bool Allows(this ILicenseService license, LicenseTier requiredTier) => license.CurrentStatus.Allows(requiredTier);
}
