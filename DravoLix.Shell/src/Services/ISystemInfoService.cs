namespace DravoLix.Shell.Services;

/// <summary>
/// The machine's coarse facts, read fresh on each call. A fact that can't be read comes back
/// as "unknown" (text) or 0 (numbers).
/// </summary>
public interface ISystemInfoService
{
    /// <summary>"Windows 11 23H2 (build 22631)".</summary>
    string GetOs();

    /// <summary>"intel", "amd" or the processor's own vendor string.</summary>
    string GetCpuVendor();

    /// <summary>The display adapter that runs games: a discrete NVIDIA or AMD card before any other.</summary>
    (string Vendor, string Model) GetGpu();

    /// <summary>Installed memory in whole GB.</summary>
    int GetRamGb();

    /// <summary>The primary display's current refresh rate.</summary>
    int GetDisplayHz();

    /// <summary>The system drive's kind: "NVMe", "SSD" or "HDD".</summary>
    string GetSystemDriveType();
}
