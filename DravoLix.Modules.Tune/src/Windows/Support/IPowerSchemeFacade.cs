namespace DravoLix.Modules.Tune.Tweaks.Windows.Support;

/// <summary>
/// Abstracts the power-scheme primitives so unit tests don't need a live Win32 power
/// engine to drive the policy.
/// </summary>
public interface IPowerSchemeFacade
{
    /// <summary>Queries the current active scheme GUID. Returns <c>null</c> on failure.</summary>
    Guid? TryGetActiveSchemeGuid();

    /// <summary>Sets the active power scheme to the supplied GUID. Returns <c>true</c> on success.</summary>
    bool TrySetActiveScheme(Guid schemeGuid);

    /// <summary>
    /// Resolves the human-readable name of the supplied scheme GUID, or
    /// <c>null</c> when it can't be resolved.
    /// </summary>
    string? TryGetSchemeFriendlyName(Guid schemeGuid);

    /// <summary>
    /// Duplicates the supplied scheme GUID into a new scheme, returning the new GUID on
    /// success or <c>null</c> on failure.
    /// </summary>
    Guid? TryDuplicateScheme(Guid sourceSchemeGuid);

    /// <summary>
    /// Deletes the supplied scheme GUID. Returns <c>true</c> on success.
    /// </summary>
    bool TryDeleteScheme(Guid schemeGuid);
}
