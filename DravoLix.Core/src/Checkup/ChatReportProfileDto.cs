using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

/// <summary>Safe hardware profile sent as chat context (no PII, no hostname).</summary>
public sealed record ChatReportProfileDto(
    [property: JsonPropertyName("os")]            string Os,
    [property: JsonPropertyName("cpuModel")]      string CpuModel,
    [property: JsonPropertyName("cpuCores")]      int    CpuCores,
    [property: JsonPropertyName("cpuThreads")]    int    CpuThreads,
    [property: JsonPropertyName("gpuModel")]      string GpuModel,
    [property: JsonPropertyName("gpuVramGb")]     int    GpuVramGb,
    [property: JsonPropertyName("ramGb")]         int    RamGb,
    [property: JsonPropertyName("ramSticks")]     int    RamSticks,
    [property: JsonPropertyName("ramSpeedMts")]   int    RamSpeedMts,
    [property: JsonPropertyName("displayHz")]     int    DisplayHz,
    [property: JsonPropertyName("displayMaxHz")]  int    DisplayMaxHz,
    [property: JsonPropertyName("driveType")]     string DriveType);
