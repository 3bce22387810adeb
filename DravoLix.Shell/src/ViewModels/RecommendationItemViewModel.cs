/*
 * Copies a recommendation's rank, rationale, elevation need and tweak details into read-only
 * properties once, at construction, and keeps the tweak itself so callers can act on it. The coach
 * sentence and the last error are the only settable, change-notifying state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Advisor;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// One rendered recommendation. Carries the underlying ITweak handle so the advisor panel can
/// drive the tweak itself.
/// </summary>
public sealed partial class RecommendationItemViewModel : ObservableObject
{
    public RecommendationItemViewModel(Recommendation recommendation)
    {
        Rank = recommendation.Rank;
        Name = recommendation.Tweak.Name;
        Category = recommendation.Tweak.Category.ToString();
        Risk = recommendation.Tweak.Risk;
        Rationale = recommendation.Rationale;
        ArticleUrl = recommendation.Tweak.ArticleUrl;
        Tweak = recommendation.Tweak;
        TweakImpact? impact = recommendation.Tweak.LastMeasuredImpact;
        // When the tweak has no last measured impact, the summary falls back to a fixed message
        // and HasMeasuredImpact is false, so the two always agree.
        ImpactSummary = impact?.Summary ?? "Not yet measured on this machine.";
        HasMeasuredImpact = impact is not null;
        RequiresElevation = recommendation.RequiresElevation;
    }

    public int Rank { get; }
    public string Name { get; }
    public string Category { get; }
    public TweakRisk Risk { get; }
    public string Rationale { get; }
    public string ArticleUrl { get; }
    public string ImpactSummary { get; }
    public bool HasMeasuredImpact { get; }
    public bool RequiresElevation { get; }

    /// <summary>The tweak this entry drives.</summary>
    public ITweak Tweak { get; }

    [ObservableProperty]
    private string? _coachSentence;

    /// <summary>
    /// HasCoachSentence is computed, so raising its change here keeps bindings in step. A null or
    /// empty sentence both read as false.
    /// </summary>
    partial void OnCoachSentenceChanged(string? value) => OnPropertyChanged(nameof(HasCoachSentence));

    public bool HasCoachSentence => !string.IsNullOrEmpty(CoachSentence);

    [ObservableProperty]
    private string? _lastError;
}
