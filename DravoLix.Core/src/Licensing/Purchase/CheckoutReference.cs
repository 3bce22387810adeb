using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DravoLix.Core.Licensing.Purchase;

/// <summary>
/// The purchase link's attribution vocabulary. Pure and platform-free.
/// </summary>
public static class CheckoutReference
{
    /// <summary>Trial acceptances.</summary>
    public const string ArmTrial = "t";

    /// <summary>Deterministic end-of-trial holdout cohort.</summary>
    public const string ArmHoldout = "h";

    /// <summary>Non-acceptance arms (everything else).</summary>
    public const string ArmNone = "n";

    private static readonly Regex ClaimRe = new(
        "^[0-9a-f]{32}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PartnerRe = new(
        "^[a-z0-9][a-z0-9-]{1,22}[a-z0-9]$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SurfaceRe = new(
        "^[a-z0-9-]{1,30}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Only the shape of a plan id is checked here.
    private static readonly Regex PlanRe = new(
        "^[a-z0-9-]{1,24}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Random, carries nothing identifying.</summary>
    public static string NewClaim() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static bool IsValidClaim(string? claim) =>
        claim is not null && ClaimRe.IsMatch(claim);

    public static bool IsValidPlanId(string? plan) =>
        plan is not null && PlanRe.IsMatch(plan);

    /// <summary>Maps the string-typed arm to its code ("trial" is the only acceptance arm).</summary>
    public static string ArmCode(string? arm) => arm switch
    {
        "trial" => ArmTrial,
        "holdout" => ArmHoldout,
        _ => ArmNone,
    };

    /// <summary>
    /// Lowercased, underscores→dashes, validated against the surface grammar;
    /// null when absent or invalid.
    /// </summary>
    public static string? SurfaceToken(string? surface)
    {
        // Null and empty both mean no surface; whitespace is left to fail the grammar.
        if (string.IsNullOrEmpty(surface))
        {
            return null;
        }
        // Example: "Tray_Menu" becomes "tray-menu".
        var token = surface.ToLowerInvariant().Replace('_', '-');
        return SurfaceRe.IsMatch(token) ? token : null;
    }

    /// <summary>
    /// A prefix-less reference for partner-only identity, the full format when a
    /// claim, arm or surface is present, null when there is nothing to stamp.
    /// </summary>
    /// <remarks>
    /// A claim without an arm coerces the arm to none.
    /// </remarks>
    public static string? Compose(string? partner, string? claim, string? arm, string? surface)
    {
        // Partners must be 3 to 24 characters, not starting or ending with a dash; anything else
        // is dropped rather than rejected.
        var p = partner?.Trim().ToLowerInvariant();
        var p2 = p is not null && PartnerRe.IsMatch(p) ? p : null;
        var c = IsValidClaim(claim) ? claim : null;
        // Only the short codes are accepted here; a long arm name such as "trial" must go through
        // ArmCode first or it is dropped.
        var a = arm is ArmTrial or ArmHoldout or ArmNone ? arm : null;
        var s = SurfaceToken(surface);
        if (c is not null && a is null)
        {
            a = ArmNone;
        }
        // A partner alone is returned bare, e.g. "acme" rather than "t1_p-acme".
        if (p2 is not null && c is null && a is null && s is null)
        {
            return p2;
        }
        if (p2 is null && c is null && a is null && s is null)
        {
            return null;
        }
        // Segments always appear in the order p, c, a, s, each with its letter prefix, e.g.
        // "t1_c-<claim>_a-n".
        var composed = "t1";
        if (p2 is not null) composed += "_p-" + p2;
        if (c is not null) composed += "_c-" + c;
        if (a is not null) composed += "_a-" + a;
        if (s is not null) composed += "_s-" + s;
        return composed;
    }

    /// <summary>
    /// The buy link with the same metadata as parameters in the URL fragment.
    /// </summary>
    public static string BuyUrl(string? baseUrl, string planId, string? claim, string? arm, string? surface)
    {
        // A valid plan id passes through as is; any other is percent-escaped rather than dropped.
        // A null base URL yields a link starting at the fragment.
        var url = baseUrl + "#plan=" + (IsValidPlanId(planId) ? planId : Uri.EscapeDataString(planId));
        if (IsValidClaim(claim))
        {
            url += "&claim=" + claim;
        }
        // The arm is always present; unknown or missing arms become "n".
        url += "&a=" + (arm is ArmTrial or ArmHoldout ? arm : ArmNone);
        var s = SurfaceToken(surface);
        if (s is not null)
        {
            url += "&s=" + s;
        }
        return url;
    }
}
