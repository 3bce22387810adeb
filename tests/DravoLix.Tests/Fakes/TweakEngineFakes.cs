/*
 * In-memory doubles for the tweak engine's system facades. FakeRegistry keeps values keyed by
 * hive, key path and value name. Set, Has and Get let a test seed and inspect it directly, while
 * WriteValue fails for any value name listed in Refused. FakeServices writes start modes only for
 * services already in Modes, matched case-insensitively. Restore-point creation always succeeds,
 * and the tier gate returns the flag it was built with.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Watchdog;

namespace DravoLix.Tests.Fakes;

/// <summary>An in-memory registry; value names in <see cref="Refused"/> fail to write.</summary>
internal sealed class FakeRegistry : IRegistryFacade
{
    /// <summary>
    /// Tuple keys compare their strings with default equality, so key paths and value names are
    /// case-sensitive here.
    /// </summary>
    private readonly Dictionary<(TweakRegistryHive, string, string), (object Value, TweakRegistryValueKind Kind)> _values = new();

    /// <summary>
    /// Matched by value name alone with ordinal comparison, so a listed name is refused under every
    /// hive and key.
    /// </summary>
    public HashSet<string> Refused { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Seeding bypasses Refused, so a refused value can still be present for reads.
    /// </summary>
    public void Set(TweakRegistryHive hive, string key, string name, object value, TweakRegistryValueKind kind)
        => _values[(hive, key, name)] = (value, kind);

    public bool Has(TweakRegistryHive hive, string key, string name) => _values.ContainsKey((hive, key, name));

    public object? Get(TweakRegistryHive hive, string key, string name)
        => _values.TryGetValue((hive, key, name), out var v) ? v.Value : null;

    /// <summary>
    /// A missing value reads as RegistryReadResult.Absent rather than null.
    /// </summary>
    public RegistryReadResult TryReadValue(TweakRegistryHive hive, string subKeyPath, string valueName)
        => _values.TryGetValue((hive, subKeyPath, valueName), out var v)
            ? new RegistryReadResult(true, v.Value, v.Kind)
            : RegistryReadResult.Absent;

    public bool WriteValue(TweakRegistryHive hive, string subKeyPath, string valueName, object value, TweakRegistryValueKind kind)
    {
        if (Refused.Contains(valueName))
        {
            return false;
        }
        _values[(hive, subKeyPath, valueName)] = (value, kind);
        return true;
    }

    /// <summary>
    /// Deleting reports success whether or not the value existed.
    /// </summary>
    public bool DeleteValue(TweakRegistryHive hive, string subKeyPath, string valueName)
    {
        _values.Remove((hive, subKeyPath, valueName));
        return true;
    }
}

internal sealed class FakeServices : IServiceControlFacade
{
    public Dictionary<string, TweakServiceStartMode> Modes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ServiceReadResult TryReadStartMode(string serviceName)
        => Modes.TryGetValue(serviceName, out var mode) ? new ServiceReadResult(true, mode) : ServiceReadResult.NotFound;

    public bool WriteStartMode(string serviceName, TweakServiceStartMode mode)
    {
        // An unknown service fails the write and is not added, so a test must seed Modes first.
        if (!Modes.ContainsKey(serviceName))
        {
            return false;
        }
        Modes[serviceName] = mode;
        return true;
    }
}

internal sealed class FakeRestorePoints : IRestorePointService
{
    /// <summary>
    /// Always reports success with the same detail text.
    /// </summary>
    public Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default)
        => Task.FromResult(new RestorePointResult(true, "created"));
}

internal sealed class FakeTierGate(bool isPro) : IWatchdogTierGate
{
    public bool IsPro => isPro;
}
