/*
 * Declares a lookup for a running game, which may return null.
 */
namespace DravoLix.Core.GameLayer;

public interface IGameDiscovery
{
    DiscoveredGame? FindRunningGame();
}
