namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

using DravoLix.Core.TweakEngine;

/// <summary>
/// Single per-value rollback data captured for a per-adapter registry tweak.
/// </summary>
/// <param name="ValueName">The registry value name.</param>
/// <param name="Prior">Prior capture.</param>
public sealed record AdapterRegistryValueSnapshot(
    string ValueName,
    RegistryTweakSnapshot Prior);
