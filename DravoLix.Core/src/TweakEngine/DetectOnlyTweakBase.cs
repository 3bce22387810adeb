namespace DravoLix.Core.TweakEngine;

/// <summary>
/// A measurement-only tweak whose detection is custom per-concrete-class. Concrete subclasses implement
/// <see cref="DetectCoreAsync"/>; they never apply or revert anything. The short constructor reports
/// <see cref="TweakCategory.DetectOnly"/>.
/// </summary>
public abstract class DetectOnlyTweakBase : ITweak
{
    /// <summary>
    /// Fixes the category to DetectOnly; use the longer overload when a measurement-only tweak must
    /// report another category.
    /// </summary>
    protected DetectOnlyTweakBase(
        string id, string name, TweakRisk risk, string explanation, string articleUrl)
        : this(id, name, TweakCategory.DetectOnly, risk, explanation, articleUrl)
    {
    }

    /// <summary>
    /// Any category is accepted here, including ones that would otherwise imply apply support. Null
    /// strings throw; enum values are not range-checked.
    /// </summary>
    protected DetectOnlyTweakBase(
        string id, string name, TweakCategory category, TweakRisk risk, string explanation, string articleUrl)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Category = category;
        Risk = risk;
        Explanation = explanation ?? throw new ArgumentNullException(nameof(explanation));
        ArticleUrl = articleUrl ?? throw new ArgumentNullException(nameof(articleUrl));
    }

    public string Id { get; }
    public string Name { get; }
    public TweakCategory Category { get; }
    public TweakRisk Risk { get; }
    public string Explanation { get; }
    public string ArticleUrl { get; }

    /// <summary>This base doesn't itself produce a before/after measurement; a concrete subclass
    /// may override it.</summary>
    public virtual TweakImpact? LastMeasuredImpact => null;

    /// <summary>Guards on cancellation, then delegates to <see cref="DetectCoreAsync"/>; any
    /// non-cancellation exception is converted to an <see cref="TweakState.Unknown"/> result.</summary>
    public async Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default)
    {
        // Checked outside the try, so a token that is already cancelled throws instead of becoming
        // an Unknown result.
        ct.ThrowIfCancellationRequested();

        try
        {
            return await DetectCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller instead of being reported as a
            // failed detection.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the stack trace is dropped.
            return new TweakDetectionResult(
                TweakState.Unknown,
                "Detection failed for '" + Name + "': " + ex.Message,
                DateTimeOffset.UtcNow);
        }
    }

    protected abstract Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct);
}
