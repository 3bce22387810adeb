namespace DravoLix.Core.Stretch;

/// <summary>A game commonly played stretched: its known-game id, executables and the resolutions its players pick.</summary>
public sealed record StretchGamePreset(
    string GameId,
    string DisplayName,
    IReadOnlyList<string> ExeNames,
    IReadOnlyList<(int Width, int Height)> Recommended);

/// <summary>The built-in stretch presets (ids match the known-games list).</summary>
public static class StretchGamePresets
{
    public static readonly IReadOnlyList<StretchGamePreset> All = new StretchGamePreset[]
    {
        new("cs2", "Counter-Strike 2", new[] { "cs2.exe" },
            new[] { (1280, 960), (1440, 1080), (1024, 768) }),
        new("valorant", "VALORANT", new[] { "valorant-win64-shipping.exe" },
            new[] { (1280, 960), (1440, 1080) }),
        new("fortnite", "Fortnite", new[] { "fortniteclient-win64-shipping.exe" },
            new[] { (1440, 1080), (1680, 1050), (1280, 960) }),
        new("apex-legends", "Apex Legends", new[] { "r5apex.exe", "r5apex_dx12.exe" },
            new[] { (1440, 1080), (1680, 1050) }),
    };

    /// <summary>Every preset executable, lower case.</summary>
    public static IEnumerable<string> AllExeNames => All.SelectMany(p => p.ExeNames);

    /// <summary>
    /// The exe name as telemetry may carry it: a preset's own exe as is, anything else (a user's
    /// own game) as "other", so no personal file name leaves the machine.
    /// </summary>
    public static string SafeExeForTelemetry(string exeName) =>
        AllExeNames.FirstOrDefault(e => string.Equals(e, exeName, StringComparison.OrdinalIgnoreCase)) ?? "other";
}
