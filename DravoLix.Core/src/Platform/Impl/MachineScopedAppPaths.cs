using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// <see cref="IAppPaths"/> wrapper that redirects the mutable data (catalogue, restore points,
/// module data, the service's own log) to the inner paths' <c>MachineDataDirectory</c>, a
/// machine-wide location protected for SYSTEM and administrators.
/// <c>InstallDirectory</c> passes through to the inner, real paths. Lets a process without an
/// interactive user profile use the machine location without any call site changing: it simply
/// receives this wrapper in place of the raw paths.
/// </summary>
public sealed class MachineScopedAppPaths : IAppPaths
{
    private readonly IAppPaths _inner;

    public MachineScopedAppPaths(IAppPaths inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public string InstallDirectory => _inner.InstallDirectory;

    /// <summary>
    /// DataDirectory and MachineDataDirectory both resolve to the inner machine location, so every
    /// derived path below lands under the protected root.
    /// </summary>
    public string DataDirectory => _inner.MachineDataDirectory;

    public string MachineDataDirectory => _inner.MachineDataDirectory;

    public string LogFilePath => Path.Combine(DataDirectory, "logs", "dravolix-service.log");

    public string RestorePointDirectory => Path.Combine(DataDirectory, "restore-points");

    public string GetModuleDataDirectory(string moduleId)
    {
        if (string.IsNullOrWhiteSpace(moduleId))
            throw new ArgumentException("moduleId must be non-empty.", nameof(moduleId));
        var dir = Path.Combine(DataDirectory, "modules", moduleId);
        // Creation failures are swallowed, so the returned path may not exist.
        TryCreateDirectory(dir);
        return dir;
    }

    public void EnsureDataDirectories()
    {
        // Probed before creating, so only a directory this call creates gets the ACL.
        var machineDataDirExisted = Directory.Exists(DataDirectory);
        TryCreateDirectory(DataDirectory);
        // Applied before the subfolders are created, so they inherit it.
        if (!machineDataDirExisted)
            TryApplyMachineAcl(DataDirectory);
        TryCreateDirectory(Path.GetDirectoryName(LogFilePath));
        TryCreateDirectory(RestorePointDirectory);
        TryCreateDirectory(Path.Combine(DataDirectory, "modules"));
    }

    /// <summary>
    /// Test seam: the protected-ACL step <c>EnsureDataDirectories</c> applies
    /// once at directory creation, factored so the DACL shape — SYSTEM Full
    /// Control, Administrators Full Control, Authenticated Users read/traverse —
    /// is verifiable against a temporary directory. Returns false on any failure.
    /// Authenticated Users get read access so a standard-user process can
    /// still read the catalogue.
    /// </summary>
    public static bool TryApplyMachineAcl(string directory)
    {
        try
        {
            var dirInfo = new DirectoryInfo(directory);
            var acl = new DirectorySecurity();
            // Protection drops the parent's inherited ACEs without copying them, leaving exactly
            // the three rules added below.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var usersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // Container and object inheritance carry these rules to every folder and file created
            // below.
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

            acl.AddAccessRule(new FileSystemAccessRule(
                systemSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                adminsSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                usersSid, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));

            // Only the DACL was set on this descriptor; the owner is left unchanged.
            dirInfo.SetAccessControl(acl);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryCreateDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            Directory.CreateDirectory(path);
        }
        catch
        {
        }
    }
}
