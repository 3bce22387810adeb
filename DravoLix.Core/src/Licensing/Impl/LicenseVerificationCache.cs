using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>Cached remote-settings license verification for other processes. Lives in the data directory; restricted on the service write path when configured so standard users cannot rewrite it.</summary>
public sealed record LicenseVerificationCacheEntry(string LicenseKey, string InstanceId, bool IsPro, DateTimeOffset VerifiedAtUtc);

/// <summary>Atomic JSON cache for license verification. Writes to a unique temp file, restricts it before replacing when configured; a failed read is a cache miss.</summary>
public sealed class FileLicenseVerificationCache : ILicenseVerificationCache
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _path;
    private readonly bool _restrictToAdministrators;
    /// <summary>
    /// Serializes writers within this process only; reads never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileLicenseVerificationCache(IAppPaths appPaths, bool restrictToAdministrators = false)
    {
        _path = Path.Combine(appPaths.DataDirectory, "license-verification.json");
        _restrictToAdministrators = restrictToAdministrators;
    }

    public async Task<LicenseVerificationCacheEntry?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file is a cache miss.
            if (!File.Exists(_path)) return null;
            var json = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            // A file containing JSON null also deserializes to a miss.
            return JsonSerializer.Deserialize<LicenseVerificationCacheEntry>(json, JsonOptions);
        }
        catch
        {
            return null;   // Corrupt/unavailable cache is a miss, never a failure.
        }
    }

    public async Task SaveAsync(LicenseVerificationCacheEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Waits with the caller's token. A cancellation here throws before the try block, so the
        // gate is never released without having been taken.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A unique temp name keeps concurrent writers, including those in other processes,
            // from sharing one temp file.
            var tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            var payload = JsonSerializer.Serialize(entry, JsonOptions);
            await File.WriteAllTextAsync(tempPath, payload, ct).ConfigureAwait(false);
            // Applied to the temp file, so the restriction is already in place when it takes the
            // cache's name.
            if (_restrictToAdministrators)
                RestrictedFileAcl.Apply(tempPath);
            // Readers see either the old entry or the new one, never a partial write.
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>Service-side remote verifier: validates against the license server and caches the result; a network failure falls back to the cached result for the same key and instance.</summary>
public sealed class ServiceLicenseVerifier
{
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    private readonly LicenseApiClient _apiClient;
    private readonly ILicenseVerificationCache _cache;
    private readonly TimeProvider _time;

    public ServiceLicenseVerifier(LicenseApiClient apiClient, ILicenseVerificationCache cache, TimeProvider? time = null)
    {
        _apiClient = apiClient;
        _cache = cache;
        _time = time ?? TimeProvider.System;
    }

    public async Task<bool> VerifyIsProAsync(string? licenseKey, string? instanceId, CancellationToken ct = default)
    {
        // A blank key or instance is never Pro, and neither the cache nor the network is touched.
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(instanceId)) return false;

        var cached = await _cache.LoadAsync(ct).ConfigureAwait(false);
        // An ordinal exact match; a cache for another key or instance is ignored, both for
        // freshness and for fallback.
        var sameKey = cached is not null
            && string.Equals(cached.LicenseKey, licenseKey, StringComparison.Ordinal)
            && string.Equals(cached.InstanceId, instanceId, StringComparison.Ordinal);
        if (sameKey && _time.GetUtcNow() - cached!.VerifiedAtUtc < CacheLifetime)
            return cached.IsPro;

        var result = await _apiClient.ValidateAsync(licenseKey, instanceId, ct).ConfigureAwait(false);
        switch (result.Outcome)
        {
            case LicenseApiOutcome.Valid:
                // Valid and Invalid results are both cached, so a denial is also served for a full
                // cache lifetime.
                await _cache.SaveAsync(new LicenseVerificationCacheEntry(licenseKey, instanceId, true, _time.GetUtcNow()), ct).ConfigureAwait(false);
                return true;
            case LicenseApiOutcome.Invalid:
                await _cache.SaveAsync(new LicenseVerificationCacheEntry(licenseKey, instanceId, false, _time.GetUtcNow()), ct).ConfigureAwait(false);
                return false;
            // For network errors and other outcomes, a stored Pro result for the same key and
            // instance is used at any age. With no matching entry the result is false.
            default:
                return sameKey && cached!.IsPro;
        }
    }
}
