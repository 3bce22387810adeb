/*
 * Works out the installed version of each recently played catalog game. GameVersionReader keeps
 * only games with an exe path played in the last 60 days. It attributes each one to the first
 * Steam install folder that contains its exe, then to the first Epic install folder, and otherwise
 * reads the exe's own file version. FileSystemGameVersionSource builds those install lists: it
 * scans every Steam library's app manifests and Epic's launcher manifest folder, and parses both
 * through GameVersionReader's static parsers. Read failures at every level are swallowed, so a
 * failing store contributes an empty list or a null version.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Upkeep;

public sealed class GameVersionReader : IGameVersionReader
{
    /// <summary>
    /// Lookback window: a game counts when LastPlayedUtc is at or after now minus 60 days, so one
    /// played 59 days ago is checked and one played 61 days ago is skipped.
    /// </summary>
    private static readonly TimeSpan PlayedWithin = TimeSpan.FromDays(60);

    // `"appid"      "89223810"`: the quoted value may hold backslash-escaped characters, which a
    // `[^\"]*` pass could not step over.
    private static readonly Regex AcfAppId    = AcfKey("appid");
    private static readonly Regex AcfInstallDir = AcfKey("installdir");
    private static readonly Regex AcfBuildId   = AcfKey("buildid");

    private readonly IGameVersionSource _source;

    public GameVersionReader(IGameVersionSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>
    /// Returns one state per recent game, in catalog order. Steam is checked before Epic, so an exe
    /// inside both kinds of install is reported as Steam. A null or empty catalog yields an empty
    /// list.
    /// </summary>
    public IReadOnlyList<GameVersionState> Read(IReadOnlyList<CatalogGame> games, DateTimeOffset now)
    {
        var states = new List<GameVersionState>();
        if (games is null || games.Count == 0) return states;

        // Recently-played only, so a long library costs the same as the handful of games that
        // matter.
        var cutoff = now - PlayedWithin;
        // Null entries, blank exe paths and games never played (null LastPlayedUtc) are all
        // dropped before any manifest is read.
        var recent = games.Where(g => g is not null
            && !string.IsNullOrWhiteSpace(g.ExePath)
            && g.LastPlayedUtc is { } t && t >= cutoff).ToList();
        if (recent.Count == 0) return states;

        // Safe turns a throwing or null source into null, and the fallback to empty arrays means
        // that store simply matches nothing.
        var steam = Safe(_source.SteamApps) ?? Array.Empty<(int AppId, string InstallPath, string? BuildId)>();
        var epic  = Safe(_source.EpicApps)  ?? Array.Empty<(string InstallPath, string? Version)>();

        foreach (var game in recent)
        {
            // Forward slashes become backslashes so the prefix test in IsUnder compares like with
            // like.
            var exePath = Normalize(game.ExePath);

            // With no match, FirstOrDefault on a value tuple yields the default tuple, whose
            // InstallPath is null; the next check relies on that.
            var owner = steam.FirstOrDefault(s => IsUnder(exePath, s.InstallPath));
            if (owner.InstallPath is not null)
            {
                states.Add(new GameVersionState(game.ExeName, game.KnownId, "steam", owner.AppId, Clean(owner.BuildId), "steam_buildid"));
                continue;
            }

            var epicOwner = epic.FirstOrDefault(e => IsUnder(exePath, e.InstallPath));
            if (epicOwner.InstallPath is not null)
            {
                states.Add(new GameVersionState(game.ExeName, game.KnownId, "epic", null, Clean(epicOwner.Version), "epic_appversion"));
                continue;
            }

            // The file-version fallback receives the untrimmed catalog path, and any read failure
            // leaves the version null.
            var file = Safe(() => _source.FileVersion(game.ExePath));
            states.Add(new GameVersionState(game.ExeName, game.KnownId, "file", null, Clean(file), "file_version"));
        }

        return states;
    }

    /// <summary>Pure parse of one <c>appmanifest_*.acf</c>. Exposed for tests.</summary>
    public static (int AppId, string InstallPath, string? BuildId)? ParseSteamAcf(string acf)
    {
        // A null manifest is treated as empty text, so no key matches and the result is null.
        acf ??= string.Empty;
        var appIdMatch   = AcfAppId.Match(acf);
        var installMatch = AcfInstallDir.Match(acf);
        var buildMatch   = AcfBuildId.Match(acf);

        // appid and installdir are required and buildid is optional. NumberStyles.None accepts
        // digits only, so a signed or overflowing id such as "99999999999" fails TryParse and
        // rejects the manifest.
        if (!appIdMatch.Success || !installMatch.Success ||
            !int.TryParse(appIdMatch.Groups[1].Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var appId))
        {
            return null;
        }

        // Only doubled backslashes are collapsed, so "Foo\\Bar" becomes "Foo\Bar". A directory
        // that is blank after trimming rejects the manifest.
        var installDir = Unescape(installMatch.Groups[1].Value).Trim();
        if (installDir.Length == 0) return null;

        return (appId, installDir, buildMatch.Success ? Clean(Unescape(buildMatch.Groups[1].Value)) : null);
    }

    /// <summary>Pure parse of one Epic launcher <c>.item</c> manifest. Exposed for tests.</summary>
    public static (string InstallPath, string? Version)? ParseEpicItem(string json)
    {
        try
        {
            // A null argument parses as empty text, which throws JsonException and is mapped to
            // null below.
            using var doc = JsonDocument.Parse(json ?? string.Empty);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            if (!root.TryGetProperty("InstallLocation", out var installProp) ||
                installProp.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var installDir = installProp.GetString();
            if (string.IsNullOrWhiteSpace(installDir)) return null;

            // A missing or non-string AppVersionString leaves the version null but still returns
            // the install location.
            var version = root.TryGetProperty("AppVersionString", out var versionProp) &&
                          versionProp.ValueKind == JsonValueKind.String
                ? Clean(versionProp.GetString())
                : null;

            return (installDir.Trim(), version);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a pattern for "key", whitespace, then a quoted value made of non-quote, non-backslash
    /// characters or backslash pairs. Matching is case-insensitive and takes the first occurrence
    /// in the text.
    /// </summary>
    private static Regex AcfKey(string key) =>
        new($"\"{key}\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string Unescape(string s) => s.Replace("\\\\", "\\");

    /// <summary>
    /// Blank or whitespace-only values become null, so every caller sees either trimmed text or
    /// null.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Normalize(string path) => path.Trim().Replace('/', '\\');

    /// <summary>
    /// Prefix match against a library's install root: the exe directly, or anywhere in the tree
    /// under a version folder (UE4/5 games sit several levels down). The separator check keeps one
    /// install from claiming a sibling's files through a shared name prefix.
    /// </summary>
    private static bool IsUnder(string exePath, string installPath)
    {
        // Matching is case-insensitive and requires a separator after the root, so C:\Lib\Foo does
        // not claim C:\Lib\FooBar\x.exe.
        if (string.IsNullOrWhiteSpace(installPath)) return false;
        var root = Normalize(installPath).TrimEnd('\\');
        return root.Length > 0 &&
               exePath.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A manifest can vanish or become unreadable mid-scan. Keep what we have.</summary>
    private static T? Safe<T>(Func<T> read) where T : class
    {
        // Exceptions and genuine null results both come back as null.
        try { return read(); }
        catch (Exception) { return null; }
    }
}

/// <summary>
/// Real reads behind <see cref="IGameVersionReader"/>: Steam's per-library app manifests, Epic's
/// launcher manifests, and the PE FileVersionInfo. Cheap-gate: nothing here runs until there is a
/// recently-played catalog game to resolve — see <see cref="MachineChangeDetector"/>.
/// </summary>
public sealed class FileSystemGameVersionSource : IGameVersionSource
{
    /// <summary>
    /// Used only to look up the Steam install path.
    /// </summary>
    private readonly IRegistryFacade _registry;

    public FileSystemGameVersionSource(IRegistryFacade registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Each install path is built as library\steamapps\common\installdir. The outer catch returns
    /// whatever was gathered before the failure.
    /// </summary>
    public IReadOnlyList<(int AppId, string InstallPath, string? BuildId)> SteamApps()
    {
        var apps = new List<(int AppId, string InstallPath, string? BuildId)>();
        try
        {
            foreach (var library in SteamLibraries())
            {
                var steamapps = Path.Combine(library, "steamapps");
                IEnumerable<string> files;
                try
                {
                    // A library without a steamapps folder, or one whose listing throws, is
                    // skipped and the scan moves on to the next library.
                    if (!Directory.Exists(steamapps)) continue;
                    files = Directory.GetFiles(steamapps, "appmanifest_*.acf");
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var file in files)
                {
                    try
                    {
                        var parsed = GameVersionReader.ParseSteamAcf(File.ReadAllText(file));
                        if (parsed is { } v)
                        {
                            apps.Add((v.AppId, Path.Combine(steamapps, "common", v.InstallPath), v.BuildId));
                        }
                    }
                    catch (Exception)
                    {
                        // One unreadable manifest must not lose the rest.
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return apps;
    }

    public IReadOnlyList<(string InstallPath, string? Version)> EpicApps()
    {
        var apps = new List<(string InstallPath, string? Version)>();
        try
        {
            // Epic's manifests live under the machine-wide application data folder, and a missing
            // folder yields an empty list.
            var manifestDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifestDir)) return apps;

            // If the listing itself throws, the outer catch returns the list as it stood, which is
            // empty at this point.
            foreach (var file in Directory.GetFiles(manifestDir, "*.item"))
            {
                try
                {
                    var parsed = GameVersionReader.ParseEpicItem(File.ReadAllText(file));
                    if (parsed is { } v) apps.Add(v);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
        return apps;
    }

    public string? FileVersion(string exePath)
    {
        try
        {
            // A blank path, a missing file, or an empty or whitespace FileVersion all yield null.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return null;
            var version = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private List<string> SteamLibraries()
    {
        // The Steam root itself, plus every library listed in its libraryfolders.vdf.
        var steamRoot = ReadSteamPath()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        // Normalizing the root the same way as the library entries lets the case-insensitive
        // Distinct drop a library file entry that repeats the root. The root stays first.
        steamRoot = steamRoot.Replace('/', '\\').TrimEnd('\\');
        var roots = new List<string> { steamRoot };

        try
        {
            var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                roots.AddRange(GameLibraryLocator.ParseSteamLibraryFolders(File.ReadAllText(vdf))
                    .Select(p => p.Replace('/', '\\').TrimEnd('\\'))
                    .Where(p => p.Length > 0));
            }
        }
        catch (Exception)
        {
            // Fall back to the default library alone.
        }

        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private string? ReadSteamPath()
    {
        try
        {
            // Only a non-blank string value under HKCU Software\Valve\Steam counts, and otherwise
            // the Program Files (x86) default is used.
            var hit = _registry.TryReadValue(TweakRegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            return hit.Found && hit.Value is string s && !string.IsNullOrWhiteSpace(s)
                ? s.Trim()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
