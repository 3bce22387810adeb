namespace DravoLix.Core.Licensing.Impl;

public static class LicenseGrace
{
    public const int RevalidateAfterDays = 14;
    /// <summary>Subscription plans require revalidation every day.</summary>
    public const int SubscriptionRevalidateAfterDays = 1;
    public const int OfflineGraceDays = 45;

    /// <summary>
    /// Strictly greater: exactly 14 days (or 1 for a subscription) since the last validation does
    /// not yet trigger a recheck.
    /// </summary>
    public static bool ShouldRevalidate(DateTime nowUtc, DateTime lastValidatedUtc, string? plan = null)
        => (nowUtc - lastValidatedUtc) > TimeSpan.FromDays(LicensePlan.IsSubscription(plan)
            ? SubscriptionRevalidateAfterDays : RevalidateAfterDays);

    public static LicenseGraceDecision Decide(DateTime nowUtc, DateTime lastValidatedUtc, LicenseApiOutcome outcome)
    {
        // Only Valid and Invalid decide outright. Any other outcome keeps Pro, with the stale
        // banner, through day 45 inclusive, then turns Pro off.
        return outcome switch
        {
            LicenseApiOutcome.Valid => LicenseGraceDecision.ProOn,
            LicenseApiOutcome.Invalid => LicenseGraceDecision.ProOff,
            _ => (nowUtc - lastValidatedUtc) <= TimeSpan.FromDays(OfflineGraceDays) ? LicenseGraceDecision.ProOnWithBanner : LicenseGraceDecision.ProOff
        };
    }
}

/// <summary>What the startup re-validation does with Pro.</summary>
public enum LicenseGraceDecision
{
    /// <summary>Pro stays on (or nothing needed checking).</summary>
    ProOn,

    /// <summary>The server could not be asked, inside the offline grace window: Pro stays on with a stale banner.</summary>
    ProOnWithBanner,

    /// <summary>The server refused the key, or the grace window has passed: Pro is off.</summary>
    ProOff,
}
