namespace DravoLix.Core.Licensing.Purchase;

/// One poll's answer. LicenseKey is non-empty exactly when Outcome is ClaimOutcome.Ready. Plan is informational.
public sealed record ClaimResult(ClaimOutcome Outcome, string? LicenseKey = null, string? Plan = null);
