namespace DravoLix.Core.Platform;

/// <summary>The answer of an update check.</summary>
public sealed record UpdateCheckResult(
    UpdateStatus Status,
    string LatestVersion,
    string DownloadUrl,
    string ReleaseNotes,
    string Sha256 = "");
