/*
 * Lists the kinds of game source and discovery source, with contracts for listing installed games
 * and library root paths.
 */
namespace DravoLix.Core.GameLayer;

public enum GameSourceKind
{
    Known,
    Steam,
    Epic,
    Gog,
    Xbox,
    Ubisoft,
    Riot,
    Rockstar,
    Ea,
    Seen,
    Manual,
    SeenPlaying,
}

public interface IInstalledGameSource
{
    IReadOnlyList<InstalledGame> GetInstalledGames();
}

public interface IGameLibraryLocator
{
    IReadOnlyList<string> GetLibraryRoots();
}

public enum GameDiscoverySource { Known, Fullscreen, Library }
