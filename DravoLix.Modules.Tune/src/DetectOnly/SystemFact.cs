namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System;
using System.Collections.Generic;

/// <summary>A single reported value that a <see cref="SystemFact"/> rests on.</summary>
public sealed record SystemFactValue(string Name, string? Value);

/// <summary>
/// What a fact tweak concluded about the machine - deliberately not a <c>TweakState</c>.
///
/// <para>
/// A storage type is not something the user enables, disables, or switches, so forcing
/// one of the three driver verdicts onto it would lie in the direction of either "applied" or "not
/// applied". <see cref="Summary"/> and <see cref="Values"/> are the fact itself; the status only says
/// whether it is worth looking at. The generic detection shape is still available through
/// <see cref="SystemFactTweakBase.DetectCoreAsync"/>, but nothing here is a switch.
/// </para>
/// </summary>
public sealed record SystemFact(
    string FactId,
    SystemFactStatus Status,
    string Summary,
    IReadOnlyList<SystemFactValue> Values)
{
    /// <summary>
    /// Status is always Unknown and Values is always empty. An empty Values list therefore means
    /// nothing usable was read.
    /// </summary>
    public static SystemFact Undeterminable(string factId, string summary) =>
        new(factId, SystemFactStatus.Unknown, summary, Array.Empty<SystemFactValue>());
}
