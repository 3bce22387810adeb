namespace DravoLix.Core.Upkeep;

/// <summary>
/// The results of "Run the safety check now", and one string naming each, so the UI can tell a
/// rate-limited request, an older helper and a real failure apart instead of branching on success
/// alone.
/// </summary>
public static class WatchdogRunNowOutcome
{
    /// <summary>The check ran and has finished; its receipt is ready.</summary>
    public const string Ran = "ran";

    /// <summary>The helper declined within its rate limit and did NOTHING — not a failure.</summary>
    public const string RateLimited = "rate_limited";

    /// <summary>The helper exists but does not speak or allow this operation —
    /// an older build, not a broken one.</summary>
    public const string Unsupported = "unsupported";

    /// <summary>The request could not be carried out.</summary>
    public const string Failed = "failed";

    /// <summary>
    /// Classifies a helper response. <paramref name="rateLimited"/> is the real
    /// <c>data.rate_limited</c> bit; <c>null</c> means the helper did not say, in which case a success
    /// is counted as a run rather than guessed at. The error text of a success is not consulted.
    /// </summary>
    public static string Classify(bool ok, string? error, bool? rateLimited)
    {
        if (ok)
        {
            // Only an explicit true means rate-limited; a success without the bit counts as a run.
            return rateLimited == true ? RateLimited : Ran;
        }
        // Only these two codes mark an older helper; any other error, or none at all, is a
        // failure.
        return error is "unknown_op" or "not_allowed" ? Unsupported : Failed;
    }
}
