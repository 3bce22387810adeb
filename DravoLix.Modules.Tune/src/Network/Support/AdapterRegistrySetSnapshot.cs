namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

using System.Collections.Generic;

/// <summary>
/// Whole-apply rollback record produced by any per-adapter registry tweak.
/// </summary>
/// <param name="SubKeyPath">Full registry subkey path.</param>
/// <param name="AdapterId">Stable adapter identity.</param>
/// <param name="Values">Per-value prior-state captures.</param>
public sealed record AdapterRegistrySetSnapshot(
    string SubKeyPath,
    string AdapterId,
    IReadOnlyList<AdapterRegistryValueSnapshot> Values);
