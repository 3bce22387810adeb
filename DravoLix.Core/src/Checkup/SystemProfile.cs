namespace DravoLix.Core.Checkup;

/// <summary>Coarse machine profile.</summary>
public sealed record SystemProfile(
    string Os,
    string CpuVendor,
    string CpuModel,
    int CpuCores,
    int CpuThreads,
    string GpuVendor,
    string GpuModel,
    int GpuVramGb,
    int RamGb,
    int RamSticks,
    int RamSpeedMts,
    int DisplayHz,
    int DisplayMaxHz,
    int DisplayWidth,
    int DisplayHeight,
    string DriveType)
{
    /// <summary>Values were not observable in this environment.</summary>
    public static SystemProfile Unknown { get; } = new(
        Os: "unknown",
        CpuVendor: "unknown",
        CpuModel: "unknown",
        CpuCores: 0,
        CpuThreads: 0,
        GpuVendor: "unknown",
        GpuModel: "unknown",
        GpuVramGb: 0,
        RamGb: 0,
        RamSticks: 0,
        RamSpeedMts: 0,
        DisplayHz: 0,
        DisplayMaxHz: 0,
        DisplayWidth: 0,
        DisplayHeight: 0,
        DriveType: "unknown");
}
