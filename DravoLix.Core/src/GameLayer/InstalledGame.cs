namespace DravoLix.Core.GameLayer;

/// <summary>
/// One installed game found on a game source. Pure data: no I/O, no drive queries.
/// </summary>
public sealed record InstalledGame(
    string DisplayName,
    GameSourceKind Source,
    string InstallDir,
    string? ExePath);
