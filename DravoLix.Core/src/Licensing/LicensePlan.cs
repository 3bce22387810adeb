namespace DravoLix.Core.Licensing;

/// <summary>
/// The canonical billing plans a licence can carry.
/// </summary>
public static class LicensePlan
{
    /// <summary>Monthly subscription.</summary>
    public const string Monthly = "monthly";

    /// <summary>Annual subscription.</summary>
    public const string Annual = "annual";

    /// <summary>One-time purchase.</summary>
    public const string Lifetime = "lifetime";

    /// <summary>
    /// Normalise an optional raw plan string to its canonical lower-case form, or <c>null</c> when the
    /// input is null/empty or not a recognised plan.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Trimming and lower-casing first means " Annual " or "MONTHLY" map to their constants.
        // Invariant casing keeps the result independent of the current culture. Null input stays
        // null through the conditional access.
        var plan = raw?.Trim().ToLowerInvariant();
        // Only the three constants pass, so the result is always canonical. IsSubscription and
        // DisplayName compare exactly and expect this form.
        return plan is Monthly or Annual or Lifetime ? plan : null;
    }

    /// <summary>True for subscription plans (monthly or annual).</summary>
    public static bool IsSubscription(string? plan) => plan is Monthly or Annual;

    /// <summary>
    /// The canonical display name for a plan, or <c>null</c> for an unrecognised/absent plan.
    /// </summary>
    public static string? DisplayName(string? plan) => plan switch
    {
        Monthly => "Monthly",
        Annual => "Annual",
        Lifetime => "Lifetime",
        _ => null,
    };
}
