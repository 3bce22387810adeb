/*
 * Builds the home hub's display state from the last Checkup report, the game catalog, settings and
 * an optional upkeep service. Refresh runs once from the constructor and again on each navigation.
 * It recomputes, in order, the report summary, the next-step card, the game list, the upkeep line
 * and the auto-switch text. The summary and the next-step card share one report lookup. Commands
 * only raise NavigateRequested or CheckupRequested with a key, so whoever subscribes does the
 * navigating. Upkeep changes arrive by event and are moved onto the UI dispatcher before bound
 * properties change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Checkup;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Platform;
using DravoLix.Core.Upkeep;

namespace DravoLix.Shell.ViewModels;

/// <summary>A game shown on the PC Checkup hub's "your games" card.</summary>
public sealed record HomeGame(
    string Name,
    string ExeName,
    string ExePath,
    string Detail,
    bool IsRunning,
    string Initial);

/// <summary>
/// The PC Checkup hub: what we last learned about this PC, and the one sensible next
/// step. This is the front door of the app, so it must stay true on a PC that has never
/// been checked up: then it is an honest invitation, not a dashboard of zeros.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject, INavigationAware
{
    private readonly CheckupCoordinator _coordinator;
    private readonly IGameCatalog _catalog;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Clock for every relative age shown, so an injected TimeProvider controls "Played …" and
    /// report age text; it falls back to the system clock.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional; when absent, RefreshUpkeep receives null and UpkeepLine stays null.
    /// </summary>
    private readonly IUpkeepService? _upkeep;

    [ObservableProperty]
    private string? _upkeepLine;

    /// <summary>
    /// True only when a report exists and CheckupRanker produced a rank for it.
    /// </summary>
    [ObservableProperty]
    private bool _hasReport;

    /// <summary>
    /// Zero when there is no rank, as are RankScore and the empty RankName.
    /// </summary>
    [ObservableProperty]
    private int _rankTier;

    [ObservableProperty]
    private int _rankScore;

    [ObservableProperty]
    private string _rankName = string.Empty;

    [ObservableProperty]
    private string _reportTitle = string.Empty;

    [ObservableProperty]
    private string _reportDetail = string.Empty;

    [ObservableProperty]
    private string _actionTitle = string.Empty;

    [ObservableProperty]
    private string _actionBody = string.Empty;

    [ObservableProperty]
    private string _actionButton = string.Empty;

    [ObservableProperty]
    private string _autoSwitchText = string.Empty;

    public HomeViewModel(
        CheckupCoordinator coordinator,
        IGameCatalog catalog,
        ISettingsStore settings,
        TimeProvider? time = null,
        IUpkeepService? upkeep = null,
        TrialCardViewModel? trialCard = null)
    {
        // Falls back to TrialCardViewModel.Hidden, so TrialCard is never null for bindings or for
        // OnNavigatedTo.
        TrialCard = trialCard ?? TrialCardViewModel.Hidden;
        _coordinator = coordinator;
        _catalog = catalog;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _upkeep = upkeep;
        if (_upkeep is not null) _upkeep.StateChanged += OnUpkeepStateChanged;
        // Runs last because RefreshGames and AgeText read _time, and RefreshUpkeep reads _upkeep,
        // all assigned above.
        Refresh();
    }

    /// <summary>The games this PC can actually see, capped so the card stays a card.</summary>
    public ObservableCollection<HomeGame> RecentGames { get; } = new();

    /// <summary>
    /// Carries route keys: "checkup", "news" or "profiles".
    /// </summary>
    public event Action<string>? NavigateRequested;

    /// <summary>Opens the Checkup with a game already chosen — how a game's own page hands off to a measurement.</summary>
    public event Action<string>? CheckupRequested;

    /// <summary>
    /// Computed from the collection, so RefreshGames raises its change notification by hand after
    /// rebuilding.
    /// </summary>
    public bool HasGames => RecentGames.Count > 0;

    public TrialCardViewModel TrialCard { get; }

    public void OnNavigatedTo()
    {
        // Both cards refresh on each arrival, so a report finished on another page shows up here.
        TrialCard.Refresh();
        Refresh();
    }

    private void Refresh()
    {
        // Prefers the coordinator's in-memory report and only then loads the last stored one; null
        // means this PC has no Checkup yet.
        var report = _coordinator.Current ?? _coordinator.LoadLast();

        RefreshReport(report);
        RefreshAction(report);
        RefreshGames();
        RefreshUpkeep(_upkeep?.Current);

        // Either the timer or the stretch auto-mode flag being nonzero counts as on; missing keys
        // default to 0, meaning off.
        var autoSwitch = _settings.GetInt("timer.autoModeEnabled", 0) != 0
                      || _settings.GetInt("stretch.autoModeEnabled", 0) != 0;
        AutoSwitchText = autoSwitch
            ? "Auto-switch is on: a game's profile applies when it launches."
            : "Auto-switch is off. Turn it on in Games to apply a game's profile when it launches.";
    }

    private void RefreshReport(CheckupReport? report)
    {
        // A report can still yield no rank, and then the hub behaves as if there were no report
        // and clears both texts.
        var rank = report is null ? null : CheckupRanker.Current(report);

        HasReport = rank is not null;
        RankTier = rank?.Tier ?? 0;
        RankScore = rank?.Score ?? 0;
        RankName = rank?.Name ?? string.Empty;

        if (report is null || rank is null)
        {
            ReportTitle = string.Empty;
            ReportDetail = string.Empty;
            return;
        }

        // Name chain: a known-game lookup by baseline id (or game id), then the catalog name for
        // the baseline exe, then the stored display name. If all are null, the title is just "Your
        // last Checkup".
        var game = KnownGames.FindById(report.BaselineGameId ?? report.GameId)?.DisplayName
                   ?? (report.BaselineExeName is { } exe ? _catalog.DisplayNameFor(exe) : null)
                   ?? report.GameDisplayName;

        // The re-test is shown only when it is available and was analysed; otherwise the baseline
        // is shown, which may itself be null or unavailable, leaving the detail empty.
        var latest = report.After is { IsAvailable: true } && report.AfterAnalysis is not null
            ? report.After
            : report.Baseline;

        ReportTitle = game is null ? "Your last Checkup" : $"Your last Checkup: {game}";
        // For example, 57.6 fps lows and a 60 goal read "1% lows 58 fps against a 60 fps goal · "
        // plus the age, taken from BaselineUtc or else CreatedUtc.
        ReportDetail = latest is not null && latest.IsAvailable
            ? $"1% lows {Math.Round(latest.OnePercentLowFps):0} fps against a {report.GoalFps} fps goal · "
              + AgeText(report.BaselineUtc ?? report.CreatedUtc)
            : string.Empty;
    }

    /// <summary>
    /// With no report, the switch sees null and offers the first Checkup; any stage not listed
    /// falls to "Run another Checkup". The Reported plural reads "1 Windows fix" or "3 Windows
    /// fixes".
    /// </summary>
    private void RefreshAction(CheckupReport? report)
    {
        (string title, string body, string button, string target) action = report?.Stage switch
        {
            null => (
                "Run your first PC Checkup",
                "About two minutes: we measure how a real game runs on this PC, name what's holding it back, "
                + "and fix what Windows can fix.",
                "Start the Checkup", "checkup"),

            CheckupStage.AwaitingBaseline => (
                "Finish your Checkup",
                "Your PC is scanned. The last step is measuring a game, so we can tell what's really "
                + "holding it back.",
                "Continue", "checkup"),

            CheckupStage.WaitingForNextGame => (
                "Waiting for your next game",
                "Go play. A few minutes into your next game we take a 60-second measurement in the background, "
                + "and your report will be ready.",
                "See status", "checkup"),

            CheckupStage.Reported => report!.PlanTweakIds.Count > 0
                ? ("Apply your plan",
                   $"{report.PlanTweakIds.Count} Windows fix{(report.PlanTweakIds.Count == 1 ? string.Empty : "es")} "
                   + "matched to what we measured. Apply them, then we re-test the same game to prove the result.",
                   "Open my report", "checkup")
                : ("See what to do next",
                   "Your report names what's holding this PC back and what would help.",
                   "Open my report", "checkup"),

            CheckupStage.Applied => (
                "Prove it with a re-test",
                "Play the same game the same way and we'll measure again, so you see the real before and after.",
                "Re-test", "checkup"),

            CheckupStage.Retested => (
                "Share your result",
                "Your before and after are measured. Copy a picture of your tier, or open the web report.",
                "Open my report", "checkup"),

            _ => ("Run another Checkup", "Measure a different game, or the same one after a change.",
                  "Start a Checkup", "checkup"),
        };

        ActionTitle = action.title;
        ActionBody = action.body;
        ActionButton = action.button;
        // Kept so DoAction can raise whichever target the current stage chose; every case
        // currently yields "checkup".
        _actionTarget = action.target;
    }

    private string _actionTarget = "checkup";

    private void RefreshGames()
    {
        // Rebuilds from scratch with up to four games, in catalog order, that were played, are
        // running, or have a profile. Detail prefers "Running now" over a played age and is empty
        // when neither applies. The initial is empty for an empty name.
        RecentGames.Clear();
        foreach (var game in _catalog.GetGames().Where(g => g.LastPlayedUtc is not null
                                                           || g.IsRunning || g.HasProfile).Take(4))
        {
            RecentGames.Add(new HomeGame(
                game.DisplayName,
                game.ExeName,
                game.ExePath,
                game.IsRunning ? "Running now"
                : game.LastPlayedUtc is { } lastPlayedAt
                    ? "Played " + GameCardViewModel.Relative(lastPlayedAt, _time.GetUtcNow())
                    : string.Empty,
                game.IsRunning,
                game.DisplayName.Length > 0 ? char.ToUpperInvariant(game.DisplayName[0]).ToString() : string.Empty));
        }
        OnPropertyChanged(nameof(HasGames));
    }

    private void RefreshUpkeep(UpkeepState? state)
    {
        // The first item needing attention wins over the month headline, and blank values are
        // skipped; the result is null when state is null or both are blank.
        var watched = state?.NeedsAttention.FirstOrDefault()?.Title;
        var month = state?.Month.Headline;
        UpkeepLine = !string.IsNullOrWhiteSpace(watched) ? watched
            : !string.IsNullOrWhiteSpace(month) ? month
            : null;
    }

    /// <summary>The background service reports from a worker thread; views belong on the UI thread.</summary>
    private void OnUpkeepStateChanged(UpkeepState state)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application (no dispatcher) or when already on the UI thread, it updates
        // inline; otherwise the update is queued and not awaited.
        if (dispatcher is null || dispatcher.CheckAccess()) { RefreshUpkeep(state); return; }
        dispatcher.InvokeAsync(() => RefreshUpkeep(state));
    }

    private string AgeText(DateTimeOffset at) => GameCardViewModel.Relative(at, _time.GetUtcNow());

    /// <summary>
    /// Navigates to whatever RefreshAction last stored, not a fixed page.
    /// </summary>
    [RelayCommand]
    private void DoAction() => NavigateRequested?.Invoke(_actionTarget);

    [RelayCommand]
    private void OpenCheckup() => NavigateRequested?.Invoke("checkup");

    [RelayCommand]
    private void OpenNews() => NavigateRequested?.Invoke("news");

    /// <summary>
    /// The Games page is reached under the route key "profiles".
    /// </summary>
    [RelayCommand]
    private void OpenGames() => NavigateRequested?.Invoke("profiles");

    /// <summary>A game card's entry point: open the Checkup with that game aimed at.</summary>
    [RelayCommand]
    private void CheckupGame(HomeGame game) => CheckupRequested?.Invoke(game?.ExeName!);
}
