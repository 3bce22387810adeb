using System.Globalization;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Licensing.Purchase;

/// Collecting a purchase by claim.
///
/// A fresh claim id is made on this machine for every checkout. While the window is open we poll POST /license/claim. When it
/// answers with a key, the key is stored right away, then handed to activation. If activation does not work on this attempt
/// the key stays held and later polls only retry that, no longer going over the network for it. The claim is discarded once
/// the key is received, and on top of that it is dropped once it is 24 hours old.
public sealed class ClaimPoller
{
    // how often the held purchase is checked while its window is open (backed off to ten times this on a 429)
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

    // how long the claim is worth keeping
    public static readonly TimeSpan ClaimLifetime = TimeSpan.FromHours(24);

    public const string ClaimKey = "purchase.claim";
    public const string ClaimCreatedKey = "purchase.claimCreatedUtc";
    public const string HeldKeyKey = "purchase.heldKey";

    private readonly ISettingsStore _settings;
    private readonly ClaimClient _client;
    private readonly ILicenseService _license;
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;
    private readonly Action<string, object?>? _track;
    private readonly ILog? _log;

    /// Throttling slows the poll to the back-off interval until a redemption answers without a 429.
    private volatile bool _rateLimited;

    /// One redemption at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClaimPoller(
        ISettingsStore settings,
        ClaimClient client,
        ILicenseService license,
        TimeProvider? time = null,
        TimeSpan? pollInterval = null,
        Action<string, object?>? telemetry = null,
        ILog? log = null)
    {
        _settings = settings;
        _client = client;
        _license = license;
        _time = time ?? TimeProvider.System;
        _interval = pollInterval ?? DefaultPollInterval;
        _track = telemetry;
        _log = log;
    }

    /// The id of a purchase still being collected, nothing once it has gone past its lifetime.
    public string? PendingClaim => LoadPending(dropExpired: false);

    /// The key already collected but not yet accepted by this install (activation has not gone through yet). Later polls
    /// retry exactly that instead of going over the network again.
    public string? HeldKey => _settings.GetString(HeldKeyKey);

    /// A fresh claim for a checkout about to open, stored together with the time it was made.
    public string BeginPurchase()
    {
        var claim = CheckoutReference.NewClaim();
        _settings.SetString(ClaimKey, claim);
        _settings.SetString(ClaimCreatedKey, _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture));
        return claim;
    }

    /// Polls the pending purchase for as long as the window stays open. The window's own close ends this via cancellation;
    /// nothing reaches the caller as an exception either way.
    public async Task<ClaimPollOutcome> PollWhileOpenAsync(CancellationToken windowOpen)
    {
        try
        {
            while (true)
            {
                var check = await CheckOnceAsync(windowOpen).ConfigureAwait(false);
                if (check != ClaimPollOutcome.Waiting)
                    return check;
                // Cancelling the window token interrupts the delay itself, so closing the window
                // ends the loop without waiting out the interval.
                await Task.Delay(_rateLimited ? _interval * 10 : _interval, windowOpen).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return ClaimPollOutcome.Cancelled;
        }
        catch (Exception exception)
        {
            // Only the exception type is logged, never its message, and the poll reports Waiting
            // so the caller can try again later.
            TryLog("[purchase] poll failed: " + exception.GetType().Name); // the type only
            return ClaimPollOutcome.Waiting;
        }
    }

    /// One poll. Never throws apart from the cancellation, which always propagates.
    public async Task<ClaimPollOutcome> CheckOnceAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var held = _settings.GetString(HeldKeyKey);
            if (!string.IsNullOrEmpty(held))
            {
                // A held key is dropped without activating when the install is already Pro and
                // reported as Activated, so polling stops.
                if (_license.CurrentStatus.Tier == LicenseTier.Pro)
                {
                    Clear(HeldKeyKey);
                    TryLog("[purchase] dropped a held key: this install is already Pro");
                    return ClaimPollOutcome.Activated;
                }
                return await ActivateAsync(held, ct).ConfigureAwait(false);
            }

            // Held keys are handled above first, so a poll never redeems the claim again while a
            // collected key is waiting for activation.
            var claim = LoadPending(dropExpired: true, out var expired);
            if (claim is null)
                return expired ? ClaimPollOutcome.Expired : ClaimPollOutcome.NoClaim;

            var result = await _client.RedeemAsync(claim, ct).ConfigureAwait(false);
            // Every answer resets the flag, so one non-429 reply returns the loop to the normal
            // interval; with the default 3 s, throttling stretches the wait to 30 s.
            _rateLimited = result.Outcome == ClaimOutcome.RateLimited;
            // NotReady, Unknown and RateLimited all keep the loop waiting; only a Ready result
            // with a key moves on.
            if (result.Outcome != ClaimOutcome.Ready || result.LicenseKey is null)
                return ClaimPollOutcome.Waiting;

            // The key is stored before the claim is cleared and before activation, so a crash or
            // failed activation after this point still leaves the key held for the next poll
            // rather than lost with the claim.
            _settings.SetString(HeldKeyKey, result.LicenseKey);
            Clear(ClaimKey, ClaimCreatedKey);
            Track("license_claim_received", new { plan = result.Plan });
            return await ActivateAsync(result.LicenseKey, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// The window closed: one fallback record for a purchase still pending. The claim stays stored, so a later poll within
    /// its lifetime can still collect the key.
    public void NoteWindowClosed()
    {
        if (PendingClaim is not null)
            Track("license_claim_fallback", new { reason = "window_closed" });
    }

    private async Task<ClaimPollOutcome> ActivateAsync(string key, CancellationToken ct)
    {
        var attempt = await _license.ActivateForClaimAsync(key, ct).ConfigureAwait(false);
        if (attempt.Ok)
        {
            Clear(HeldKeyKey, ClaimKey, ClaimCreatedKey);
            Track("license_auto_activated", null);
            return ClaimPollOutcome.Activated;
        }

        // A permanent refusal drops the held key but leaves the already-cleared claim gone, so
        // nothing further is polled for this purchase; a transient failure keeps the key for the
        // next poll.
        if (attempt.Permanent)
        {
            Clear(HeldKeyKey);
            Track("license_claim_fallback", new { reason = "activation_rejected" });
            TryLog("[purchase] the collected key was refused for good; dropped it");
            return ClaimPollOutcome.Rejected;
        }

        TryLog("[purchase] collected the key but activation did not succeed yet; it will be retried");
        return ClaimPollOutcome.KeyHeld;
    }

    /// The stored claim when it is still usable. One past its lifetime is dropped (when asked) and reported with expired set,
    /// so the caller can tell "nothing pending" from "stopped waiting"; a malformed one is treated as nothing there.
    private string? LoadPending(bool dropExpired) => LoadPending(dropExpired, out _);

    private string? LoadPending(bool dropExpired, out bool expired)
    {
        expired = false;
        var claim = _settings.GetString(ClaimKey);
        if (!CheckoutReference.IsValidClaim(claim))
            return null;

        var created = DateTimeOffset.TryParse(_settings.GetString(ClaimCreatedKey), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : (DateTimeOffset?)null;
        // A missing or unreadable creation time counts as infinitely old, so such a claim is
        // treated as expired rather than kept forever.
        var age = created.HasValue ? _time.GetUtcNow() - created.Value : TimeSpan.MaxValue;
        // The comparison is inclusive: a claim exactly 24 hours old is already expired.
        if (age >= ClaimLifetime)
        {
            expired = true;
            // PendingClaim passes false here, so reading it never deletes the claim or records a
            // fallback; only a real poll does.
            if (dropExpired)
            {
                Clear(ClaimKey, ClaimCreatedKey);
                Track("license_claim_fallback", new { reason = "expired" });
            }
            return null;
        }

        return claim;
    }

    private void Clear(params string[] keys)
    {
        foreach (var key in keys)
            _settings.Delete(key);
    }

    private void Track(string name, object? args)
    {
        // Tracking and logging failures are swallowed so they can never break a poll or lose a
        // collected key.
        try { _track?.Invoke(name, args); } catch { }
    }

    private void TryLog(string message)
    {
        try { _log?.Line(message); } catch { }
    }
}
