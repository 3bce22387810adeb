/*
 * Declares a game catalog looked up by exe name and an ignore list of exe names; each raises
 * Changed, and the catalog also has Refresh.
 */
namespace DravoLix.Core.GameLayer;

public interface IGameCatalog
{
    IReadOnlyList<CatalogGame> GetGames();
    CatalogGame? Find(string exeName);
    string DisplayNameFor(string exeName);
    void Refresh();
    event Action Changed;
}

public interface IGameIgnoreList
{
    bool IsIgnored(string exeName);
    IReadOnlyList<string> All { get; }
    void Add(string exeName);
    void Remove(string exeName);
    event Action Changed;
}
