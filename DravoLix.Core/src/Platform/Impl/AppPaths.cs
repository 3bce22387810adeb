namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// The real locations: the user's data under %LOCALAPPDATA%\DravoLix, the machine data under
/// %ProgramData%\DravoLix, the install folder where the executable runs.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public string InstallDirectory => AppContext.BaseDirectory;

    public string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLix");

    public string MachineDataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DravoLix");

    public string LogFilePath => Path.Combine(DataDirectory, "logs", "dravolix.log");

    public string RestorePointDirectory => Path.Combine(DataDirectory, "restore-points");

    public string GetModuleDataDirectory(string moduleId)
    {
        if (string.IsNullOrWhiteSpace(moduleId))
            throw new ArgumentException("moduleId must be non-empty.", nameof(moduleId));
        var dir = Path.Combine(DataDirectory, "modules", moduleId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void EnsureDataDirectories()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
        Directory.CreateDirectory(RestorePointDirectory);
        Directory.CreateDirectory(Path.Combine(DataDirectory, "modules"));
    }
}
