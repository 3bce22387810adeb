using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

/// <summary>
/// Request body for <c>POST /api/report/upload</c> (spec §6.1). The wire keys
/// are camelCase to match the server's Zod schema; <see cref="Report"/> is the
/// same allowlisted shape the chat fixes already use, so no new server-side
/// serialisation is needed.
/// </summary>
public sealed record ReportShareRequest(
    [property: JsonPropertyName("licenseKey")] string? LicenseKey,
    [property: JsonPropertyName("instanceId")] string? InstanceId,
    [property: JsonPropertyName("anonId")] string AnonId,
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("report")] ChatReportDto Report);
