using DravoLix.Core.Licensing;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>
/// Maps a public license API response to a
/// suite tier. The 2026-07-28 public promise states that Tier1Stretch Pro
/// entitlements "carryover" into DravoLix Pro — but the documented
/// <c>/license/activate</c> and <c>/license/validate</c> response contract has
/// no product identifier at all today (Tier1Stretch is the only product that
/// can currently issue a key, so every valid response is a Tier1Stretch Pro
/// entitlement). When the payload does carry an explicit product identifier,
/// trust it; when it doesn't, honor the license as Pro (Tier1Stretch carryover)
/// and surface the absence of an explicit identifier as a diagnostic rather
/// than silently downgrading a paying customer over a payload field that
/// predates the suite. The safe default on genuinely ambiguous payloads is
/// therefore Pro-on, not Free.
/// </summary>
public readonly record struct LicenseEntitlementResult(
    LicenseTier Tier,
    LicenseEntitlementSource Source,
    string? Diagnostic);

/// <summary>
/// Every branch returns Pro; callers tell the cases apart only by Source and Diagnostic.
/// </summary>
public static class LicenseEntitlementResolver
{
    /// <summary>
    /// Resolves a suite tier from a license API response's optional product
    /// identifier. Known Tier1Stretch identifiers resolve to Pro; an explicit
    /// DravoLix Pro identifier resolves to Pro; a missing identifier (the
    /// case today, given the documented license contract) still resolves to Pro
    /// on the Tier1Stretch-carries-to-Suite-Pro basis; an explicit but
    /// unrecognized identifier also resolves to Pro while reporting the
    /// unrecognized value as a diagnostic — never silently to a lower tier.
    /// </summary>
    public static LicenseEntitlementResult Resolve(string? productId, LicenseEntitlementConfig? config = null)
    {
        // With no config, "dravolix" is the recognized suite identifier.
        config ??= LicenseEntitlementConfig.Default;
        if (string.IsNullOrWhiteSpace(productId))
        {
            return new LicenseEntitlementResult(
                LicenseTier.Pro,
                LicenseEntitlementSource.Tier1StretchPro,
                "License API response did not include a product identifier (expected: the documented "
                + "/license/activate and /license/validate contract does not return one today). "
                + "Tier1Stretch is the only product that can currently issue a key, so this license is "
                + "honored as a Tier1Stretch Pro entitlement carrying over into DravoLix Pro per the "
                + "2026-07-28 public promise.");
        }

        // Matching trims and ignores case, so " Tier1Stretch " resolves as Tier1Stretch.
        var id = productId.Trim();
        // The Tier1Stretch identifier is a constant and is checked before any configured suite
        // identifier.
        if (string.Equals(id, LicenseEntitlementConfig.Tier1StretchProductId, StringComparison.OrdinalIgnoreCase))
            return new LicenseEntitlementResult(LicenseTier.Pro, LicenseEntitlementSource.Tier1StretchPro, null);
        // When SuiteProProductId is null, even "dravolix" falls through to Unknown.
        if (config.SuiteProProductId is not null && string.Equals(id, config.SuiteProProductId, StringComparison.OrdinalIgnoreCase))
            return new LicenseEntitlementResult(LicenseTier.Pro, LicenseEntitlementSource.DravoLixPro, null);

        return new LicenseEntitlementResult(
            LicenseTier.Pro,
            LicenseEntitlementSource.Unknown,
            $"License API returned an unrecognized product identifier '{id}'. Honoring the license as Pro "
            + "rather than downgrading a possibly-paying customer over an API shape this build doesn't "
            + "recognize — flag for review.");
    }
}

public sealed class LicenseEntitlementConfig
{
    public const string Tier1StretchProductId = "tier1stretch";
    public const string DravoLixProductId = "dravolix";

    public string? SuiteProProductId { get; }

    public LicenseEntitlementConfig(string? suiteProProductId = DravoLixProductId)
    {
        // Empty or whitespace becomes null, which turns off suite identifier matching.
        SuiteProProductId = string.IsNullOrWhiteSpace(suiteProProductId) ? null : suiteProProductId;
    }

    public static LicenseEntitlementConfig Default { get; } = new(DravoLixProductId);
}
