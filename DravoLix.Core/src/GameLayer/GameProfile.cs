namespace DravoLix.Core.GameLayer;

/// <summary>
/// What the user keeps for one game: per-module settings keyed by module id ("timer",
/// "stretch"), each an opaque value that module's codec reads. An empty map is a profile that
/// changes nothing.
/// </summary>
public sealed record GameProfile(string ExeName, IReadOnlyDictionary<string, string> ModuleSettings);

/// <summary>
/// The saved game profiles. Save replaces the whole set; Load never throws for a damaged store.
/// </summary>
public interface IGameProfileStore
{
    IReadOnlyList<GameProfile> Load();
    void Save(IReadOnlyList<GameProfile> profiles);
}
