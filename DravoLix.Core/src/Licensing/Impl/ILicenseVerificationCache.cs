namespace DravoLix.Core.Licensing.Impl;

/// <summary>
/// LoadAsync may return null, so callers must handle an absent entry.
/// </summary>
public interface ILicenseVerificationCache
{
    Task<LicenseVerificationCacheEntry?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(LicenseVerificationCacheEntry entry, CancellationToken ct = default);
}
