namespace DravoLix.Core.Platform;

/// <summary>Where the application lives and keeps its data.</summary>
public interface IAppPaths
{
    /// <summary>The folder the executable runs from.</summary>
    string InstallDirectory { get; }

    /// <summary>The user's data folder (settings, stores, logs).</summary>
    string DataDirectory { get; }

    /// <summary>The machine-wide data folder shared with the broker service.</summary>
    string MachineDataDirectory { get; }

    string LogFilePath { get; }

    string RestorePointDirectory { get; }

    /// <summary>A module's own data folder, created on first use.</summary>
    string GetModuleDataDirectory(string moduleId);

    void EnsureDataDirectories();
}
