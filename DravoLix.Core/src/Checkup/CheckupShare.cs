namespace DravoLix.Core.Checkup;

/// <summary>
/// Result of uploading a finished checkup report for sharing (SRS §5.9).
/// <paramref name="DeleteToken"/> is the token that revokes the shared paste.
/// </summary>
public sealed record CheckupShare(
    string Id,
    string Url,
    string DeleteToken,
    DateTimeOffset ExpiresUtc,
    CheckupStage SharedStage);
