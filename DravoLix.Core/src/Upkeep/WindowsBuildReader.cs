using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Reads the Windows build number, update revision and display version from the registry.
///
/// A read that fails or finds nothing yields null for that value rather than an exception.
/// </summary>
public sealed class WindowsBuildReader : IWindowsBuildReader
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private readonly IRegistryFacade _registry;

    public WindowsBuildReader(IRegistryFacade registry) =>
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));

    /// <summary>
    /// Each value is read separately, so one missing or unreadable value leaves the others intact.
    /// </summary>
    public WindowsBuild Read() => new(
        CurrentBuild: ReadString("CurrentBuildNumber"),
        Ubr: ReadInt("UBR"),
        DisplayVersion: ReadString("DisplayVersion"));

    private string? ReadString(string valueName)
    {
        var r = TryRead(valueName);
        // A blank string counts as absent; a present one is trimmed.
        return r.Found && r.Value is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
    }

    private int? ReadInt(string valueName)
    {
        var r = TryRead(valueName);
        // An int is taken as it is, a long only when it fits; other types are not coerced.
        return r.Found ? r.Value switch
        {
            int i => i,
            long l when l >= int.MinValue && l <= int.MaxValue => (int)l,
            _ => null
        } : null;
    }

    private RegistryReadResult TryRead(string valueName)
    {
        // Any exception from the facade becomes Absent, so Read never throws for a registry
        // problem.
        try { return _registry.TryReadValue(TweakRegistryHive.LocalMachine, CurrentVersionKey, valueName); }
        catch (Exception) { return RegistryReadResult.Absent; }   // never fatal
    }
}
