using System.Text.Json;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// One migration step from schema version <c>N</c> to <c>N+1</c>. Operates on the raw value
/// dictionary loaded from disk, so it can rename, reshape or drop fields before they are read.
/// </summary>
public delegate void SettingsMigrationStep(Dictionary<string, JsonElement> values);

/// <summary>
/// JSON-file backed <see cref="ISettingsStore"/>: a name -&gt; string/int map, written as an
/// indented document and replaced on every change. By default it lives at
/// <c>{DataDirectory}\settings.json</c>; any other document path can be given.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>The schema version every store is migrated to on load.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The registered migration steps, keyed by the version they migrate <b>from</b>
    /// (so <c>DefaultMigrations[1]</c> produces schema 2). Empty at schema 1: the registry
    /// exists from day one so a future format change is added here.
    /// Used whenever a store is created without its own migration table.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, SettingsMigrationStep> DefaultMigrations =
        new Dictionary<int, SettingsMigrationStep>();

    /// <summary>
    /// One lock guards both the in-memory map and every write of the file, so a read never sees a
    /// half-applied change and two saves never interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _filePath;
    private readonly ILog? _log;
    private readonly int _currentSchemaVersion;
    private readonly IReadOnlyDictionary<int, SettingsMigrationStep> _migrations;
    private readonly Dictionary<string, JsonElement> _values;

    public JsonSettingsStore(IAppPaths appPaths, ILog? log = null)
        : this(Path.Combine(appPaths.DataDirectory, "settings.json"), log)
    {
    }

    /// <param name="filePath">Full path of the settings document.</param>
    /// <param name="log">Optional sink for save/load failures (they never throw to the caller).</param>
    /// <param name="currentSchemaVersion">Version this build writes (tests may override).</param>
    /// <param name="migrations">Migration registry keyed by source version; defaults to <see cref="DefaultMigrations"/>.</param>
    public JsonSettingsStore(
        string filePath,
        ILog? log = null,
        int currentSchemaVersion = CurrentSchemaVersion,
        IReadOnlyDictionary<int, SettingsMigrationStep>? migrations = null)
    {
        _filePath = filePath;
        _log = log;
        _currentSchemaVersion = currentSchemaVersion;
        _migrations = migrations ?? DefaultMigrations;
        // Load never throws: a missing or unreadable document gives an empty store, and the next
        // Set overwrites the file.
        _values = Load();
    }

    public string? GetString(string name)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(name, out var el))
                return null;
            try
            {
                // Only JSON strings count; a number stored under the same name returns null, not
                // its text.
                return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public bool SetString(string name, string value)
    {
        lock (_gate)
        {
            try
            {
                // The map changes before the save, so a false return still leaves the new value
                // visible to reads in this instance.
                _values[name] = JsonSerializer.SerializeToElement(value);
                return SaveLocked();
            }
            catch
            {
                return false;
            }
        }
    }

    public int GetInt(string name, int fallback = 0)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(name, out var el))
                return fallback;
            try
            {
                // TryGetInt32 rejects fractions and out-of-range values, so 3.5 or 3000000000 both
                // return the fallback.
                return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }

    public bool SetInt(string name, int value)
    {
        lock (_gate)
        {
            try
            {
                _values[name] = JsonSerializer.SerializeToElement(value);
                return SaveLocked();
            }
            catch
            {
                return false;
            }
        }
    }

    public void Delete(string name)
    {
        lock (_gate)
        {
            try
            {
                // Removing an absent name writes nothing to disk.
                if (_values.Remove(name))
                    SaveLocked();
            }
            catch
            {
            }
        }
    }

    private Dictionary<string, JsonElement> Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new Dictionary<string, JsonElement>();
            // A file holding just "null" becomes an empty document with SchemaVersion 0, which
            // then goes through migration.
            var document = JsonSerializer.Deserialize<SettingsDocument>(File.ReadAllText(_filePath))
                           ?? new SettingsDocument();
            var values = document.Values ?? new Dictionary<string, JsonElement>();
            // A document without SchemaVersion reads as 0; with the current version at 1, only the
            // step registered under 0 runs before the rewrite stamps 1.
            if (document.SchemaVersion < _currentSchemaVersion)
            {
                // Run the registered migrations
                // sequentially, then rewrite the document once so the next load starts at the
                // current version. A document written by a newer build is read as-is and is
                // not rewritten on load.
                MigrateInPlace(document.SchemaVersion, values);
                SaveDocument(values);
            }
            return values;
        }
        catch (Exception ex)
        {
            _log?.Line($"SettingsStore: failed to load '{_filePath}', starting with an empty store: {ex.Message}");
            return new Dictionary<string, JsonElement>();
        }
    }

    private void MigrateInPlace(int fromVersion, Dictionary<string, JsonElement> values)
    {
        for (var version = fromVersion; version < _currentSchemaVersion; version++)
        {
            // Versions without a registered step are skipped, so the registry may have gaps.
            if (!_migrations.TryGetValue(version, out var step))
                continue;
            try
            {
                step(values);
            }
            catch (Exception ex)
            {
                // A failing step is logged and the loop continues, so the rewrite still stamps the
                // current version.
                _log?.Line($"SettingsStore: migration from schema v{version} failed: {ex.Message}");
            }
        }
    }

    private bool SaveLocked() => SaveDocument(_values);

    private bool SaveDocument(Dictionary<string, JsonElement> values)
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var document = new SettingsDocument
            {
                SchemaVersion = _currentSchemaVersion,
                Values = values
            };
            // Default options are case-sensitive on read, so the property names written here must
            // match SchemaVersion and Values exactly.
            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            // write-then-replace so a crash mid-write never leaves a truncated document behind
            var temp = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, json);
            if (File.Exists(_filePath))
                File.Replace(temp, _filePath, null, true);
            else
                File.Move(temp, _filePath);
            return true;
        }
        catch (Exception ex)
        {
            _log?.Line($"SettingsStore: failed to save '{_filePath}': {ex.Message}");
            return false;
        }
    }

    private sealed class SettingsDocument
    {
        public int SchemaVersion { get; set; }
        public Dictionary<string, JsonElement>? Values { get; set; }
    }
}
