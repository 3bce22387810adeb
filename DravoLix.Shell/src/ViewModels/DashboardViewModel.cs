/*
 * Runs the advisor over the whole tweak catalog on a worker thread, turns its detections into a
 * score and band, and fills the recommendation list by rank, then asks the percentile and explain
 * services for a comparison line and coach sentences. The first navigation starts one scan; later
 * scans come from ScanCommand. Applying goes through the tier policy and then the engine, one
 * tweak per transaction, with any failure written to the item. IsScanning disables both Scan and
 * Apply while a scan runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Advisor;
using DravoLix.Core.Advisor.Scoring;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Licensing;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// PC Health: the Advisor's sweep of the catalog as a 0–100 score with its band and, when the
/// server knows it, how this PC compares; below it the ranked recommendations, each applied
/// through the engine, with the Advisor's coach sentence where the explain service gave one.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject, INavigationAware
{
    private readonly IAdvisor _advisor;
    private readonly ITweakCatalog _catalog;
    private readonly ITweakEngine _engine;
    private readonly IScoreCalculator _scoreCalculator;
    private readonly IAdvisorPercentileClient _percentile;
    private readonly IAdvisorExplainClient _explain;
    private readonly IAdvisorSystemContextProvider _system;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ITweakTierPolicy _tierPolicy;
    /// <summary>
    /// Set before the scan starts, so navigating back while the first scan is still running does
    /// not start a second one.
    /// </summary>
    private bool _scanned;

    public DashboardViewModel(
        IAdvisor advisor,
        ITweakCatalog catalog,
        ITweakEngine engine,
        IScoreCalculator scoreCalculator,
        IAdvisorPercentileClient percentile,
        IAdvisorExplainClient explain,
        IAdvisorSystemContextProvider system,
        ILicenseService license,
        ITelemetryService telemetry,
        ITweakTierPolicy? tierPolicy = null)
    {
        _advisor = advisor;
        _catalog = catalog;
        _engine = engine;
        _scoreCalculator = scoreCalculator;
        _percentile = percentile;
        _explain = explain;
        _system = system;
        _license = license;
        _telemetry = telemetry;
        // With no policy supplied, a default TweakTierPolicy is used.
        _tierPolicy = tierPolicy ?? new TweakTierPolicy();
    }

    /// <summary>The user asked for a PC Checkup from this page.</summary>
    public event Action? CheckupRequested;

    public ObservableCollection<RecommendationItemViewModel> Recommendations { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(ApplyCommand))]
    private bool _isScanning;

    [ObservableProperty] private int _score;

    [ObservableProperty] private string _bandText = string.Empty;

    [ObservableProperty] private string _percentileText = string.Empty;

    [ObservableProperty] private string _headline = string.Empty;

    [ObservableProperty] private string _verdict = string.Empty;

    [ObservableProperty] private string _statusText = "Not scanned yet.";

    public void OnNavigatedTo()
    {
        // The first visit runs the sweep; later visits keep the last result until Scan is pressed.
        if (!_scanned)
        {
            _scanned = true;
            // The task is discarded; errors thrown inside ScanAsync's try block end up in
            // StatusText rather than in this task.
            _ = ScanAsync();
        }
    }

    private bool CanScan() => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        IsScanning = true;
        StatusText = "Checking this PC…";
        try
        {
            var tweaks = _catalog.All;
            // The full scan also returns every detection, which the score is computed over.
            AdvisorFullScanResult result = _advisor is IAdvisorFullScan full
                ? await Task.Run(() => full.ScanFullAsync(tweaks)).ConfigureAwait(true)
                : new AdvisorFullScanResult(await Task.Run(() => _advisor.ScanAsync(tweaks)).ConfigureAwait(true), Array.Empty<ScoredDetection>());

            // An advisor without IAdvisorFullScan yields an empty detection list, so the score is
            // then calculated over no detections.
            var score = _scoreCalculator.Calculate(result.Detections);
            Score = score.Score;
            // Only Unknown is spelled out here; every other band shows its enum name.
            BandText = score.Band == ScoreBand.Unknown ? "Unknown" : score.Band.ToString();
            // Clearing first makes a re-scan replace the list rather than append to it; ranks 3,
            // 1, 2 show as 1, 2, 3.
            Recommendations.Clear();
            foreach (var recommendation in result.Recommendations.OrderBy(r => r.Rank))
                Recommendations.Add(new RecommendationItemViewModel(recommendation));
            StatusText = Recommendations.Count == 0
                ? "Nothing to recommend right now."
                : $"{Recommendations.Count} recommendation(s).";

            // If this call or the explain call throws, the catch overwrites the recommendation
            // count in StatusText, but the score and list already shown stay.
            var percentile = await _percentile.GetPercentileAsync(score).ConfigureAwait(true);
            PercentileText = percentile.Percentile is { } p
                ? $"Better than {p}% of PCs we've checked."
                : string.Empty;

            // Runs after the list is filled, because coach sentences are matched to existing items
            // by tweak id.
            await ExplainAsync(score, result.Recommendations).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText = "The check didn't finish: " + ex.Message;
        }
        finally
        {
            // Reset in finally so both commands become available again even after a failed scan.
            IsScanning = false;
        }
    }

    private async Task ExplainAsync(ScoreResult score, IReadOnlyList<Recommendation> recommendations)
    {
        var request = AdvisorExplainRequestBuilder.Build(
            _license.LicenseKey, _license.InstanceId, _telemetry.AnonId, score, _system.GetContext(), recommendations);
        var outcome = await _explain.ExplainAsync(request).ConfigureAwait(true);
        // On any non-success, Headline and Verdict keep whatever the previous scan set.
        if (outcome.Status != AdvisorExplainStatus.Success || outcome.Response is not { } response)
        {
            return;
        }

        Headline = response.Headline;
        Verdict = response.Verdict;
        foreach (var finding in response.Findings)
        {
            // A finding whose id matches no item is skipped; with duplicate ids only the first
            // item gets the sentence.
            var item = Recommendations.FirstOrDefault(r => r.Tweak.Id == finding.Id);
            if (item is not null)
                item.CoachSentence = finding.Sentence;
        }
    }

    /// <summary>
    /// False for a null item or one whose tweak cannot be applied, which disables the button.
    /// </summary>
    private bool CanApply(RecommendationItemViewModel? item) => !IsScanning && item?.Tweak is IApplicableTweak;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync(RecommendationItemViewModel? item)
    {
        if (item?.Tweak is not IApplicableTweak applicable)
        {
            return;
        }

        // The same tier gate as the Tweaks page: a tweak the licence doesn't unlock is not applied.
        if (!_tierPolicy.IsUnlocked(applicable, _license.CurrentStatus))
        {
            item.LastError = "This fix is part of Pro.";
            return;
        }

        // The engine runs on a worker thread; awaiting with ConfigureAwait(true) resumes on the UI
        // context before LastError is set.
        var transaction = await Task.Run(() => _engine.ApplyAsync(new[] { applicable })).ConfigureAwait(true);
        // A committed transaction sets null, clearing the error left by an earlier failed attempt.
        item.LastError = transaction.IsCommitted ? null : TweakFailureMessages.For(transaction.FailureReason);
    }

    [RelayCommand]
    private void RunCheckup()
    {
        CheckupRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenArticle(RecommendationItemViewModel? item)
    {
        // A null item does nothing.
        if (item is not null)
            Helpers.LinkOpener.Open(item.ArticleUrl);
    }
}
