namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// Abstracts the on-disk game-shader-cache scan so unit tests don't need a real
/// filesystem.
/// </summary>
public interface IShaderCacheProbe
{
    /// <summary>
    /// Single pass over the known shader-cache directories.
    /// </summary>
    ShaderCacheReading Scan();
}
