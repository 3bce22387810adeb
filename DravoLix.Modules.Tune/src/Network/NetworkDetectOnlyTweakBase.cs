using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.Network;

/// <summary>
/// Shared identity/metadata/detect-only shape for <c>DravoLix.Modules.Tune.Tweaks.Network</c>
/// tweaks that deliberately have no mutation lifecycle - no registry value, adapter setting, driver
/// key, or task to write. Concrete subclasses supply the detection logic and the exact
/// <c>Explanation</c> text the entry must publish, without this class encoding or overriding either
/// of those - the entry's honesty is the whole point.
/// </summary>
public abstract class NetworkDetectOnlyTweakBase : ITweak
{
    /// <summary>
    /// All four strings must be non-null. Empty strings are accepted as they are.
    /// </summary>
    protected NetworkDetectOnlyTweakBase(
        string id,
        string name,
        TweakRisk risk,
        string explanation,
        string articleUrl)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Risk = risk;
        Explanation = explanation ?? throw new ArgumentNullException(nameof(explanation));
        ArticleUrl = articleUrl ?? throw new ArgumentNullException(nameof(articleUrl));
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// The category is fixed for every subclass, so a subclass cannot file itself elsewhere.
    /// </summary>
    public TweakCategory Category => TweakCategory.Network;

    public TweakRisk Risk { get; }

    public string Explanation { get; }

    public string ArticleUrl { get; }

    public virtual TweakImpact? LastMeasuredImpact => null;

    /// <summary>
    /// This method is not virtual, so every subclass gets the same guard. Any exception except
    /// cancellation becomes an Unknown result, and subclasses override only DetectCoreAsync.
    /// </summary>
    public async Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            return await DetectCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being reported as a detection failure.
            throw;
        }
        catch (Exception ex)
        {
            return new TweakDetectionResult(
                TweakState.Unknown,
                $"Detection failed for '{Name}': {ex.Message}",
                DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Inspect-only logic for this tweak. Never mutates anything.</summary>
    protected abstract Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct);
}
