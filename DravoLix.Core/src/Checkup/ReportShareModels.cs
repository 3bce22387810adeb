using System;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

/// <summary>One-tap report sharing: an immutable upload of the redacted report for public messageable URLs.</summary>
public sealed record ReportShareResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("deleteToken")] string DeleteToken,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

/// <summary>Body of the share delete call. The token is the only capability to remove the share early.</summary>
public sealed record ReportDeleteRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("deleteToken")] string DeleteToken);

/// <summary>Outcome of one share attempt. The shareable report must stand on its own, so the failure cases are
/// handed to the caller to fall back to a local save; this type never throws.</summary>
public sealed record ReportShareOutcome(ReportShareStatus Status, ReportShareResponse? Response)
{
    /// <summary>No outcome could be produced: network, timeout, parse failure, or an unauthorized response.</summary>
    public static ReportShareOutcome Unavailable { get; } =
        new(ReportShareStatus.Unavailable, null);

    /// <summary>The unauthenticated per-IP quota was reached (API Gateway 429).</summary>
    public static ReportShareOutcome Quota { get; } =
        new(ReportShareStatus.QuotaReached, null);
}
