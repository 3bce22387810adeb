using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The job runner page: one job from its plan to its outcome, through <see cref="JobRunner"/>.
/// Shows the steps as they run, asks the user where a step waits for an answer, and ends on the
/// outcome with an undo where the outcome offers one.
/// </summary>
public sealed partial class JobViewModel : ObservableObject
{
    /// <summary>The job a restart as administrator resumes: kind, game and the answers given so far.</summary>
    private const string ElevatedResumeKey = "jobs.elevatedResume";

    private readonly JobRunner _runner;
    private readonly ILicenseService _license;
    private readonly ITweakCatalog _catalog;
    private readonly IElevationPrompt _elevation;
    private readonly ISettingsStore _settings;
    private readonly IJobTweakGate? _gate;
    private JobRequest? _request;
    private CancellationTokenSource? _run;

    public JobViewModel(
        JobRunner runner,
        ILicenseService license,
        ITweakCatalog catalog,
        IElevationPrompt elevation,
        ISettingsStore settings,
        IJobTweakGate? gate = null)
    {
        _runner = runner;
        _license = license;
        _catalog = catalog;
        _elevation = elevation;
        _settings = settings;
        _gate = gate;
        // Steps report on the thread the run continues on; the run resumes on the UI context.
        _runner.StepChanged += OnStepChanged;
        RefreshLicense();
    }

    /// <summary>The user is done with the job and the page should go back to the picker.</summary>
    public event Action? Finished;

    /// <summary>The user wants to report the result; carries the prefilled message.</summary>
    public event Action<string>? FeedbackRequested;

    /// <summary>A locked fix was chosen; carries the upsell surface.</summary>
    public event Action<string>? UpgradeRequested;

    public ObservableCollection<JobStepRowViewModel> Steps { get; } = new();

    public ObservableCollection<StutterFindingViewModel> StutterFindings { get; } = new();

    public ObservableCollection<CrashFindingViewModel> CrashFindings { get; } = new();

    /// <summary>True from the start of a job until the user leaves its outcome.</summary>
    [ObservableProperty] private bool _isActive;

