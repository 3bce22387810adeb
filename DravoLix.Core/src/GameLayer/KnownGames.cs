namespace DravoLix.Core.GameLayer;

/// <summary>
/// A title the app recognises by name: its stable id (deep links, reports, feed), the name shown
/// to the user, every exe spelling its process can carry, and the slug prefix of its guide pages.
/// </summary>
public sealed record KnownGame(string Id, string DisplayName, IReadOnlyList<string> ExeNames, string SiteSlugPrefix);

/// <summary>
/// The static registry of known games. Lookups by exe go through
/// <see cref="Impl.ProcessGameDetectionService.Normalize"/>, so a path, a missing ".exe" or
/// another case still matches.
/// </summary>
public static class KnownGames
{
    /// <summary>Listing order is the priority order when several known games run together.</summary>
    public static IReadOnlyList<KnownGame> All { get; } =
    [
        new("fortnite", "Fortnite", ["FortniteClient-Win64-Shipping.exe"], "fortnite"),
        new("valorant", "VALORANT", ["VALORANT-Win64-Shipping.exe"], "valorant"),
        new("apex-legends", "Apex Legends", ["r5apex.exe", "r5apex_dx12.exe"], "apex-legends"),
        new("cs2", "Counter-Strike 2", ["cs2.exe"], "cs2"),
    ];

    public static KnownGame? FindById(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal));

    public static KnownGame? FindByExe(string? exeName)
    {
        var key = Impl.ProcessGameDetectionService.Normalize(exeName);
        return key is null
            ? null
            : All.FirstOrDefault(g => g.ExeNames.Any(e => string.Equals(Impl.ProcessGameDetectionService.Normalize(e), key, StringComparison.Ordinal)));
    }
}
