namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

using DravoLix.Core.TweakEngine;

/// <summary>
/// One registry value to set under the per-adapter parameter key.
/// </summary>
/// <param name="ValueName">The registry value name (e.g., <c>*FlowControl</c>).</param>
/// <param name="DesiredValue">The desired value.</param>
/// <param name="DesiredKind">The expected <see cref="TweakRegistryValueKind"/>.</param>
public sealed record AdapterRegistryValue(
    string ValueName,
    object DesiredValue,
    TweakRegistryValueKind DesiredKind);
