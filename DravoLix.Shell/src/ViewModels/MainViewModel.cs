/*
 * Acts as the shell's root view model. It builds the navigation rail, swaps CurrentViewModel as
 * pages are chosen, and exposes the zoom, update-banner, elevation and license-caption state the
 * window binds to. The constructor subscribes to events on the child view models, so page-to-page
 * requests, job start and finish, and deep links all funnel into Navigate, OnJobRequested or
 * HandleActivation. JobViewModel is shared by the Fix page and the deep-link path, so Navigate
 * checks its IsActive before deciding which view to show. Update state is spread across
 * _updateFallBackToDownload and _updateDownloadUrl, which CheckForUpdatesAsync, the Show* methods
 * and UpdateActionAsync all read and write.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Shell.Helpers;
using DravoLix.Shell.Views;
using DravoLix.Shell.Services;
using DravoLix.Core.Updates;

namespace DravoLix.Shell.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Telemetry event names for the three outcomes that CheckForUpdatesAsync reports.
    /// </summary>
    private const string UpdateAvailableEvent = "suite_update_available";
    private const string UpdateUpToDateEvent = "update_check_up_to_date";
    private const string UpdateErrorEvent = "update_check_error";
    // Zoom percentages the rail's stepper cycles through, smallest to largest; 100 is the reset target.
    private static readonly int[] UiScaleSteps = { 100, 110, 125, 150, 175 };
    /// <summary>
    /// The setting stores the whole percent, such as 125, not the fraction held in UiScale.
    /// </summary>
    private const string UiScaleSettingKey = "shell.uiScale";
    private const string UiScaleChangedEvent = "suite_ui_scale_changed";

    /// <summary>
    /// Kept so Navigate can clear the News badge and ApplyBadge can update it; it stays null when
    /// no news page is supplied.
    /// </summary>
    private NavigationItem? _newsItem;
    private readonly ILicenseService _license;
    private readonly IElevationPrompt _elevation;
    private readonly IFeedbackService _feedback;
    private readonly ITelemetryService _telemetry;
    private readonly IUpdateService _update;
    private readonly ISettingsStore _settings;
    private readonly JobPickerViewModel _jobPicker;
    private readonly JobViewModel _jobView;
    private readonly WatchdogPolicySync? _watchdogPolicySync;
    private readonly ILog? _log;
    private readonly ITrialService? _trial;

    [ObservableProperty] private NavigationItem? _selectedItem;
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private bool _isPro;
    [ObservableProperty] private bool _isElevated;
    [ObservableProperty] private string _elevationMessage = string.Empty;
    [ObservableProperty] private bool _updateAvailable;
    private readonly AutoUpdateCoordinator? _autoUpdate;
    /// <summary>
    /// Set once an install has failed or did not start. While it is set, UpdateActionAsync opens
    /// the download page and CheckForUpdatesAsync leaves the banner text alone; only
    /// ShowUpdateReady clears it.
    /// </summary>
    private bool _updateFallBackToDownload;
    /// <summary>
    /// Setting this to true disables UpdateActionCommand through CanRunUpdateAction.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdateActionCommand))]
    private bool _updateInProgress;
    [ObservableProperty] private string _licenseStatusText = "Free";
    [ObservableProperty] private bool _showPlanCaption = true;
    [ObservableProperty] private string _updateVersionText = string.Empty;
    [ObservableProperty] private string _updateReleaseNotes = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdateActionCommand))]
    private string _updateActionText = "Download update";
    /// <summary>
    /// Holds a fraction, for example 1.25 for the 125% step.
    /// </summary>
    [ObservableProperty] private double _uiScale;

    /// <summary>
    /// Persists the integer percent, but the telemetry "percent" field carries the fraction, such
    /// as 1.5 for 150.
    /// </summary>
    private void SetUiScale(int percent)
    {
        UiScale = percent / 100.0;
        _settings.SetInt(UiScaleSettingKey, percent);
        _telemetry.Track(UiScaleChangedEvent, new { percent = UiScale });
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Step to the next size up; the topmost step is a cap, so this goes no further.
        var currentPercent = (int)Math.Round(UiScale * 100);
        // Picks the first step above the current one. From 125 this gives 150. At 175 nothing is
        // larger, so the fallback keeps 175.
        var next = UiScaleSteps.FirstOrDefault(step => step > currentPercent, UiScaleSteps[^1]);
        SetUiScale(next);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // Step to the next size down; the base-size step is the floor, so this goes no further.
        var currentPercent = (int)Math.Round(UiScale * 100);
        // Picks the last step below the current one. From 125 this gives 110. At 100 nothing is
        // smaller, so it stays at 100.
        var previous = UiScaleSteps.LastOrDefault(step => step < currentPercent, UiScaleSteps[0]);
        SetUiScale(previous);
    }

    [RelayCommand]
    private void ZoomReset()
    {
        SetUiScale(UiScaleSteps[0]);
    }

    public MainViewModel(
        DashboardViewModel dashboard,
        ToolsViewModel tools,
        TweaksViewModel tweaks,
        ProfilesViewModel profiles,
        HistoryViewModel history,
        JobPickerViewModel jobPicker,
        JobViewModel jobView,
        ILicenseService license,
        IElevationPrompt elevation,
        IFeedbackService feedback,
        ITelemetryService telemetry,
        IUpdateService update,
        ISettingsStore settings,
        WatchdogPolicySync? watchdogPolicySync = null,
        ILog? log = null,
        AutoUpdateCoordinator? autoUpdate = null,
        CheckupViewModel? checkup = null,
        HomeViewModel? home = null,
        NewsViewModel? news = null,
        DravoLix.Core.Upkeep.IUpkeepService? upkeep = null,
        ITrialService? trial = null)
    {
        _trial = trial;
        // Trial changes refresh the rail caption through RunOnUi, because the event may fire on
        // another thread.
        if (trial is not null)
            trial.Changed += _ => RunOnUi(RefreshLicenseDisplay);
        _autoUpdate = autoUpdate;
        _watchdogPolicySync = watchdogPolicySync;
        _log = log;
        _license = license;
        _elevation = elevation;
        _feedback = feedback;
        _telemetry = telemetry;
        _update = update;
        _settings = settings;
        _jobPicker = jobPicker;
        _jobView = jobView;
        // Read once here; it is refreshed again only by RestartAsAdministrator when this instance
        // keeps running.
        IsElevated = elevation.IsElevated;

        _jobPicker.NavigateToRequested += Navigate;
        _jobPicker.JobRequested += OnJobRequested;
        _jobView.Finished += OnJobFinished;
        _jobView.FeedbackRequested += prefill =>
            FeedbackWindow.ShowDialogFor(_feedback, _telemetry, prefill, "bug", "job_result");
        // After the license dialog closes, both the job view and the rail caption are refreshed,
        // so an upgrade shows up in both places.
        _jobView.UpgradeRequested += surface => LicenseWindow.ShowDialogFor(_license, _telemetry, surface, () =>
        {
            _jobView.RefreshLicense();
            RefreshLicenseDisplay();
        });

        // Apply the saved UI scale (default 100%) before the rail, which binds to UiScale, is laid out.
        var savedUiScalePercent = _settings.GetInt(UiScaleSettingKey, UiScaleSteps[0]);
        // A saved value that is not one of the steps, such as 130, falls back to 100. This keeps
        // ZoomIn and ZoomOut moving along the step list.
        UiScale = (Array.IndexOf(UiScaleSteps, savedUiScalePercent) >= 0 ? savedUiScalePercent : UiScaleSteps[0]) / 100.0;

        // Starting rail order; the later inserts at index 0 and after named items shift these
        // positions.
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new("fix", "Fix something", "\uE90F", jobPicker),
            new("dashboard", "PC Health", "\uE9D9", dashboard),
            new("tweaks", "Tweaks", "\uE713", tweaks),
            NavigationItem.Header("TOOLS"),
        };

        if (checkup is not null)
        {
            // Checkup goes first for now; if Home is added later it moves to the second slot.
            NavigationItems.Insert(0, new NavigationItem("checkup", "PC Checkup", "\uEC4A", checkup));
            checkup.UpgradeRequested += surface => LicenseWindow.ShowDialogFor(_license, _telemetry, surface, () =>
            {
                checkup.RefreshLicense();
                RefreshLicenseDisplay();
            });
            checkup.OpenUrlRequested += LinkOpener.Open;
            checkup.CopyRequested += text =>
            {
                // Clipboard failures are logged by exception type only and are not shown to the
                // user.
                try { Clipboard.SetText(text); } catch (Exception ex) { _log?.Line($"[checkup] clipboard copy failed: {ex.GetType().Name}"); }
            };
        }

        // FindIndex returns -1 when there is no Checkup item, so +1 puts Games at index 0. With
        // Checkup at 0, Games lands at index 1.
        var gamesInsertIndex = NavigationItems.ToList().FindIndex(n => n.Id == "checkup") + 1;
        NavigationItems.Insert(gamesInsertIndex, new NavigationItem("profiles", "Games", "\uE77B", profiles));

        // Games's per-game "Check this game" route: preselect the game in PC Checkup and jump there.
        profiles.CheckupRequested += exe =>
        {
            // Without a checkup page the preselect is skipped, and Navigate("checkup") finds no
            // item and does nothing.
            checkup?.PreselectGame(exe);
            Navigate("checkup");
        };

        // PC Health's "Run a Checkup" button routes to PC Checkup, matching the Games entry.
        dashboard.CheckupRequested += () => Navigate("checkup");

        if (home is not null)
        {
            // Inserted after Checkup and Games, so the final rail begins Home, Checkup, Games.
            NavigationItems.Insert(0, new NavigationItem("home", "Home", "\uE80F", home));
            home.NavigateRequested += Navigate;
            home.CheckupRequested += exe =>
            {
                checkup?.PreselectGame(exe);
                Navigate("checkup");
            };
        }

        if (news is not null)
        {
            // News follows Home; without Home, FindIndex gives -1 and News becomes the first item.
            var newsInsertIndex = NavigationItems.ToList().FindIndex(n => n.Id == "home") + 1;
            _newsItem = new NavigationItem("news", "News", "\uE789", news);
            NavigationItems.Insert(newsInsertIndex, _newsItem);
            news.OpenUrlRequested += LinkOpener.Open;
            // Deep links from News take the same path as external activations.
            news.DeepLinkRequested += raw => HandleActivation(raw);
            news.UpgradeRequested += () => LicenseWindow.ShowDialogFor(_license, _telemetry, "news_matched",
                () => RefreshLicenseDisplay());
            if (upkeep is not null)
            {
                // Seeds the badge from the current upkeep state; after that, OnUpkeepStateChanged
                // keeps it current.
                _newsItem.BadgeCount = upkeep.Current.UnreadCount;
                upkeep.StateChanged += OnUpkeepStateChanged;
            }
        }

        // Tool modules other than "tune" are appended below the TOOLS header, in the order the
        // tools view model lists them.
        foreach (var module in tools.Modules.Where(m => m.Id != "tune"))
            NavigationItems.Add(new NavigationItem(module.Id, RailLabel(module), ModuleGlyph(module.Id), module));

        // History sits below a divider at the bottom of the rail.
        NavigationItems.Add(NavigationItem.Divider("main"));
        NavigationItems.Add(new NavigationItem("history", "History", "\uE81C", history));

        RefreshLicenseDisplay();

        // The first-run landing needs a checkup page. The flag is written before navigating, so
        // later launches land on Home or Fix. Without checkup the flag is never set.
        if (_settings.GetInt("shell.firstRunDone", 0) == 0 && checkup is not null)
        {
            _settings.SetInt("shell.firstRunDone", 1);
            Navigate("checkup");
        }
        else
        {
            Navigate(home is not null ? "home" : "fix");
        }
    }

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Lands on PC Checkup unless it is already the selected page.
    /// </summary>
    public void OpenLaunchLanding()
    {
        if (SelectedItem?.Id != "checkup")
            Navigate("checkup");
    }

    // The upkeep service may raise this off the UI thread; marshal to the dispatcher
    // when there is one, otherwise apply the badge directly.
    private void OnUpkeepStateChanged(DravoLix.Core.Upkeep.UpkeepState state)
    {
        // When no WPF Application exists there is no dispatcher, and the badge is applied on the
        // calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyBadge(state.UnreadCount);
            return;
        }
        dispatcher.InvokeAsync(() => ApplyBadge(state.UnreadCount));
    }

    private void ApplyBadge(int unread)
    {
        // Negative counts are clamped to zero, so the badge never shows a negative number.
        if (_newsItem is not null)
            _newsItem.BadgeCount = Math.Max(0, unread);
    }

    /// <summary>
    /// Rail labels replace the display names of three modules; every other module keeps its own
    /// name.
    /// </summary>
    private static string RailLabel(ModuleTileViewModel module) => module.Id switch
    {
        "timer" => "Timer resolution",
        "stretch" => "Stretched resolution",
        "monitor" => "Frame-rate monitor",
        _ => module.DisplayName,
    };

    private static string ModuleGlyph(string moduleId) => moduleId switch
    {
        "timer" => "\uE916",
        "stretch" => "\uE7F4",
        "tune" => "\uE945",
        "monitor" => "\uE9D2",
        _ => "\uE74C"
    };

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        // ConfigureAwait(true) resumes on the calling context, so the property changes below raise
        // notifications on the UI thread when called from it.
        var result = await _update.CheckAsync().ConfigureAwait(true);
        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable:
                // The URL is always refreshed. After a failed install, the explanatory text set by
                // ShowUpdateDidNotApply is kept and only the banner is re-shown.
                _updateDownloadUrl = result.DownloadUrl;
                if (!_updateFallBackToDownload)
                {
                    UpdateVersionText = "v" + result.LatestVersion + " is available";
                    UpdateReleaseNotes = result.ReleaseNotes;
                    // Offers a silent install only when the coordinator exists and reports that it
                    // can install silently.
                    UpdateActionText = _autoUpdate is not null && _autoUpdate.CanInstallSilently
                        ? "Update now"
                        : "Download update";
                }
                UpdateAvailable = true;
                _telemetry.Track(UpdateAvailableEvent, new { latestVersion = result.LatestVersion });
                break;
            case UpdateStatus.UpToDate:
                _telemetry.Track(UpdateUpToDateEvent, new { latestVersion = result.LatestVersion });
                break;
            // A failed check only records telemetry and leaves any banner as it was.
            case UpdateStatus.Failed:
                _telemetry.Track(UpdateErrorEvent);
                break;
        }
        return result;
    }

    public void ShowUpdateReady(string version)
    {
        UpdateVersionText = "v" + version + " is ready to install";
        UpdateActionText = "Restart to update";
        // Clearing the fallback lets the next click attempt the silent install again, provided the
        // coordinator still allows it.
        _updateFallBackToDownload = false;
        UpdateAvailable = true;
    }

    /// <summary>
    /// Offers the update again after an install attempt that didn't take. Clicking now
    /// downloads the installer instead of retrying the silent install.
    /// </summary>
    public void ShowUpdateDidNotApply(string targetVersion)
    {
        UpdateVersionText = "The update to v" + targetVersion + " didn't finish";
        UpdateReleaseNotes = "Nothing was changed. You can download the installer and run it yourself.";
        UpdateActionText = "Download update";
        _updateFallBackToDownload = true;
        UpdateAvailable = true;
    }

    private bool CanRunUpdateAction()
    {
        return !UpdateInProgress;
    }

    [RelayCommand(CanExecute = nameof(CanRunUpdateAction))]
    private async Task UpdateActionAsync()
    {
        // Falls back to the browser download after an earlier failure, when there is no
        // coordinator, or when a silent install is not possible.
        if (_updateFallBackToDownload || _autoUpdate is null || !_autoUpdate.CanInstallSilently)
        {
            OpenUpdateDownload();
            return;
        }
        UpdateInProgress = true;
        UpdateActionText = "Updating…";
        // Runs on the thread pool to keep the UI responsive. A true result means the install is
        // underway, so the button stays disabled with the "Updating…" label.
        var started = await Task.Run(() => _autoUpdate.InstallNowAsync()).ConfigureAwait(true);
        if (started)
            return;
        // The install did not start: the button is re-enabled and switched to the download
        // fallback for later clicks.
        UpdateInProgress = false;
        _updateFallBackToDownload = true;
        UpdateActionText = "Download update";
        UpdateReleaseNotes = "The automatic update didn't start. You can download the installer instead.";
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        // The download location captured from the last update check.
        LinkOpener.Open(_updateDownloadUrl);
    }

    private string _updateDownloadUrl = string.Empty;

    [RelayCommand]
    private void DismissUpdate()
    {
        // Only hides the banner; the next check that finds an update shows it again.
        UpdateAvailable = false;
    }

    [RelayCommand]
    private void RestartAsAdministrator()
    {
        // "rail" is passed as the source of the restart request.
        var result = _elevation.RestartElevated("rail");
        ElevationMessage = result.Detail;
        // When this instance keeps running, refresh the elevation indicator.
        if (!result.ShouldExit)
        {
            IsElevated = _elevation.IsElevated;
        }
    }

    [RelayCommand]
    private void OpenFeedback()
    {
        FeedbackWindow.ShowDialogFor(_feedback, _telemetry);
    }

    private void RefreshLicenseDisplay()
    {
        var status = _license.CurrentStatus;
        // A trial shows remaining days, measured against the trial service's effective clock when
        // one exists and the system UTC clock otherwise. SpecifyKind marks the end time as UTC so
        // no local offset is applied.
        IsPro = status.Tier == LicenseTier.Pro;
        LicenseStatusText = IsPro
            ? "Pro"
            : status.TrialActive && status.TrialEndsUtc is { } trialEndsUtc
                ? "Pro trial: " + TrialDaysText.Left(new DateTimeOffset(DateTime.SpecifyKind(trialEndsUtc, DateTimeKind.Utc)), _trial?.Current.EffectiveNowUtc ?? DateTimeOffset.UtcNow)
                : "Free";
        // The plan caption is hidden only for a non-Pro user with an active trial.
        ShowPlanCaption = IsPro || !status.TrialActive;
    }

    // Trial/license state can change on a background thread; these observable
    // properties are set on the UI thread, or directly when there is no dispatcher.
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            _ = dispatcher.InvokeAsync(action);
    }

    [RelayCommand]
    private void Navigate(string id)
    {
        // Header rows are never selected, and an unknown id returns without changing anything.
        var item = NavigationItems.FirstOrDefault(n => n.Id == id && !n.IsHeader);
        if (item is null)
        {
            return;
        }

        SelectedItem = item;
        if (item == _newsItem)
            item.BadgeCount = 0; // opening the page marks everything read
        // Reopening Fix something while a job is active returns to the live job instead of the picker.
        var switchingAway = id != "fix" || !_jobView.IsActive;
        CurrentViewModel = switchingAway ? item.ViewModel : _jobView;
        RefreshLicenseDisplay();
        // Every navigation triggers a background policy sync and refreshes the license caption.
        _watchdogPolicySync?.SyncInBackground();
        if (switchingAway && item.ViewModel is INavigationAware aware)
        {
            aware.OnNavigatedTo();
        }
    }

    /// <summary>
    /// As an async void event handler, this method must catch its own exceptions, because none can
    /// reach a caller.
    /// </summary>
    private async void OnJobRequested(JobRequest request)
    {
        // Show the job view first; a job that is already running is left as it is.
        CurrentViewModel = _jobView;
        // A new request made while a job is running is dropped; the running job is shown instead.
        if (_jobView.IsActive) return;
        try
        {
            await _jobView.StartAsync(request).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // If the start fails, return to the picker rather than leave a half-built view.
            _log?.Line($"[jobs] start failed: {ex}");
            CurrentViewModel = _jobPicker;
        }
    }

    private void OnJobFinished()
    {
        // When a job finishes, the view returns to the picker, whichever page is selected in the
        // rail.
        CurrentViewModel = _jobPicker;
    }

    /// <summary>Shows the job view and resumes the given request with the supplied values.</summary>
    public async Task ResumeJobAsync(JobRequest request, Dictionary<string, string> values)
    {
        // Unlike OnJobRequested, this does not check IsActive, and exceptions from ResumeAsync
        // propagate to the caller.
        CurrentViewModel = _jobView;
        await _jobView.ResumeAsync(request, values).ConfigureAwait(true);
    }

    public void HandleActivation(string raw)
    {
        // request is only read when parsing succeeded; invalid links are still counted in
        // telemetry as "invalid".
        var opened = DeepLinkParser.TryParse(raw, out var request);
        _telemetry.Track("suite_deeplink_opened", new
        {
            activationKind = opened ? JobTelemetryNames.ForKind(request!.Kind) : "invalid",
            opened
        });
        if (!opened) return;
        // Portal links open the PC Health page rather than the job view.
        if (request!.Kind == JobKind.Portal)
        {
            Navigate("dashboard");
            return;
        }
        CurrentViewModel = _jobView;
        // If a job is already running, it stays on screen and the linked request is not preloaded.
        if (!_jobView.IsActive) _jobView.Preload(request);
    }
}
