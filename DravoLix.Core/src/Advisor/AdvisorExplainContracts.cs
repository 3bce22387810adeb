using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Advisor
{
    /// <summary>
    /// Wire payload for the advisor explain request. Schema is versioned:
    /// SchemaVersion lets the backend roll forward without breaking stale clients.
    /// </summary>
    public sealed record AdvisorExplainRequest(
        [property: JsonPropertyName("licenseKey")]      string? LicenseKey,
        [property: JsonPropertyName("instanceId")]      string? InstanceId,
        [property: JsonPropertyName("anonId")]          string AnonId,
        [property: JsonPropertyName("schemaVersion")]   int SchemaVersion,
        [property: JsonPropertyName("score")]           int Score,
        [property: JsonPropertyName("band")]            string Band,
        [property: JsonPropertyName("system")]          AdvisorSystemContextDto System,
        [property: JsonPropertyName("findings")]        IReadOnlyList<AdvisorFindingDto> Findings,
        [property: JsonPropertyName("findingsTotal")]   int FindingsTotal);

    /// <summary>
    /// Hardware facts sent unchanged alongside the findings. Wire names are fixed by
    /// JsonPropertyName, so renaming a C# property leaves the JSON field the backend reads
    /// unchanged. Every member is non-nullable, so callers must supply a value for each field even
    /// when the fact is unknown.
    /// </summary>
    public sealed record AdvisorSystemContextDto(
        [property: JsonPropertyName("os")]         string Os,
        [property: JsonPropertyName("cpuVendor")]  string CpuVendor,
        [property: JsonPropertyName("gpuVendor")]  string GpuVendor,
        [property: JsonPropertyName("gpuModel")]   string GpuModel,
        [property: JsonPropertyName("ramGb")]      int RamGb,
        [property: JsonPropertyName("displayHz")]  int DisplayHz,
        [property: JsonPropertyName("driveType")]  string DriveType);

    /// <summary>
    /// One finding derived from a recommendation, with its tweak's identity,
    /// current state, risk and any measured before/after values.
    /// </summary>
    public sealed record AdvisorFindingDto(
        [property: JsonPropertyName("id")]         string Id,
        [property: JsonPropertyName("title")]      string Title,
        [property: JsonPropertyName("state")]      string State,
        [property: JsonPropertyName("risk")]       string Risk,
        [property: JsonPropertyName("actionable")] bool Actionable,
        [property: JsonPropertyName("summary")]    string Summary,
        [property: JsonPropertyName("measured")]   IReadOnlyDictionary<string, double> Measured);
}
