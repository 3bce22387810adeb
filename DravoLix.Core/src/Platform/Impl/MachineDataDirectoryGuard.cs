using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// The property that has to hold on a shared machine is that everything below the machine data
/// root was created by SYSTEM or by an administrator.
/// <para>
/// <see cref="MachineScopedAppPaths.EnsureDataDirectories"/> applies the protected ACL only when
/// it <b>creates</b> the directory, so a directory that already existed never gets it.
/// </para>
/// <para>
/// This guard closes that gap. When asked to, it makes SYSTEM the owner of the root and rewrites
/// its DACL unconditionally. It then checks that the root is owned by SYSTEM or Administrators
/// and removes every item below it that is not: an ACL cannot un-read data that a standard user
/// got to, and a file that predates the fix must not be given the benefit of the doubt.
/// </para>
/// </summary>
public static class MachineDataDirectoryGuard
{
    /// <summary>The only owners a machine catalogue may have.</summary>
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// SecurityIdentifier compares by value, so these instances can be checked with == against any
    /// SID that is read back.
    /// </summary>
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Optionally takes ownership of <paramref name="root"/> as SYSTEM and rewrites its DACL, then
    /// removes anything below it that was not created by SYSTEM or Administrators.
    /// </summary>
    /// <param name="root">The machine data root to secure.</param>
    /// <param name="applyAcl">
    /// Rewrite the DACL and change the owner. True for the process that must produce a protected
    /// tree; false for a caller that only wants the ownership probe and the sweep.
    /// </param>
    /// <param name="ownerOf">Owner reader; defaulted so the guard is testable without real users.</param>
    /// <param name="isTrustedOwner">Owner predicate; defaulted to SYSTEM/Administrators.</param>
    public static MachineDataGuardResult EnsureSecure(
        string root,
        bool applyAcl = true,
        Func<string, SecurityIdentifier?>? ownerOf = null,
        Func<SecurityIdentifier, bool>? isTrustedOwner = null)
    {
        ownerOf ??= ReadOwner;
        isTrustedOwner ??= IsTrustedByDefault;
        var messages = new List<string>();

        try
        {
            // Creating an existing directory does nothing; this only ensures the owner probe has
            // something to read.
            Directory.CreateDirectory(root);
        }
        catch (Exception ex)
        {
            messages.Add($"could not create {root}: {ex.GetType().Name}");
            return new MachineDataGuardResult(false, 0, messages);
        }

        // Checked before any owner or DACL change and before the sweep, so nothing is written onto
        // or walked through a link target.
        if (IsReparsePoint(root))
        {
            messages.Add("machine data root is a reparse point - refusing to trust it");
            return new MachineDataGuardResult(false, 0, messages);
        }

        // With applyAcl false the root is left untouched and the verdict rests only on the owner
        // probe.
        if (applyAcl && !TryTakeOwnershipAndProtect(root, messages))
            return new MachineDataGuardResult(false, 0, messages);

        // The whole point: prove SYSTEM/Administrators own it, or the machine catalogue refuses.
        var owner = ownerOf(root);
        // An owner that cannot be read (null) counts as untrusted.
        if (owner is null || !isTrustedOwner(owner))
        {
            messages.Add("machine data root is not owned by SYSTEM or Administrators");
            return new MachineDataGuardResult(false, 0, messages);
        }

        var removed = SweepUntrusted(root, ownerOf, isTrustedOwner, messages);

        return new MachineDataGuardResult(true, removed, messages);
    }

