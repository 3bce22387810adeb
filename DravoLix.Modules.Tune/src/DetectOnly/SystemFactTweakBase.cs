namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;

/// <summary>
/// A fact about the machine - storage type, GPU Resizable BAR - rather than a setting that can be
/// switched.
///
/// <para>Facts report what they found through <see cref="ISystemFactTweak"/>; as detection-only
/// tweaks they cannot be applied. The generic detection shape is still produced by folding the
/// fact's status into a <see cref="TweakState"/>.</para>
/// </summary>
public abstract class SystemFactTweakBase : DetectOnlyTweakBase, ISystemFactTweak
{
    /// <summary>
    /// Every fact tweak is filed under the SystemFacts category, whatever its risk.
    /// </summary>
    protected SystemFactTweakBase(
        string id,
        string name,
        TweakRisk risk,
        string explanation,
        string? articleUrl)
        : base(id, name, TweakCategory.SystemFacts, risk, explanation, articleUrl)
    {
    }

    /// <inheritdoc />
    /// <remarks>
    /// A fact has no answer without the machine, so a failed read is
    /// <see cref="SystemFactStatus.Unknown"/> - never <see cref="SystemFactStatus.Optimal"/>.
    /// Cancellation still propagates rather than being reported as a verdict.
    /// </remarks>
    public async Task<SystemFact> ReadFactAsync(CancellationToken ct = default)
    {
        // An already-cancelled token throws here, before any read starts.
        ct.ThrowIfCancellationRequested();
        try
        {
            // After the read, the continuation does not return to the calling (WPF) context.
            return await ReadFactCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing keeps cancellation, including TaskCanceledException, from being turned
            // into an Unknown verdict.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes Unknown with the exception message and no values.
            return SystemFact.Undeterminable(Id, $"Detection failed for '{Name}': {ex.Message}");
        }
    }

    /// <summary>
    /// Folds the fact into the generic detection shape, so facts still answer the questions the rest
    /// of the catalog does with the same machinery. Detection <see cref="TweakState.Applied"/> means
    /// the fact is optimal; <see cref="TweakState.NotApplied"/> means it is suboptimal.
    /// </summary>
    protected sealed override async Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        SystemFact fact = await ReadFactAsync(ct).ConfigureAwait(false);
        // The timestamp is when detection finished, in UTC.
        return new TweakDetectionResult(ToTweakState(fact.Status), fact.Summary, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Only Optimal maps to Applied. Unknown, and any status not listed, maps to
    /// TweakState.Unknown.
    /// </summary>
    public static TweakState ToTweakState(SystemFactStatus status) => status switch
    {
        SystemFactStatus.Optimal => TweakState.Applied,
        SystemFactStatus.Suboptimal => TweakState.NotApplied,
        _ => TweakState.Unknown,
    };

    protected abstract Task<SystemFact> ReadFactCoreAsync(CancellationToken ct);
}
