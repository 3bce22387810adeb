/*
 * Keeps the exe names the user marked as not a game, stored as one JSON string array under a
 * single settings key. Every name passes through the shared normaliser on load, lookup, add and
 * remove, so all comparisons use the same case-insensitive form. One lock guards the in-memory
 * set, and each real change rewrites the whole array before raising Changed.
 */
using System.Text.Json;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Platform;

namespace DravoLix.Core.GameLayer;

public sealed class SettingsGameIgnoreList : IGameIgnoreList
{
    public const string SettingKey = "games.ignored";
    private readonly ISettingsStore _settings;
    private readonly object _gate = new();
    /// <summary>
    /// Normalised, case-insensitive names; read and changed only under _gate.
    /// </summary>
    private HashSet<string> _entries;

    public SettingsGameIgnoreList(ISettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _entries = Load();
    }

    public event Action? Changed;

    public IReadOnlyList<string> All
    {
        // Returns a sorted copy taken under the lock, so callers can enumerate it while Add or
        // Remove run.
        get { lock (_gate) return _entries.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    public bool IsIgnored(string exeName)
    {
        var key = ProcessGameDetectionService.Normalize(exeName);
        if (key is null) return false;
        lock (_gate) return _entries.Contains(key);
    }

    public void Add(string exeName) => Mutate(exeName, add: true);
    public void Remove(string exeName) => Mutate(exeName, add: false);

    private void Mutate(string exeName, bool add)
    {
        var key = ProcessGameDetectionService.Normalize(exeName);
        if (key is null) return;
        lock (_gate)
        {
            if (!(add ? _entries.Add(key) : _entries.Remove(key))) return;   // no-op: no disk write, and — the Changed below — no event
            // Ordinal ordering makes the same set always serialise to the same string.
            _settings.SetString(SettingKey, JsonSerializer.Serialize(_entries.OrderBy(e => e, StringComparer.Ordinal).ToArray()));
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
    }

    private HashSet<string> Load()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var json = _settings.GetString(SettingKey);
            if (!string.IsNullOrWhiteSpace(json))
                foreach (var entry in JsonSerializer.Deserialize<string[]>(json) ?? [])
                {
                    // Stored entries that normalise to null are dropped rather than kept.
                    var key = ProcessGameDetectionService.Normalize(entry);
                    if (key is not null) set.Add(key);
                }
        }
        catch { /* unreadable list: nothing is ignored, which is a safe default */ }
        return set;
    }
}
