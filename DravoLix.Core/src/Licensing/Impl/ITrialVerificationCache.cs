/*
 * Declares async loading and saving of a trial verification cache entry; a load may yield null.
 */
using System.Text.Json;

namespace DravoLix.Core.Licensing.Impl;

public interface ITrialVerificationCache
{
    Task<TrialVerificationCacheEntry?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(TrialVerificationCacheEntry entry, CancellationToken ct = default);
}
