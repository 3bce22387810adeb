using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>The on-disk shape of the trial verification cache, which is independent of the
/// heartbeat. HighWaterUtc is the rollback floor and only ever moves forward. EndsUtc is
/// the service's answer as last received. On load it is capped at VerifiedAtUtc +
/// ServiceTrialVerifier.MaxTrialLength. A cached entry with EndsUtc == null passes no
/// trial gate.</summary>
public sealed record TrialVerificationCacheEntry(
    string TrialId,
    string State,
    DateTimeOffset? EndsUtc,
    DateTimeOffset VerifiedAtUtc,
    DateTimeOffset HighWaterUtc);

/// <summary>JSON-file implementation of <see cref="ITrialVerificationCache"/>, written
/// through a temporary file and an atomic replace. When
/// <paramref name="restrictToAdministrators"/> is set (production only), the file is ACL'd
/// to SYSTEM and Administrators. On load, the file is then refused outright unless its
/// owner is SYSTEM or Administrators.</summary>
public sealed class FileTrialVerificationCache : ITrialVerificationCache
{
    /// <summary>
    /// Compact JSON keeps the cache file to one line; the file is read back only by this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private readonly string _path;
    private readonly bool _restrictToAdministrators;
    /// <summary>
    /// Defaults to reading the NTFS owner; supplying a delegate lets the ownership check run
    /// without real ACLs.
    /// </summary>
    private readonly Func<string, SecurityIdentifier?> _ownerOf;
    /// <summary>
    /// Serializes saves within this instance so two writers never race on the final replace. Loads
    /// take no gate because the replace is atomic.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileTrialVerificationCache(
        IAppPaths appPaths,
        bool restrictToAdministrators = false,
        Func<string, SecurityIdentifier?>? ownerOf = null)
    {
        _path = Path.Combine(appPaths.DataDirectory, "trial-verification.json");
        _restrictToAdministrators = restrictToAdministrators;
        _ownerOf = ownerOf ?? ReadOwner;
    }

    private static SecurityIdentifier? ReadOwner(string path)
    {
        try
        {
            return new FileInfo(path).GetAccessControl(AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch
        {
            // A null owner fails the owner check in LoadAsync, so an ACL that cannot be read means
            // the file is ignored.
            return null; // unreadable ACL = no usable entry, never a readable one by default
        }
    }

    public async Task<TrialVerificationCacheEntry?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path)) return null;
            if (_restrictToAdministrators)
            {
                var owner = _ownerOf(_path);
                // The owner is checked before any content is read. A file planted by an ordinary
                // user never supplies a rollback floor or an end date.
                if (owner is null || (!owner.Equals(LocalSystem) && !owner.Equals(Administrators)))
                    return null; // foreign/unknown owner: do not trust the file at all
            }

            var json = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<TrialVerificationCacheEntry>(json, JsonOptions);
        }
        catch
        {
            // Callers treat null as "no cache". A bad file therefore leads to a fresh query and
            // never to an exception.
            return null; // missing or corrupt file = no cached entry
        }
    }

    public async Task SaveAsync(TrialVerificationCacheEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A unique temp name lets an interrupted save leave only a stray file. The real cache
            // is never left half-written.
            var tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            var json = JsonSerializer.Serialize(entry, JsonOptions);
            await File.WriteAllTextAsync(tempPath, json, ct).ConfigureAwait(false);
            // The ACL goes on before the move, so the file is never visible at the final path with
            // default permissions.
            if (_restrictToAdministrators)
                RestrictedFileAcl.Apply(tempPath);
            // Moving with overwrite replaces the old entry in a single step. A reader sees either
            // the old JSON or the new, never a mix.
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
