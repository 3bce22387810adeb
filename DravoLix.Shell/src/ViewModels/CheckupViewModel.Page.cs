/*
 * Drives the checkup page as a thin view over CheckupCoordinator. Commands call the coordinator,
 * and every report it returns or publishes through ReportChanged ends in Show, which copies it
 * into bindable text, goal chips, PC tiles and finding rows. Long actions pass through RunAsync,
 * which holds IsBusy so the six CanRun commands disable together, and which turns exceptions into
 * StatusText. Advisor chat keeps its own ordered history, sent whole with each question. Upsell,
 * link-opening and clipboard needs leave as events for the view to carry out.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Checkup;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// PC Checkup (Doc 31): pick a game, a concern and a goal, measure, read the findings in the
/// words of <see cref="CheckupText"/>, apply the plan (Pro), measure again, undo, share, and ask
/// the Advisor about the report. Every step runs through <see cref="CheckupCoordinator"/>; this
/// page only shows the report the coordinator publishes.
/// </summary>
public sealed partial class CheckupViewModel : ObservableObject, INavigationAware
{
    private readonly CheckupCoordinator _coordinator;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly ISystemProfileProvider _profiles;
    private readonly IAdvisorChatClient? _chat;
    /// <summary>
    /// User and assistant turns in order; error bubbles shown in Messages are never added here.
    /// </summary>
    private readonly List<ChatMessage> _chatHistory = new();
    /// <summary>
    /// The report last passed to Show; null until then, and SelectGoal and chat do nothing without
    /// it.
    /// </summary>
    private CheckupReport? _report;

    public CheckupViewModel(
        CheckupCoordinator coordinator,
        ISystemProfileProvider profiles,
        ILicenseService license,
        ITelemetryService telemetry,
        IAdvisorChatClient? chat = null)
    {
        _coordinator = coordinator;
        _profiles = profiles;
        _license = license;
        _telemetry = telemetry;
        _chat = chat;
        // Each known game is listed with its first exe name, or null when it lists none.
        foreach (var game in KnownGames.All)
            Games.Add(new CheckupGameOption(game.DisplayName, game, game.ExeNames.FirstOrDefault()));
        // Null when KnownGames.All is empty.
        SelectedGame = Games.FirstOrDefault();
        Concerns.Add(new ConcernChip(CheckupConcern.LowFps, "Low fps"));
        Concerns.Add(new ConcernChip(CheckupConcern.Stutter, "Stutter"));
        Concerns.Add(new ConcernChip(CheckupConcern.InputLag, "Input lag"));
        // The coordinator may publish from a worker thread.
        _coordinator.ReportChanged += report => RunOnUi(() => Show(report));
        _coordinator.CanMeasureChanged += () => RunOnUi(() => OnPropertyChanged(nameof(CanMeasure)));
        // Sets IsPro before the first navigation.
        RefreshLicense();
    }

    /// <summary>A Pro-only action was chosen; carries the upsell surface.</summary>
    public event Action<string>? UpgradeRequested;

    /// <summary>A link should open in the browser.</summary>
    public event Action<string>? OpenUrlRequested;

    /// <summary>Text (the share link) should go to the clipboard.</summary>
    public event Action<string>? CopyRequested;

    public ObservableCollection<CheckupGameOption> Games { get; } = new();

    public ObservableCollection<ConcernChip> Concerns { get; } = new();

    public ObservableCollection<GoalChip> Goals { get; } = new();

    public ObservableCollection<PcTile> PcTiles { get; } = new();

    public ObservableCollection<CheckupFindingRow> Findings { get; } = new();

    public ObservableCollection<ChatBubble> Messages { get; } = new();

    [ObservableProperty] private CheckupGameOption? _selectedGame;

    /// <summary>
    /// Every IsBusy change re-queries CanExecute on the commands that use CanRun.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(MeasureNowCommand),
        nameof(ApplyPlanCommand), nameof(MeasureAgainCommand), nameof(UndoCommand), nameof(ShareCommand))]
    private bool _isBusy;

    [ObservableProperty] private bool _isPro;

    [ObservableProperty] private bool _hasReport;

    [ObservableProperty] private CheckupStage _stage;

    [ObservableProperty] private string _headline = string.Empty;

    [ObservableProperty] private string _sentence = string.Empty;

    [ObservableProperty] private string _goalLine = string.Empty;

    [ObservableProperty] private string _concernNote = string.Empty;

    [ObservableProperty] private string _limitNote = string.Empty;

    [ObservableProperty] private string _measuredLine = string.Empty;

    [ObservableProperty] private string _resultText = string.Empty;

    [ObservableProperty] private string _statusText = string.Empty;

    [ObservableProperty] private string _shareUrl = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendChatCommand))]
    private string _chatInput = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendChatCommand))]
    private bool _isChatting;

    public bool CanMeasure => _coordinator.CanMeasure;

    /// <summary>
    /// Each stage flag is true only once a report exists, so the default Stage shows no panel
    /// before the first report.
    /// </summary>
    public bool IsAwaitingBaseline => HasReport && Stage == CheckupStage.AwaitingBaseline;

    public bool IsWaitingForNextGame => HasReport && Stage == CheckupStage.WaitingForNextGame;

    /// <summary>
    /// An undone plan shows the same panel as a fresh report.
    /// </summary>
    public bool IsReported => HasReport && Stage is CheckupStage.Reported or CheckupStage.Undone;

    public bool IsApplied => HasReport && Stage == CheckupStage.Applied;

    public bool IsRetested => HasReport && Stage == CheckupStage.Retested;

    /// <summary>
    /// The stage flags are computed properties, so Stage and HasReport changes must raise them by
    /// hand.
    /// </summary>
    partial void OnStageChanged(CheckupStage value) => RaiseStageFlags();

    partial void OnHasReportChanged(bool value) => RaiseStageFlags();

    private void RaiseStageFlags()
    {
        OnPropertyChanged(nameof(IsAwaitingBaseline));
        OnPropertyChanged(nameof(IsWaitingForNextGame));
        OnPropertyChanged(nameof(IsReported));
        OnPropertyChanged(nameof(IsApplied));
        OnPropertyChanged(nameof(IsRetested));
    }

    public void OnNavigatedTo()
    {
        RefreshLicense();
        // Loads the saved report only when none is on screen, so returning to the page keeps a
        // checkup in progress.
        if (_report is null && _coordinator.LoadLast() is { } last)
            Show(last);
    }

    /// <summary>Re-reads the licence, e.g. after the upgrade dialog closed.</summary>
    public void RefreshLicense()
    {
        // IsPro follows the licence tier alone; it gates the chat.
        IsPro = _license.CurrentStatus.Tier == LicenseTier.Pro;
    }

    /// <summary>Selects the game with this exe, adding it to the list when it is not a known game.</summary>
    public void PreselectGame(string exe)
    {
        var known = KnownGames.FindByExe(exe);
        // A registered exe matches by game id, so any of that game's exe names selects its option;
        // an unknown exe matches an option's exe case-insensitively, so a second call with the
        // same exe reuses the option inserted by the first.
        var option = Games.FirstOrDefault(g => known is not null
            ? g.Game.Id == known.Id
            : string.Equals(g.ExeName, exe, StringComparison.OrdinalIgnoreCase));
        if (option is null)
        {
            // An exe outside the registry still needs a KnownGame to stand on; it carries the exe only.
            var name = Path.GetFileNameWithoutExtension(exe);
            option = new CheckupGameOption(name, new KnownGame("exe:" + exe, name, new[] { exe }, string.Empty), exe);
            // Inserted first so the added game heads the picker.
            Games.Insert(0, option);
        }

        SelectedGame = option;
    }

    private bool CanRun() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task StartAsync() => RunAsync(async () =>
    {
        var option = SelectedGame;
        // When FindById finds no registered game, the coordinator gets the option's exe and label
        // instead.
        var known = option is null ? null : KnownGames.FindById(option.Game.Id);
        // Null when no concern chip is selected; only the first selected chip counts.
        var concern = Concerns.FirstOrDefault(c => c.IsSelected)?.Id;
        // The goal starts at the monitor's refresh rate, the first goal chip.
        var profile = await Task.Run(_profiles.GetProfile).ConfigureAwait(true);
        // Goal example: DisplayMaxHz 165 and DisplayHz 144 give 165; DisplayMaxHz 0 falls back to
        // 144.
        var report = await _coordinator.BeginAsync(
            goalFps: profile.DisplayMaxHz > 0 ? profile.DisplayMaxHz : profile.DisplayHz,
            game: known,
            source: "checkup_page",
            gameExe: known is null ? option?.ExeName : null,
            gameDisplayName: known is null ? option?.Label : null,
            concern: concern).ConfigureAwait(true);
        // Built before Show, so Show finds the new chips and marks the one matching the report's
        // goal.
        BuildGoals(report);
        Show(report);
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task MeasureNowAsync() => RunAsync(async () =>
    {
        StatusText = $"Measuring for {CheckupCoordinator.CaptureSeconds} seconds. Keep playing.";
        var report = await _coordinator.CaptureBaselineAsync().ConfigureAwait(true);
        // A report still awaiting a baseline after capture means no game was found to measure.
        StatusText = report.Stage == CheckupStage.AwaitingBaseline
            ? "No game was running to measure. Start the game, then measure again."
            : string.Empty;
    });

    [RelayCommand]
    private void MeasureNextGame()
    {
        // Returns at once without the busy flag; the coordinator captures during the next session.
        _coordinator.ArmForNextSession();
        StatusText = "We'll measure the next time you play.";
    }

    [RelayCommand]
    private void SkipMeasurement()
    {
        _coordinator.SkipBaseline();
    }

    [RelayCommand]
    private void SelectGoal(GoalChip chip)
    {
        // Only the chosen chip stays selected.
        foreach (var goal in Goals)
            goal.IsSelected = goal == chip;
        // The cap is passed back unchanged from the current report; without a report only the
        // chips change.
        if (_report is not null)
            _coordinator.UpdateTargets(chip.Fps, _report.CapFps);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task ApplyPlanAsync() => RunAsync(async () =>
    {
        var outcome = await _coordinator.ApplyPlanAsync().ConfigureAwait(true);
        StatusText = outcome switch
        {
            CheckupApplyOutcome.NothingToApply => "There's nothing in the plan to apply.",
            CheckupApplyOutcome.Failed => "The plan didn't apply, and nothing was changed.",
            _ => string.Empty,
        };
        // RequiresPro leaves the status empty and raises the upsell with its surface name.
        if (outcome == CheckupApplyOutcome.RequiresPro)
            UpgradeRequested?.Invoke("checkup_plan");
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task MeasureAgainAsync() => RunAsync(async () =>
    {
        StatusText = $"Measuring for {CheckupCoordinator.CaptureSeconds} seconds. Keep playing.";
        await _coordinator.CaptureAfterAsync().ConfigureAwait(true);
        StatusText = string.Empty;
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task UndoAsync() => RunAsync(async () =>
    {
        var undone = await _coordinator.UndoAsync().ConfigureAwait(true);
        StatusText = undone ? "Your settings are back to how they were." : "The plan couldn't be undone.";
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task ShareAsync() => RunAsync(async () =>
    {
        var outcome = await _coordinator.ShareAsync().ConfigureAwait(true);
        switch (outcome.Status)
        {
            // A Shared status without a response falls through to the default message.
            case ReportShareStatus.Shared when outcome.Response is { } shared:
                ShareUrl = shared.Url;
                CopyRequested?.Invoke(shared.Url);
                StatusText = "Link copied.";
                break;
            case ReportShareStatus.QuotaReached:
                StatusText = "You've shared a lot today. Try again tomorrow.";
                break;
            default:
                StatusText = "Sharing isn't available right now.";
                break;
        }
    });

    [RelayCommand]
    private void OpenShare()
    {
        if (!string.IsNullOrEmpty(ShareUrl))
            OpenUrlRequested?.Invoke(ShareUrl);
    }

    private bool CanSendChat() => !IsChatting && !string.IsNullOrWhiteSpace(ChatInput);

    /// <summary>Asks the Advisor about the current report; Pro only, since the chat runs on the licence.</summary>
    [RelayCommand(CanExecute = nameof(CanSendChat))]
    private async Task SendChatAsync()
    {
        // No report or no chat client ends the send silently.
        if (_report is null || _chat is null)
        {
            return;
        }

        // The request needs the licence key and instance id, so a missing one is treated like a
        // missing Pro licence.
        if (!IsPro || _license.LicenseKey is not { } key || _license.InstanceId is not { } instance)
        {
            UpgradeRequested?.Invoke("checkup_chat");
            return;
        }

        var text = ChatInput.Trim();
        // Clearing the input before the await, together with IsChatting, disables the send command
        // until the reply is handled.
        ChatInput = string.Empty;
        Messages.Add(new ChatBubble(true, text, Array.Empty<CheckupHardwareCard>(), Array.Empty<ChatActionButton>(), string.Empty));
        _chatHistory.Add(new ChatMessage("user", text));
        IsChatting = true;
        try
        {
            // ToList passes a snapshot, so turns added later do not change the list this request
            // holds.
            var request = AdvisorChatRequestBuilder.Build(_report, _chatHistory.ToList(), _telemetry.AnonId, key, instance);
            var outcome = await _chat.SendAsync(request).ConfigureAwait(true);
            if (outcome.Response is not { } response)
            {
                // A failed reply adds only a bubble; the unanswered user turn stays in the
                // history.
                Messages.Add(new ChatBubble(false,
                    outcome.Status == AdvisorChatStatus.QuotaReached
                        ? "That's all the questions for today. Ask again tomorrow."
                        : "The Advisor isn't reachable right now.",
                    Array.Empty<CheckupHardwareCard>(), Array.Empty<ChatActionButton>(), string.Empty));
                return;
            }

            _chatHistory.Add(new ChatMessage("assistant", response.Reply));
            // Keys are each upgrade's ToString text, with "" for findings without an upgrade, so a
            // card whose ClassId matches gets that finding's body as evidence, and every other
            // card gets an empty string.
            var evidence = _report.HardwareFindings.ToDictionary(f => f.Upgrade?.ToString() ?? string.Empty, CheckupText.Body);
            var cards = response.Cards
                .Select(c => new CheckupHardwareCard(c.ClassId, c.Label, evidence.GetValueOrDefault(c.ClassId, string.Empty), c.Links))
                .ToList();
            var actions = response.Actions.Select(a => new ChatActionButton(a, ActionLabel(a))).ToList();
            Messages.Add(new ChatBubble(false, response.Reply, cards, actions, response.Disclosure));
        }
        finally
        {
            // Reset even when SendAsync throws, so sending can resume.
            IsChatting = false;
        }
    }

    /// <summary>
    /// An unknown kind is shown under its raw name; ChatActionAsync does nothing for it.
    /// </summary>
    private static string ActionLabel(string kind) => kind switch
    {
        "apply" => "Apply the plan",
        "retest" => "Measure again",
        "share" => "Share the report",
        _ => kind,
    };

    [RelayCommand]
    private async Task ChatActionAsync(ChatActionButton action)
    {
        // Calls the same command methods as the buttons, so RunAsync's busy flag and status text
        // apply here too.
        switch (action.Kind)
        {
            case "apply":
                await ApplyPlanAsync().ConfigureAwait(true);
                break;
            case "retest":
                await MeasureAgainAsync().ConfigureAwait(true);
                break;
            case "share":
                await ShareAsync().ConfigureAwait(true);
                break;
        }
    }

    [RelayCommand]
    private void OpenLink(ChatLink link)
    {
        OpenUrlRequested?.Invoke(link.Url);
    }

    /// <summary>
    /// Exceptions are shown in StatusText and not rethrown, so callers of these commands never see
    /// them.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText = "That didn't work: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BuildGoals(CheckupReport report)
    {
        Goals.Clear();
        // Example: DisplayMaxHz 0 and DisplayHz 60 give 60; a cap of 60 adds no second chip, while
        // a cap of 120 does. With no refresh rate and no cap, no chips appear.
        var refresh = report.Profile.DisplayMaxHz > 0 ? report.Profile.DisplayMaxHz : report.Profile.DisplayHz;
        if (refresh > 0)
            Goals.Add(new GoalChip(refresh, "your monitor's refresh rate"));
        if (report.CapFps is { } cap && cap != refresh)
            Goals.Add(new GoalChip(cap, "the cap you set"));
    }

    private void Show(CheckupReport report)
    {
        _report = report;
        HasReport = true;
        Stage = report.Stage;
        // Chips are built only when none exist, so reports published later keep the same chips.
        if (Goals.Count == 0)
            BuildGoals(report);
        foreach (var goal in Goals)
            goal.IsSelected = goal.Fps == report.GoalFps;

        // Prefers the stored display name, then the baseline game's registered name, then the
        // checkup game's; null when none is found.
        var gameName = report.GameDisplayName ?? KnownGames.FindById(report.BaselineGameId ?? report.GameId)?.DisplayName;
        (Headline, Sentence) = CheckupText.Verdict(report, gameName);
        GoalLine = CheckupText.GoalLine(report);
        ConcernNote = CheckupText.ConcernNote(report);
        LimitNote = CheckupText.LimitNote(report);
        MeasuredLine = CheckupText.MeasuredLine(gameName, report.BaselineUtc);
        ResultText = report.Result is { } result ? CheckupText.Result(result) : string.Empty;
        // Shows the link only while the coordinator says the share matches the current report.
        ShareUrl = _coordinator.IsShareCurrent && report.Share is { } share ? share.Url : string.Empty;

        PcTiles.Clear();
        var p = report.Profile;
        PcTiles.Add(new PcTile("CPU", p.CpuModel, $"{p.CpuCores} cores, {p.CpuThreads} threads"));
        PcTiles.Add(new PcTile("Graphics", p.GpuModel, $"{p.GpuVramGb} GB"));
        PcTiles.Add(new PcTile("Memory", $"{p.RamGb} GB", $"{p.RamSticks} stick(s), {p.RamSpeedMts} MT/s"));
        PcTiles.Add(new PcTile("Display", $"{p.DisplayWidth}×{p.DisplayHeight}", $"{p.DisplayHz} Hz (up to {p.DisplayMaxHz} Hz)"));
        PcTiles.Add(new PcTile("System drive", p.DriveType, p.Os));

        Findings.Clear();
        // After a retest the after-analysis replaces the first, so rows describe the latest
        // measurement.
        foreach (var finding in (report.AfterAnalysis ?? report.Analysis).Findings)
        {
            Findings.Add(new CheckupFindingRow(
                CheckupText.Title(finding),
                finding.Upgrade is { } upgrade ? CheckupText.Body(finding) + " " + CheckupText.UpgradeLabel(upgrade) : CheckupText.Body(finding),
                CheckupText.LaneLabel(finding.Lane),
                finding.Lane == CheckupLane.FreeSetting));
        }
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no Application or the caller is already on the UI thread;
        // otherwise it queues without waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            _ = dispatcher.InvokeAsync(action);
    }
}
