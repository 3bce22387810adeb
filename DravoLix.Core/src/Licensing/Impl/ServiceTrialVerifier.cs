using DravoLix.Core.Licensing.Trial;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>Answers one question for the service's status report: the cached trial entry,
/// independent of heartbeat age. It refreshes via the public trial/status endpoint, which
/// does not depend on the platform. When that endpoint is unreachable, a cached active
/// answer stands. Without one, the report is marked unreachable; an unknown never causes a
/// lock. Trial length is trusted from the protected cache, capped at
/// <see cref="MaxTrialLength"/> from the entry's VerifiedAtUtc.</summary>
public sealed class ServiceTrialVerifier
{
    /// <summary>The product's trial length, enforced as a trust-boundary rule: a cache
    /// entry's EndsUtc can never be more than this past the UTC clock reading it was
    /// verified against (VerifiedAtUtc).</summary>
    public static readonly TimeSpan MaxTrialLength = TimeSpan.FromDays(7);

    /// <summary>How long a cached answer is trusted before the verifier re-queries the
    /// public endpoint. Does not shorten an already-ended trial: the cached ended state
    /// short-circuits without a refresh.</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    /// <summary>The outcome of one verification. <see cref="EndsUtc"/> is the instant the
    /// trial ENDS, never a start/anchor instant. It is non-null for an active trial whose
    /// end is known and not yet past. Null means no trial gate passes (expired, not found,
    /// never started, or past its end). Unreachable means the public trial endpoint could
    /// not be used this run and no cached active answer stood in for it.</summary>
    public readonly record struct Verdict(DateTimeOffset? EndsUtc, bool Unreachable);

    private readonly TrialClient _client;
    private readonly ITrialVerificationCache _cache;
    private readonly TimeProvider _time;

    public ServiceTrialVerifier(
        TrialClient client, ITrialVerificationCache cache, TimeProvider? time = null)
    {
        _client = client;
        _cache = cache;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Caps a stored end at VerifiedAtUtc plus 7 days. For example, verified at 1 Jan 10:00 with
    /// EndsUtc 20 Jan gives 8 Jan 10:00. An edited file cannot stretch the trial.
    /// </summary>
    private static TrialVerificationCacheEntry? CapEnd(TrialVerificationCacheEntry? entry) =>
        entry is { EndsUtc: { } e } && e > entry.VerifiedAtUtc + MaxTrialLength
            ? entry with { EndsUtc = entry.VerifiedAtUtc + MaxTrialLength }
            : entry;

    /// <summary>True expiry for the trial described by <paramref name="trialId"/>; see the
    /// class doc. Throws only on cancellation.</summary>
    public async Task<DateTimeOffset?> VerifyAsync(string trialId, CancellationToken ct = default)
        => (await VerifyDetailedAsync(trialId, ct).ConfigureAwait(false)).EndsUtc;

    /// <summary>As <see cref="VerifyAsync"/>, but also reporting whether the public trial
    /// endpoint was unreachable this run so the caller can mark its report degraded.</summary>
    public async Task<Verdict> VerifyDetailedAsync(string trialId, CancellationToken ct = default)
    {
        try
        {
            if (!TrialClient.IsValidId(trialId))
                return new Verdict(null, false);

            var now = _time.GetUtcNow();
            var cached = CapEnd(await _cache.LoadAsync(ct).ConfigureAwait(false));
            bool cachedForTrial = cached is not null &&
                                  string.Equals(cached.TrialId, trialId, StringComparison.Ordinal);

            // The floor is the later of the local clock and the stored high-water mark. If the
            // clock is rolled back from the 5th to the 1st with high-water on the 5th, the 5th is
            // still used. Entries for a different trial are ignored.
            var highWater = cachedForTrial && cached!.HighWaterUtc > now ? cached.HighWaterUtc : now;

            // No refresh is needed for a known-ended trial. It is also not needed for an
            // active one whose end is known and whose cache entry is fresh (within
            // CacheLifetime, against trusted time).
            if (cachedForTrial && cached!.State == "ended")
                return new Verdict(null, Unreachable: false);
            // "now >= VerifiedAtUtc" rejects a clock set earlier than the verification time. That
            // would otherwise make the entry look fresh forever.
            if (cachedForTrial && cached!.State == "active" && cached.EndsUtc is { } cachedEnd &&
                now >= cached.VerifiedAtUtc && now - cached.VerifiedAtUtc < CacheLifetime)
            {
                // Even a fresh entry is compared with the high-water mark, not with now. Rolling
                // the clock back cannot revive an end that has already passed.
                return new Verdict(cachedEnd > highWater ? cachedEnd : null, Unreachable: false);
            }

            // A null answer means unreachable or invalid. Any exception is handled by the outer
            // catch.
            TrialStatusAnswer? answer = await _client.StatusAsync(trialId, ct).ConfigureAwait(false);

            if (answer is null)
            {
                // Unreachable/invalid: the cache answer stands (or null). Never a lock.
                if (cachedForTrial && cached!.State == "active" && cached.EndsUtc is { } keep)
                {
                    // Rewrite so the (possibly advanced) high-water mark is persisted.
                    await _cache.SaveAsync(cached with { HighWaterUtc = highWater }, ct).ConfigureAwait(false);
                    // Not unreachable: a cached active answer stands in. It still passes only
                    // while its end lies after the floor.
                    return new Verdict(keep > highWater ? keep : null, Unreachable: false);
                }
                // The caller marks its report degraded, but a null end from this method must not
                // be read as a lock.
                return new Verdict(null, Unreachable: true);
            }

            // Let the service's UTC clock move the high-water mark past a local clock that
            // was rolled back or frozen.
            if (answer.ServerNowUtc is { } serverNowUtc && serverNowUtc > highWater)
                highWater = serverNowUtc;

            // A "none" entry is saved so the floor persists, even when no trial applies.
            if (!answer.Found || answer.Arm != "trial" || answer.EndsUtc is not { } endsUtc)
            {
                // Not found, not the trial arm, or no known end: no trial gate passes.
                await _cache.SaveAsync(
                    new TrialVerificationCacheEntry(trialId, State: "none", EndsUtc: null,
                        VerifiedAtUtc: now, HighWaterUtc: highWater),
                    ct).ConfigureAwait(false);
                return new Verdict(null, Unreachable: false);
            }

            // The service's state alone is not enough. An end at or before the floor counts as
            // ended, so skewed clocks cannot keep a trial active.
            bool active = answer.State == "active" && endsUtc > highWater;
            await _cache.SaveAsync(
                new TrialVerificationCacheEntry(
                    trialId, active ? "active" : "ended", endsUtc, VerifiedAtUtc: now, highWater),
                ct).ConfigureAwait(false);
            // "ended" entries short-circuit future calls without a query, so an ended trial stays
            // ended for as long as the cache lasts.
            return new Verdict(active ? endsUtc : null, Unreachable: false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Cancellation is rethrown so shutdown is not reported as an outage.
            return new Verdict(null, Unreachable: true); // any failure counts as unreachable, never a lock
        }
    }
}
