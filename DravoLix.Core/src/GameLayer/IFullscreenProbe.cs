/*
 * Declares a probe that returns the foreground fullscreen exe name, or null.
 */
namespace DravoLix.Core.GameLayer;

public interface IFullscreenProbe
{
    string? ForegroundFullscreenExe();
}
