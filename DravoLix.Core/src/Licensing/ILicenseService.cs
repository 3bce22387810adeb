namespace DravoLix.Core.Licensing;

/// <summary>
/// The licence as the whole program sees it: every Pro gate reads <see cref="CurrentStatus"/>, the licence
/// dialog activates and deactivates through it, and the purchase flow hands it the collected key.
/// </summary>
public interface ILicenseService
{
    /// <summary>The paid state with an open trial applied on top.</summary>
    LicenseStatus CurrentStatus { get; }

    /// <summary>The stored license key while Pro; null otherwise.</summary>
    string? LicenseKey { get; }

    /// <summary>The instance id the server issued for this PC while Pro; null otherwise.</summary>
    string? InstanceId { get; }

    /// <summary>Which product the stored entitlement came from; null when none is stored.</summary>
    LicenseEntitlementSource? CurrentEntitlementSource { get; }

    /// <summary>The note left by the latest entitlement resolution, null when it had nothing to report.</summary>
    string? LastEntitlementDiagnostic { get; }

    /// <summary>Activate a license key for this PC; Ok is true once the server has confirmed it.</summary>
    Task<(bool Ok, string Detail)> ActivateAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>
    /// Activate a key collected by the purchase claim; also tells a permanent refusal from one worth retrying.
    /// </summary>
    Task<ActivationAttempt> ActivateForClaimAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>Release this PC's seat and clear the local licence state.</summary>
    Task<(bool Ok, string Detail)> DeactivateAsync(CancellationToken ct = default);
}

/// <summary>Where a Pro entitlement comes from.</summary>
public enum LicenseEntitlementSource
{
    /// <summary>A Tier1Stretch Pro key, carried over into DravoLix Pro.</summary>
    Tier1StretchPro,

    /// <summary>A DravoLix Pro key.</summary>
    DravoLixPro,

    /// <summary>A product identifier this build does not know.</summary>
    Unknown,
}
