/*
 * Turns the list of game profiles to and from one JSON string held in the settings store under a
 * fixed key. Load parses that string, requires a top-level array and rebuilds each entry through
 * Read. A bad entry is skipped, and a later entry for an exe name already seen (ignoring case) is
 * dropped. Save writes the whole list at once in the same shape Read expects. A single lock
 * serializes loads and saves on the instance.
 */
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
/// Keeps the game profiles as one JSON array in the settings store. Each entry is read on its
/// own: a damaged entry is skipped (and logged) and the others still load. One profile per exe;
/// the first entry for an exe wins.
/// </summary>
public sealed class JsonGameProfileStore : IGameProfileStore
{
    public const string SettingKey = "games.profiles";

    private readonly ISettingsStore _settings;
    private readonly ILog _log;
    private readonly object _gate = new();

    public JsonGameProfileStore(ISettingsStore settings, ILog log)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public IReadOnlyList<GameProfile> Load()
    {
        lock (_gate)
        {
            var json = _settings.GetString(SettingKey);
            if (string.IsNullOrWhiteSpace(json)) return [];
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Clone copies the root out of the document, which the using disposes at the end
                // of this block; root is read after that.
                root = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                TryLog("[profiles] store unreadable, no profiles loaded: " + ex.Message);
                return [];
            }
            if (root.ValueKind != JsonValueKind.Array)
            {
                TryLog("[profiles] store is not a list, no profiles loaded");
                return [];
            }

            var profiles = new List<GameProfile>();
            foreach (var entry in root.EnumerateArray())
            {
                var profile = Read(entry);
                if (profile is null)
                {
                    TryLog("[profiles] skipped a damaged profile entry");
                    continue;
                }
                // The earlier entry wins: with "Game.exe" then "game.exe", only the first is kept.
                if (profiles.Any(p => p.ExeName.Equals(profile.ExeName, StringComparison.OrdinalIgnoreCase))) continue;
                profiles.Add(profile);
            }
            return profiles;
        }
    }

    public void Save(IReadOnlyList<GameProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // The property names match the ones Read looks up, so a saved list loads back. Serializing
        // happens before the lock is taken.
        var json = JsonSerializer.Serialize(profiles.Select(p => new Dictionary<string, object>
        {
            ["exeName"] = p.ExeName,
            ["moduleSettings"] = p.ModuleSettings,
        }));
        lock (_gate)
        {
            if (!_settings.SetString(SettingKey, json)) TryLog("[profiles] save failed");
        }
    }

    private static GameProfile? Read(JsonElement entry)
    {
        // Any entry that is not an object, or has no non-blank string exeName, yields null, and
        // Load skips it.
        if (entry.ValueKind != JsonValueKind.Object
            || !entry.TryGetProperty("exeName", out var exe)
            || exe.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(exe.GetString()))
            return null;

        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing moduleSettings gives an empty map, a profile that changes nothing. A
        // non-object map or any non-string value rejects the whole entry.
        if (entry.TryGetProperty("moduleSettings", out var modules))
        {
            if (modules.ValueKind != JsonValueKind.Object) return null;
            foreach (var module in modules.EnumerateObject())
            {
                if (module.Value.ValueKind != JsonValueKind.String) return null;
                settings[module.Name] = module.Value.GetString()!;
            }
        }
        return new GameProfile(exe.GetString()!, settings);
    }

    private void TryLog(string message)
    {
        // Load and Save call this on their error paths, so a throwing log cannot abort them.
        try { _log.Line(message); } catch { /* logging must never throw */ }
    }
}