    /// <summary>
    /// Whether <paramref name="actual"/> is the same directory as <paramref name="expected"/>,
    /// compared as full paths, ignoring case and trailing separators.
    /// </summary>
    public static bool IsExpectedExtractionBase(string actual, string expected)
    {
        // Only actual is checked here; an empty or invalid expected makes GetFullPath throw and
        // the result is false. Example: "C:\Data\" and "c:\data" match.
        if (string.IsNullOrWhiteSpace(actual))
            return false;
        try
        {
            var a = Path.GetFullPath(actual).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var e = Path.GetFullPath(expected).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, e, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // ---- internals ------------------------------------------------------------------

    /// <summary>
    /// Deletes every entry below <paramref name="directory"/> that is a reparse point or is not
    /// owned by SYSTEM or Administrators. Pre-existing items are removed the same way: a directory
    /// with Full Control for a standard user cannot be made trustworthy by writing SYSTEM into its ACL.
    /// </summary>
    private static int SweepUntrusted(
        string directory,
        Func<string, SecurityIdentifier?> ownerOf,
        Func<SecurityIdentifier, bool> isTrustedOwner,
        List<string> messages)
    {
        var removed = 0;
        IEnumerable<string> entries;
        try
        {
            // The listing is copied before any deletion, so removals cannot disturb the
            // enumeration. An unreadable folder ends its branch with 0 instead of throwing.
            entries = Directory.EnumerateFileSystemEntries(directory).ToList();
        }
        catch (Exception ex)
        {
            messages.Add($"could not enumerate a folder: {ex.GetType().Name}");
            return 0;
        }

        foreach (var entry in entries)
        {
            var isDirectory = Directory.Exists(entry);
            var owner = ownerOf(entry);
            // A reparse point is untrusted whatever its owner, so a trusted-looking link is never
            // descended into.
            var trusted = !IsReparsePoint(entry) && owner is not null && isTrustedOwner(owner);

            if (!trusted)
            {
                if (TryDelete(entry, isDirectory))
                    removed++;
                else
                    messages.Add("could not remove an untrusted item");
                continue;
            }

            // Recursion only enters trusted, non-reparse directories; an untrusted one was already
            // removed whole.
            if (isDirectory)
                removed += SweepUntrusted(entry, ownerOf, isTrustedOwner, messages);
        }

        // Nested counts are added to the parent's count, so one removal shows up in several
        // messages: 2 removed in a child plus 1 at the root gives "removed 2" and then "removed
        // 3".
        if (removed > 0)
            messages.Add($"removed {removed} item(s) not created by SYSTEM or an administrator");
        return removed;
    }

    private static bool TryDelete(string path, bool isDirectory)
    {
        try
        {
            // Never recurse through a reparse point: that would delete whatever it points at.
            if (IsReparsePoint(path))
            {
                // Non-recursive delete removes only the link entry itself.
                if (isDirectory)
                    Directory.Delete(path, recursive: false);
                else
                    File.Delete(path);
                return true;
            }
            if (isDirectory)
                Directory.Delete(path, recursive: true);
            else
                File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// SYSTEM as owner first, then the protected DACL. A failure to set the owner aborts before
    /// any ACL is applied.
    /// </summary>
    private static bool TryTakeOwnershipAndProtect(string root, List<string> messages)
    {
        try
        {
            var dirInfo = new DirectoryInfo(root);
            var acl = new DirectorySecurity();
            // Only the owner section is set on this fresh descriptor, so this call changes the
            // owner and leaves the DACL for the next step.
            acl.SetOwner(LocalSystem);
            dirInfo.SetAccessControl(acl);
        }
        catch (Exception ex)
        {
            messages.Add($"could not take ownership of the machine data root: {ex.GetType().Name}");
            return false;
        }

        if (!MachineScopedAppPaths.TryApplyMachineAcl(root))
        {
            messages.Add("could not apply the protected ACL to the machine data root");
            return false;
        }
        return true;
    }

    private static bool IsTrustedByDefault(SecurityIdentifier sid) =>
        sid == LocalSystem || sid == Administrators;

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static SecurityIdentifier? ReadOwner(string path)
    {
        try
        {
            bool isDirectory = Directory.Exists(path);
            var owner = isDirectory
                ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner)
                    .GetOwner(typeof(SecurityIdentifier))
                : new FileInfo(path).GetAccessControl(AccessControlSections.Owner)
                    .GetOwner(typeof(SecurityIdentifier));
            return owner as SecurityIdentifier;
        }
        catch
        {
            // Null means the owner is unknown; callers treat that as untrusted.
            return null;
        }
    }
}
