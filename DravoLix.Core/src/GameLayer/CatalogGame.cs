namespace DravoLix.Core.GameLayer;

/// <summary>
/// One entry of the unified "Detected games" catalog: a known-profile exe that is running
/// right now, or a known game found installed on a game source. Pure data: no I/O, no process
/// queries, no registry reads.
/// </summary>
/// <remarks>
/// Distinct from <see cref="InstalledGame"/>: that type carries no process/last-played fields.
/// </remarks>
public sealed record CatalogGame(
    string ExeName,
    string DisplayName,
    string? KnownId,
    GameSourceKind Source,
    string? ExePath,
    DateTimeOffset? LastPlayedUtc,
    bool IsRunning,
    bool HasProfile);
