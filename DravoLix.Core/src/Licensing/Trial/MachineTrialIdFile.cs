using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// Reads and writes the machine-wide trial-identity.json in the given directory.
/// A stored ID is only trusted when the file is not a reparse point and is owned by SYSTEM or Administrators.
/// The file holds only the trial ID.
/// </summary>
public static class MachineTrialIdFile
{
    public const string FileName = "trial-identity.json";
    public const string LicenceStateFileName = "license-verification.json";
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public static string? Read(string machineDirectory, Func<string, SecurityIdentifier?>? ownerOf = null)
    {
        try
        {
            var path = Path.Combine(machineDirectory, FileName);
            // A missing file or a reparse point yields null, so links cannot redirect the read
            // elsewhere.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            var owner = (ownerOf ?? ReadOwner)(path);
            // Only SYSTEM or Administrators as owner counts; any other or unreadable owner makes
            // the stored ID untrusted.
            if (owner is null || (owner != LocalSystem && owner != Administrators)) return null;
            var payload = JsonSerializer.Deserialize<Payload>(File.ReadAllText(path));
            // A file that parses but holds an invalid ID is treated the same as no file.
            return payload is not null && TrialClient.IsValidId(payload.TrialId) ? payload.TrialId : null;
        }
        catch
        {
            // Any I/O, access or JSON failure reads as no stored ID.
            return null;
        }
    }

    /// <summary>Returns an already stored trusted ID; otherwise writes the given ID through a temporary file
    /// and returns it. Returns null on an invalid ID or any failure.</summary>
    public static string? WriteOnce(string machineDirectory, string trialId, Func<string, SecurityIdentifier?>? ownerOf = null)
    {
        try
        {
            if (!TrialClient.IsValidId(trialId)) return null;
            // An existing trusted ID wins, so the first valid ID written stays fixed for the
            // machine.
            var existing = Read(machineDirectory, ownerOf);
            if (existing is not null) return existing;
            Directory.CreateDirectory(machineDirectory);
            var path = Path.Combine(machineDirectory, FileName);
            // A unique temporary name keeps concurrent writers from sharing one partial file.
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, JsonSerializer.Serialize(new Payload(trialId)));
            // The move replaces any untrusted file in one step, so readers never see half-written
            // JSON.
            File.Move(temp, path, true);
            return trialId;
        }
        catch
        {
            return null;
        }
    }
    private static SecurityIdentifier? ReadOwner(string path)
    {
        // Failing to read the owner returns null, which Read treats as untrusted.
        try { return new FileInfo(path).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier; }
        catch { return null; }
    }
    private sealed record Payload(string TrialId);
}
