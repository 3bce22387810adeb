namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

using System.Collections.Generic;
using DravoLix.Core.TweakEngine;

/// <summary>
/// Declarative spec for a per-adapter registry-value tweak.
/// </summary>
/// <param name="Id">Stable catalog id.</param>
/// <param name="Name">User-facing name.</param>
/// <param name="Risk">Risk classification.</param>
/// <param name="Explanation">One-sentence explanation.</param>
/// <param name="ArticleUrl">Reference article URL.</param>
/// <param name="KeyKind">Which class key the values live under.</param>
/// <param name="Values">Registry values to apply.</param>
public sealed record AdapterRegistryTweakDefinition(
    string Id,
    string Name,
    TweakRisk Risk,
    string Explanation,
    string ArticleUrl,
    AdapterRegistryKeyKind KeyKind,
    IReadOnlyList<AdapterRegistryValue> Values);
