/*
 * Builds a list of installed games by probing eight launcher sources in turn: Steam app manifests,
 * Epic item files, Riot settings files, registry keys for GOG, Ubisoft, Rockstar and EA, and
 * XboxGames folders on fixed or removable drives. Each source is a lazy iterator that reads
 * launcher metadata, keeps only entries whose install folder exists, and takes an executable from
 * the metadata or finds one with FindMainExe. GetInstalledGames drains each iterator inside Try,
 * then merges the results, drops repeats and sorts by name. The parsers are public and static, so
 * they can be given text directly without touching disk or registry.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
///     Enumerates the games installed on this machine by reading each publisher
///     launcher's own metadata. Every source is probed independently and a failure
///     in one never blocks the others; a machine with no launchers simply yields
///     an empty list.
/// </summary>
public sealed class InstalledGameScanner : IInstalledGameSource
{
    /// <summary>
    /// Deepest subfolder level FindMainExe enters, counting the install folder as depth 0, so
    /// folders up to three levels below it are searched.
    /// </summary>
    private const int MaxExeSearchDepth = 3;
    /// <summary>
    /// Cap on .exe files FindMainExe counts across the whole walk; one counter is shared by every
    /// directory and is not reset per folder.
    /// </summary>
    private const int MaxFilesExamined = 400;

    /// <summary>
    /// Sources run in a fixed order, and GroupBy keeps group members in that order. When two
    /// entries share an executable, or share an install folder when there is no executable
    /// (compared case-insensitively), the earlier source's entry survives. For example, a title
    /// that Steam and Epic both report at the same exe is kept as the Steam entry. This also
    /// removes repeats within one source, such as a library path that SteamLibraries yields twice.
    /// </summary>
    public IReadOnlyList<InstalledGame> GetInstalledGames()
    {
        var games = new List<InstalledGame>();
        Try(() => games.AddRange(Steam()));
        Try(() => games.AddRange(Epic()));
        Try(() => games.AddRange(Gog()));
        Try(() => games.AddRange(Xbox()));
        Try(() => games.AddRange(Ubisoft()));
        Try(() => games.AddRange(Riot()));
        Try(() => games.AddRange(Rockstar()));
        Try(() => games.AddRange(EaGames()));
        return games
            .GroupBy(g => (g.ExePath ?? g.InstallDir), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(g => g.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // --- pure parsers -----------------------------------------------------------

    private static readonly Regex AcfName = new("\"name\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures everything after the key up to the line end. Since '.' stops before '\n' but not
    /// before '\r', a CRLF file leaves a trailing carriage return, which the parser's Trim removes.
    /// </summary>
    private static readonly Regex RiotInstallPath = new(@"product_install_full_path:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Both ACF patterns match a quoted key, then whitespace, then a quoted value whose body may
    /// contain backslash escapes, so a value like "C:\\Games" is captured whole. Only the first
    /// occurrence of each key in the text is used.
    /// </summary>
    private static readonly Regex AcfInstallDir = new("\"installdir\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Steam itself ships as a depot with its own appmanifest — not a game.</summary>
    private static readonly string[] SteamNonGames = { "Steamworks", "Proton", "Steam Linux Runtime", "Steam Controller", "SteamVR", "Wallpaper Engine" };

    /// <summary>Riot's product_settings.yaml embeds the install path unquoted.</summary>
    public static string? ParseRiotProductSettings(string yaml)
    {
        // A null input is treated as empty text and returns null instead of throwing. For example,
        // product_install_full_path: "C:/Games/Title" yields C:\Games\Title after whitespace and
        // quotes are trimmed and slashes are turned into backslashes. A value made only of quotes
        // becomes empty and returns null.
        var match = RiotInstallPath.Match(yaml ?? string.Empty);
        if (!match.Success) return null;
        var dir = match.Groups[1].Value.Trim().Trim('"', '\'').Replace('/', '\\');
        return dir.Length == 0 ? null : dir;
    }

    /// <summary>
    /// Both keys must be present. An empty name returns null, as does a name containing any
    /// SteamNonGames entry as a case-insensitive substring, so any name with "Proton" anywhere in
    /// it is dropped. The installdir returned is a folder name that Steam() joins under
    /// steamapps\common.
    /// </summary>
    public static (string Name, string InstallDir)? ParseSteamManifest(string acf)
    {
        var name = AcfName.Match(acf ?? string.Empty);
        var dir = AcfInstallDir.Match(acf ?? string.Empty);
        if (!name.Success || !dir.Success) return null;
        var gameName = Unescape(name.Groups[1].Value);
        if (gameName.Length == 0 || SteamNonGames.Any(x => gameName.Contains(x, StringComparison.OrdinalIgnoreCase))) return null;
        return (gameName, Unescape(dir.Groups[1].Value));
    }

    /// <summary>
    /// Malformed JSON returns null instead of throwing, and InstallLocation and DisplayName must
    /// both be strings. A missing or empty AppCategories array is accepted, but a non-empty one
    /// must hold the string "games" in any casing.
    /// </summary>
    public static (string Name, string Path, string? Exe)? ParseEpicManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("InstallLocation", out var loc) || loc.ValueKind != JsonValueKind.String) return null;
            if (!root.TryGetProperty("DisplayName", out var disp) || disp.ValueKind != JsonValueKind.String) return null;

            // Only real game entries — the launcher's own manifest must not be offered as a game.
            if (root.TryGetProperty("AppCategories", out var cats) && cats.ValueKind == JsonValueKind.Array &&
                cats.GetArrayLength() > 0 &&
                !cats.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String && string.Equals(c.GetString(), "games", StringComparison.OrdinalIgnoreCase)))
                return null;

            // LaunchExecutable is kept as given; Epic() joins it to InstallLocation and checks it
            // on disk. A blank value becomes null so the caller falls back to FindMainExe.
            var exe = root.TryGetProperty("LaunchExecutable", out var launch) && launch.ValueKind == JsonValueKind.String ? launch.GetString() : null;
            return (disp.GetString()!, loc.GetString()!, string.IsNullOrWhiteSpace(exe) ? null : exe);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    ///     Locates the game's main executable by walking a depth-bounded set of
    ///     directories and picking the largest non-helper .exe whose name resembles
    ///     the game. Actually reading the directory is what keeps this honest on
    ///     machines whose launcher metadata lacks an executable entry.
    /// </summary>
    public static string? FindMainExe(string installDir, string gameName)
    {
        // A missing install folder returns null without any search.
        if (!Directory.Exists(installDir)) return null;

        var candidates = new List<(string Path, long Size)>();
        var examined = 0;

        // Recursive walk where depth 0 is installDir; subfolders are entered only while depth is
        // below MaxExeSearchDepth. Folders that cannot be listed are skipped silently.
        void Walk(string dir, int depth)
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(dir, "*.exe"); }
            catch { return; }

            foreach (var file in files)
            {
                // Once the shared count passes MaxFilesExamined, this directory stops and skips
                // its subfolders. Each later directory then stops at its first .exe, while a
                // directory holding no .exe still descends into its subfolders.
                if (++examined > MaxFilesExamined) return;
                var name = Path.GetFileName(file);
                // Names flagged by GameDiscovery.IsHelperName are skipped before their size is
                // read, but they still count toward the cap.
                if (GameDiscovery.IsHelperName(name)) continue;
                // Files whose size cannot be read are left out of the candidates.
                try { candidates.Add((file, new FileInfo(file).Length)); }
                catch { /* unreadable */ }
            }

            if (depth >= MaxExeSearchDepth) return;
            IEnumerable<string> subDirs;
            try { subDirs = Directory.EnumerateDirectories(dir); }
            catch { return; }
            foreach (var sub in subDirs) Walk(sub, depth + 1);
        }

        Walk(installDir, 0);
        if (candidates.Count == 0) return null;

        // Prefer a name match; among equals, the biggest file is the engine binary.
        var tokens = Tokens(gameName);
        // A name match (true) sorts before no match, and larger size comes first within each
        // group. For "Star Raiders 2" the tokens are Star and Raiders. Given StarRaiders.exe at 80
        // MB and crashpad.exe at 120 MB, StarRaiders.exe wins despite being smaller; if neither
        // matched, the 120 MB file would win.
        return candidates
            .OrderByDescending(c => NameMatches(Path.GetFileNameWithoutExtension(c.Path), tokens))
            .ThenByDescending(c => c.Size)
            .First().Path;
    }

    /// <summary>
    /// Keeps only letters and digits of the file stem, so "Star-Raiders_x64" becomes
    /// "StarRaidersx64". It then reports a match if any token of three or more characters appears
    /// in it, ignoring case; an empty token list never matches.
    /// </summary>
    private static bool NameMatches(string stem, string[] tokens)
    {
        var flat = new string(stem.Where(char.IsLetterOrDigit).ToArray());
        return tokens.Length != 0 && tokens.Any(t => t.Length >= 3 && flat.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on spaces, hyphens, colons, underscores and apostrophes, strips remaining punctuation
    /// from each piece, and drops pieces shorter than three characters. "Star Raiders 2: Return"
    /// gives Star, Raiders, Return.
    /// </summary>
    private static string[] Tokens(string name) =>
        name.Split(new[] { ' ', '-', ':', '_', '\'' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => new string(t.Where(char.IsLetterOrDigit).ToArray()))
            .Where(t => t.Length >= 3)
            .ToArray();

    /// <summary>
    /// Only collapses doubled backslashes; other escape sequences such as \" are left as written.
    /// </summary>
    private static string Unescape(string s) => s.Replace(@"\\", @"\");

    // --- individual sources ----------------------------------------------------

    private static IEnumerable<InstalledGame> Steam()
    {
        // Each library path is checked first, since SteamLibraries yields the main path whether or
        // not it exists.
        foreach (var steamapps in SteamLibraries())
        {
            if (!Directory.Exists(steamapps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                (string Name, string InstallDir)? parsed = null;
                // Only IOException is absorbed here, which skips that manifest; any other
                // exception ends the Steam source and is swallowed by Try in GetInstalledGames.
                try { parsed = ParseSteamManifest(File.ReadAllText(manifest)); }
                catch (IOException) { }
                if (parsed == null) continue;
                // Manifests whose game folder is missing under steamapps\common are skipped.
                var dir = Path.Combine(steamapps, "common", parsed.Value.InstallDir);
                if (!Directory.Exists(dir)) continue;
                yield return new InstalledGame(parsed.Value.Name, GameSourceKind.Steam, dir, FindMainExe(dir, parsed.Value.Name));
            }
        }
    }

    private static IEnumerable<string> SteamLibraries()
    {
        // Reads SteamPath for the current user, falling back to Steam under Program Files (x86)
        // when the value is absent or not a string.
        var steam = ReadRegistry(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        // Forward slashes are turned into backslashes before any path is combined.
        steam = steam.Replace('/', '\\');
        // The main library is yielded before libraryfolders.vdf is even checked, so it is scanned
        // even when that file is missing.
        yield return Path.Combine(steam, "steamapps");

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        // Extra library roots come from GameLibraryLocator.ParseSteamLibraryFolders, and each gets
        // steamapps appended to match the main library's layout.
        foreach (var library in GameLibraryLocator.ParseSteamLibraryFolders(File.ReadAllText(vdf)))
            yield return Path.Combine(library, "steamapps");
    }

    private static IEnumerable<InstalledGame> Epic()
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        // Without the Manifests folder under ProgramData, Epic contributes nothing.
        if (!Directory.Exists(manifests)) yield break;

        foreach (var item in Directory.EnumerateFiles(manifests, "*.item"))
        {
            (string Name, string Path, string? Exe)? parsed = null;
            try { parsed = ParseEpicManifest(File.ReadAllText(item)); }
            catch (IOException) { }
            if (parsed == null || !Directory.Exists(parsed.Value.Path)) continue;

            // The manifest's executable is used only when the joined path exists on disk;
            // otherwise the install folder is searched.
            var launch = parsed.Value.Exe == null ? null : System.IO.Path.Combine(parsed.Value.Path, parsed.Value.Exe);
            yield return new InstalledGame(parsed.Value.Name, GameSourceKind.Epic, parsed.Value.Path,
                launch != null && File.Exists(launch) ? launch : FindMainExe(parsed.Value.Path, parsed.Value.Name));
        }
    }

    private static IEnumerable<InstalledGame> Gog()
    {
        // Opens the 64-bit view and names WOW6432Node explicitly, so the same 32-bit branch is
        // read whether the process is 32- or 64-bit.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (key == null) yield break;

        foreach (var id in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(id);
            var name = sub?.GetValue("gameName") as string;
            var dir = sub?.GetValue("path") as string;
            // Each subkey must supply a non-blank gameName and a path that exists.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;

            // The registered exe is checked as given and used when it exists; otherwise the
            // install folder is searched.
            var exe = sub!.GetValue("exe") as string;
            yield return new InstalledGame(name, GameSourceKind.Gog, dir,
                !string.IsNullOrWhiteSpace(exe) && File.Exists(exe) ? exe : FindMainExe(dir, name));
        }
    }

    private static IEnumerable<InstalledGame> Xbox()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed and removable drives are probed; network and optical drives are skipped.
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
            var xboxGames = Path.Combine(drive.Name, "XboxGames");
            if (!Directory.Exists(xboxGames)) continue;

            foreach (var titleDir in Directory.EnumerateDirectories(xboxGames))
            {
                var dirName = Path.GetFileName(titleDir);
                // GameSave and dot-prefixed folders under XboxGames are skipped.
                if (dirName.Equals("GameSave", StringComparison.OrdinalIgnoreCase) || dirName.StartsWith(".")) continue;
                var content = Path.Combine(titleDir, "Content");
                // The exe search starts in Content when that subfolder exists, while InstallDir
                // still records the title folder. The folder name also serves as the display name.
                var root = Directory.Exists(content) ? content : titleDir;
                yield return new InstalledGame(dirName, GameSourceKind.Xbox, titleDir, FindMainExe(root, dirName));
            }
        }
    }

    private static IEnumerable<InstalledGame> Ubisoft()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var installs = root.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs");
        if (installs == null) yield break;
        foreach (var id in installs.GetSubKeyNames())
        {
            using var sub = installs.OpenSubKey(id);
            // The trailing separator is trimmed because Path.GetFileName of "C:\Games\Title\" is
            // empty; after trimming it gives "Title", which becomes the display name.
            var dir = (sub?.GetValue("InstallDir") as string)?.Replace('/', '\\').TrimEnd('\\');
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
            var name = Path.GetFileName(dir);
            yield return new InstalledGame(name, GameSourceKind.Ubisoft, dir, FindMainExe(dir, name));
        }
    }

    private static IEnumerable<InstalledGame> Riot()
    {
        // product_settings.yaml is the only durable record of where each Riot title lives.
        var metadata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "Metadata");
        if (!Directory.Exists(metadata)) yield break;

        // Settings files are searched in every subfolder of Metadata.
        foreach (var settings in Directory.EnumerateFiles(metadata, "*.product_settings.yaml", SearchOption.AllDirectories))
        {
            string? dir = null;
            try { dir = ParseRiotProductSettings(File.ReadAllText(settings)); }
            catch (IOException) { }
            if (dir == null || !Directory.Exists(dir)) continue;

            // The name is the last folder of the install path, taken after the trailing backslash
            // is removed. Entries whose name contains "Riot Client" are skipped.
            var name = Path.GetFileName(dir.TrimEnd('\\'));
            if (string.IsNullOrWhiteSpace(name) || name.Contains("Riot Client", StringComparison.OrdinalIgnoreCase)) continue;
            yield return new InstalledGame(name, GameSourceKind.Riot, dir, FindMainExe(dir, name));
        }
    }

    private static IEnumerable<InstalledGame> Rockstar()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var games = root.OpenSubKey(@"SOFTWARE\WOW6432Node\Rockstar Games");
        if (games == null) yield break;

        foreach (var title in games.GetSubKeyNames())
        {
            using var sub = games.OpenSubKey(title);
            var dir = (sub?.GetValue("InstallFolder") as string)?.Replace('/', '\\').TrimEnd('\\');
            // The subkey name is the title. A subkey named Launcher is skipped, as is any without
            // an existing InstallFolder.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || title.Equals("Launcher", StringComparison.OrdinalIgnoreCase)) continue;
            yield return new InstalledGame(title, GameSourceKind.Rockstar, dir, FindMainExe(dir, title));
        }
    }

    private static IEnumerable<InstalledGame> EaGames()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\WOW6432Node\EA Games");
        if (key == null) yield break;

        foreach (var title in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(title);
            // Reads the "Install Dir" value (with a space) under each title subkey, and the subkey
            // name becomes the display name.
            var dir = (sub?.GetValue("Install Dir") as string)?.Replace('/', '\\').TrimEnd('\\');
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                yield return new InstalledGame(title, GameSourceKind.Ea, dir, FindMainExe(dir, title));
        }
    }

    // --- helpers ----------------------------------------------------------------

    private static string? ReadRegistry(RegistryHive hive, string subKey, string valueName)
    {
        // Returns null when the key is missing or the value is not a string, such as a DWORD.
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(subKey);
        return key?.GetValue(valueName) as string;
    }

    private static void Try(Action action)
    {
        // Catches every exception type, so a failing source adds nothing further and the remaining
        // sources still run.
        try { action(); }
        catch { /* one broken source must not end the scan */ }
    }
}