    [ObservableProperty] private bool _isPreloaded;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(UndoCommand))]
    private bool _isRunning;

    [ObservableProperty] private bool _isWaitingForUser;

    [ObservableProperty] private bool _isFinished;

    [ObservableProperty] private bool _isPro;

    [ObservableProperty] private string _title = string.Empty;

    [ObservableProperty] private string _summary = string.Empty;

    [ObservableProperty] private string _gameName = string.Empty;

    /// <summary>What the waiting step asks of the user.</summary>
    [ObservableProperty] private string _prompt = string.Empty;

    /// <summary>The id of the step that waits for the user; empty while none does.</summary>
    [ObservableProperty] private string _waitingStepId = string.Empty;

    [ObservableProperty] private string _widthText = string.Empty;

    [ObservableProperty] private string _heightText = string.Empty;

    [ObservableProperty] private string _headline = string.Empty;

    [ObservableProperty] private string _body = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    private bool _canUndo;

    [ObservableProperty] private bool _offersFeedback;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGuide))] private string _guideUrl = string.Empty;

    public bool HasGuide => !string.IsNullOrEmpty(GuideUrl);

    public bool AsksForResolution => WaitingStepId == "stretch.pick";

    public bool AsksForElevation => WaitingStepId == "stretch.elevation";

    public bool AsksToKeep => WaitingStepId == "stretch.apply";

    public bool AsksForFixes => WaitingStepId == "stutter.review";

    partial void OnWaitingStepIdChanged(string value)
    {
        OnPropertyChanged(nameof(AsksForResolution));
        OnPropertyChanged(nameof(AsksForElevation));
        OnPropertyChanged(nameof(AsksToKeep));
        OnPropertyChanged(nameof(AsksForFixes));
    }

    /// <summary>Re-reads the licence, e.g. after the upgrade dialog closed.</summary>
    public void RefreshLicense()
    {
        IsPro = _license.CurrentStatus.Tier == LicenseTier.Pro;
    }

    /// <summary>
    /// Shows a job that a link asked for without running it; the user starts it from the page.
    /// </summary>
    public void Preload(JobRequest request)
    {
        ShowJob(request);
        Steps.Clear();
        IsPreloaded = true;
    }

    [RelayCommand]
    private async Task StartPreloadedAsync()
    {
        if (_request is not { } request || IsActive)
        {
            return;
        }

        try
        {
            await StartAsync(request).ConfigureAwait(true);
        }
        catch (ArgumentException)
        {
            // A link can name a job that has no runner here; the page goes back to the picker.
            Finished?.Invoke();
        }
    }

    /// <summary>Starts a job from its first step.</summary>
    public Task StartAsync(JobRequest request) => ResumeAsync(request, values: null);

    /// <summary>Starts a job with answers already given (a job resumed after a restart).</summary>
    public async Task ResumeAsync(JobRequest request, Dictionary<string, string>? values)
    {
        ShowJob(request);
        Steps.Clear();
        IsActive = true;
        try
        {
            await RunAsync(ct => _runner.StartAsync(request, values, ct)).ConfigureAwait(true);
        }
        catch
        {
            // A job that could not start leaves the page free for the next one.
            IsActive = false;
            throw;
        }
    }

    /// <summary>
    /// Takes the job a restart as administrator left to resume, if any; the answer is taken once.
    /// </summary>
    public bool TryTakeElevatedResume(out JobRequest request, out Dictionary<string, string> values)
    {
        request = null!;
        values = new Dictionary<string, string>(StringComparer.Ordinal);
        var stored = _settings.GetString(ElevatedResumeKey);
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }

        _settings.Delete(ElevatedResumeKey);
        // kind|gameId|key=value;key=value
        var parts = stored.Split('|');
        if (parts.Length != 3 || !Enum.TryParse<JobKind>(parts[0], out var kind))
        {
            return false;
        }

        foreach (var pair in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
            {
                values[pair[..eq]] = pair[(eq + 1)..];
            }
        }

        request = new JobRequest(kind, parts[1].Length == 0 ? null : parts[1], JobSource.Picker);
        return true;
    }

    private void ShowJob(JobRequest request)
    {
        _request = request;
        var job = _runner.Find(request.Kind);
        Title = job?.Title ?? string.Empty;
        Summary = job?.Summary ?? string.Empty;
        GameName = KnownGames.FindById(request.GameId)?.DisplayName ?? string.Empty;
        IsPreloaded = false;
        IsFinished = false;
        IsWaitingForUser = false;
        WaitingStepId = string.Empty;
        Prompt = string.Empty;
        Headline = string.Empty;
        Body = string.Empty;
        CanUndo = false;
        OffersFeedback = false;
        GuideUrl = string.Empty;
        StutterFindings.Clear();
        CrashFindings.Clear();
    }

    private async Task RunAsync(Func<CancellationToken, Task<JobOutcome?>> run)
    {
        _run = new CancellationTokenSource();
        IsRunning = true;
        IsWaitingForUser = false;
        WaitingStepId = string.Empty;
        try
        {
            var outcome = await run(_run.Token).ConfigureAwait(true);
            if (outcome is { } finished)
            {
                ShowOutcome(finished);
            }
            else if (_runner.IsWaitingForUser)
            {
                ShowQuestion();
            }
        }
        finally
        {
            IsRunning = false;
        }
    }

    private void OnStepChanged(JobStepView view)
    {
        var row = Steps.FirstOrDefault(s => s.Id == view.Step.Id);
        if (row is null)
        {
            Steps.Add(new JobStepRowViewModel(view) { IsLast = view.Index == _runner.Steps.Count - 1 });
            return;
        }

        row.Apply(view);
    }

    private void ShowQuestion()
    {
        var waiting = _runner.Steps.FirstOrDefault(s => s.Status == JobStepStatus.NeedsUser);
        WaitingStepId = waiting?.Step.Id ?? string.Empty;
        Prompt = waiting?.Message ?? string.Empty;
        IsWaitingForUser = true;
        if (AsksForFixes)
        {
            LoadStutterFindings();
        }
    }

    /// <summary>The scan's records: id|state|canApply|needsElevation, ';'-separated.</summary>
    private void LoadStutterFindings()
    {
        StutterFindings.Clear();
        var values = _runner.Context?.Values;
        if (values is null || !values.TryGetValue("stutter.findings", out var payload))
        {
            return;
        }

        foreach (var entry in payload.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = entry.Split('|');
            if (fields.Length < 4)
            {
                continue;
            }

            StutterFindings.Add(new StutterFindingViewModel
            {
                TweakId = fields[0],
                Label = _catalog.Find(fields[0])?.Name ?? fields[0],
                CanApply = fields[2] == "1",
                NeedsElevation = fields[3] == "1",
            });
        }
    }

    private void ShowOutcome(JobOutcome outcome)
    {
        var values = _runner.Context?.Values ?? new Dictionary<string, string>();
        var detail = values.GetValueOrDefault("job.resultDetail") ?? values.GetValueOrDefault("crash.summary");
        Headline = JobOutcomeText.Headline(outcome);
        Body = JobOutcomeText.Body(outcome, detail);
        CanUndo = JobOutcomeText.OffersUndo(outcome);
        OffersFeedback = outcome == JobOutcome.Failed || values.GetValueOrDefault("job.offerFeedback") == "true";
        GuideUrl = values.GetValueOrDefault("stutter.nextGuideUrl")
            ?? values.GetValueOrDefault("crash.antiCheatGuideUrl")
            ?? string.Empty;
        CrashFindings.Clear();
        if (values.TryGetValue("crash.findings", out var findings))
        {
            // code|confidence|message|guideUrl, ';'-separated.
            foreach (var entry in findings.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = entry.Split('|');
                if (fields.Length >= 4)
                {
                    CrashFindings.Add(new CrashFindingViewModel(fields[0], fields[2], fields[3]));
                }
            }
        }

        IsWaitingForUser = false;
        WaitingStepId = string.Empty;
        IsFinished = true;
    }

    private bool CanContinue() => !IsRunning;

    /// <summary>Answers the waiting step with what the page collected for it.</summary>
    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        switch (WaitingStepId)
        {
            case "stretch.pick":
                values["stretch.width"] = WidthText.Trim();
                values["stretch.height"] = HeightText.Trim();
                break;
            case "stutter.review":
                var selected = StutterFindings.Where(f => f.IsSelected && f.CanApply).Select(f => f.TweakId).ToList();
                var status = _license.CurrentStatus;
                if (_gate is not null && selected.Any(id => _gate.IsLocked(id, status)))
                {
                    UpgradeRequested?.Invoke("job_stutter");
                    return;
                }

                values["stutter.selected"] = string.Join(",", selected);
                break;
            case "stutter.baseline":
                values["stutter.baselineStarted"] = "true";
                break;
            case "stutter.after":
                values["stutter.afterStarted"] = "true";
                break;
        }

        await RunAsync(ct => _runner.ContinueAsync(values, ct)).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task KeepAsync() => DecideAsync("keep");

    [RelayCommand]
    private Task RevertAsync() => DecideAsync("revert");

    private Task DecideAsync(string decision)
        => RunAsync(ct => _runner.ContinueAsync(new Dictionary<string, string> { ["stretch.decision"] = decision }, ct));

    /// <summary>
    /// Keeps the job and its answers for the elevated instance, then restarts as administrator.
    /// </summary>
    [RelayCommand]
    private void RestartAsAdministrator()
    {
        if (_request is null || _runner.Context is null)
        {
            return;
        }

        var answers = _runner.Context.Values
            .Where(v => v.Key is "stretch.width" or "stretch.height")
            .Select(v => v.Key + "=" + v.Value)
            .Append("stretch.elevationConfirmed=true");
        _settings.SetString(ElevatedResumeKey,
            $"{_request.Kind}|{_request.GameId}|{string.Join(";", answers)}");
        var result = _elevation.RestartElevated("job");
        if (!result.ShouldExit)
        {
            // This instance keeps running, so nothing is left to resume.
            _settings.Delete(ElevatedResumeKey);
            Prompt = result.Detail;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _run?.Cancel();
    }

    private bool CanUndoJob() => CanUndo && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanUndoJob))]
    private async Task UndoAsync()
    {
        IsRunning = true;
        try
        {
            var outcome = await _runner.UndoAsync().ConfigureAwait(true);
            ShowOutcome(outcome);
        }
        finally
        {
            IsRunning = false;
        }
    }

    [RelayCommand]
    private void OpenGuide()
    {
        Helpers.LinkOpener.Open(GuideUrl);
    }

    [RelayCommand]
    private void OpenCrashGuide(CrashFindingViewModel finding)
    {
        Helpers.LinkOpener.Open(finding.GuideUrl);
    }

    [RelayCommand]
    private void SendFeedback()
    {
        var diagnostics = _runner.Context?.Diagnostics
            .Select(d => d.Key + "=" + d.Value) ?? Enumerable.Empty<string>();
        FeedbackRequested?.Invoke($"{Title}: {Headline}\n{string.Join(", ", diagnostics)}");
    }

    [RelayCommand]
    private void Done()
    {
        _run?.Cancel();
        IsActive = false;
        IsFinished = false;
        IsPreloaded = false;
        Finished?.Invoke();
    }
}
