namespace DravoLix.Core.Licensing;

/// <summary>The licence tiers a feature can require.</summary>
public enum LicenseTier
{
    Free,
    Pro,
}

/// <summary>
/// One snapshot of the licence. <see cref="NeedsStaleBanner"/> marks Pro kept inside the offline grace window;
/// <see cref="SubscriptionEnded"/> marks a lapsed subscription whose key is kept; <see cref="TrialActive"/> and
/// <see cref="TrialEndsUtc"/> carry an open trial on a Free status.
/// </summary>
public sealed record LicenseStatus(
    LicenseTier Tier,
    DateTime? ActivatedUtc,
    bool NeedsStaleBanner,
    string? Plan = null,
    bool SubscriptionEnded = false,
    bool TrialActive = false,
    DateTime? TrialEndsUtc = null)
{
    /// <summary>No licence and no trial.</summary>
    public static LicenseStatus Free { get; } = new(LicenseTier.Free, null, false);
}
