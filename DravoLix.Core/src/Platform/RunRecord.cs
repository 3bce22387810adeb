namespace DravoLix.Core.Platform;

/// <summary>One run of the application: when it started, and how it ended.</summary>
public sealed record RunRecord(
    string Version,
    DateTimeOffset StartedUtc,
    bool Background,
    string? EndReason = null,
    DateTimeOffset? EndedUtc = null,
    string? CrashType = null,
    string? CrashSite = null,
    string? Detail = null);
