using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
/// The folders games are installed under (Steam libraries, Epic install parents, XboxGames on
/// each drive). A process whose exe sits under one of them is likely a game. Each source is
/// read on its own; one that fails adds nothing.
/// </summary>
public sealed class GameLibraryLocator : IGameLibraryLocator
{
    private static readonly Regex VdfPath = new("\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>The older libraryfolders.vdf form: "1" "D:\\SteamLibrary".</summary>
    private static readonly Regex VdfLegacyEntry = new("^\\s*\"\\d+\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Multiline | RegexOptions.Compiled);

    public IReadOnlyList<string> GetLibraryRoots()
    {
        var roots = new List<string>();
        Try(() => roots.AddRange(Steam()));
        Try(() => roots.AddRange(Epic()));
        Try(() => roots.AddRange(Xbox()));
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The library folders a Steam libraryfolders.vdf lists, in both the current ("path" keys)
    /// and the older (numbered keys) form, with escaped backslashes collapsed.
    /// </summary>
    public static IReadOnlyList<string> ParseSteamLibraryFolders(string vdf)
    {
        var text = vdf ?? string.Empty;
        return VdfPath.Matches(text).Concat(VdfLegacyEntry.Matches(text))
            .Select(m => m.Groups[1].Value.Replace(@"\\", @"\"))
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<string> Steam()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"Software\Valve\Steam");
        var steam = (key?.GetValue("SteamPath") as string
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"))
            .Replace('/', '\\').TrimEnd('\\');
        var libraries = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf)) libraries.AddRange(ParseSteamLibraryFolders(File.ReadAllText(vdf)));
        return libraries
            .Select(l => Path.Combine(l.Replace('/', '\\').TrimEnd('\\'), "steamapps", "common"))
            .Where(Directory.Exists);
    }

    private static IEnumerable<string> Epic()
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests)) yield break;
        foreach (var item in Directory.EnumerateFiles(manifests, "*.item"))
        {
            string? parent = null;
            try
            {
                var parsed = InstalledGameScanner.ParseEpicManifest(File.ReadAllText(item));
                // Epic installs each game in its own folder under a shared root; the root is the library.
                if (parsed is { } p) parent = Path.GetDirectoryName(p.Path.TrimEnd('\\', '/'));
            }
            catch (IOException) { }
            if (parent is not null && Directory.Exists(parent)) yield return parent;
        }
    }

    private static IEnumerable<string> Xbox() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable)
            .Select(d => Path.Combine(d.Name, "XboxGames"))
            .Where(Directory.Exists)
            .ToList();

    private static void Try(Action action)
    {
        try { action(); }
        catch { /* one broken source must not end the lookup */ }
    }
}
