/*
 * A view model for a news page that shows upkeep items in two sections, a monthly report picked
 * from the last three months, and an upsell flag. It mirrors the upkeep service's state through
 * Apply, both at start and on each StateChanged, and rebuilds the month choices on navigation if
 * the month has rolled over. Item commands report telemetry and then either raise URL, deep-link
 * or upgrade events for the view or dismiss items through the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Upkeep;

namespace DravoLix.Shell.ViewModels;

public sealed partial class NewsViewModel : ObservableObject, INavigationAware
{
    private readonly IUpkeepService _upkeep;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly TimeProvider _time;
    /// <summary>
    /// Item ids already reported as shown, so each id is tracked at most once for the life of this
    /// view model.
    /// </summary>
    private readonly HashSet<string> _shownIds = new(StringComparer.Ordinal);

    [ObservableProperty]
    private IReadOnlyList<NewsItem> _needsAttention = Array.Empty<NewsItem>();

    [ObservableProperty]
    private IReadOnlyList<NewsItem> _forYourGames = Array.Empty<NewsItem>();

    [ObservableProperty]
    private UpkeepReport _month = UpkeepState.Empty.Month;

    [ObservableProperty]
    private IReadOnlyList<DateTimeOffset> _monthOptions = Array.Empty<DateTimeOffset>();

    [ObservableProperty]
    private DateTimeOffset _selectedMonth;

    [ObservableProperty]
    private bool _showUpsell;

    public NewsViewModel(IUpkeepService upkeep, ILicenseService license,
        ITelemetryService telemetry, TimeProvider? time = null,
        TrialCardViewModel? trialCard = null)
    {
        TrialCard = trialCard ?? TrialCardViewModel.Hidden;
        _upkeep = upkeep;
        _license = license;
        _telemetry = telemetry;
        _time = time ?? TimeProvider.System;

        // Must follow the field assignments above: setting SelectedMonth runs
        // OnSelectedMonthChanged, which uses _upkeep and _license.
        MonthOptions = BuildMonthOptions(_time.GetUtcNow());
        SelectedMonth = MonthOptions[0];

        Apply(_upkeep.Current);
        // StateChanged may be raised off the UI thread, so Apply is routed through OnUi.
        _upkeep.StateChanged += state => OnUi(() => Apply(state));
    }

    public TrialCardViewModel TrialCard { get; }

    public event Action<string>? OpenUrlRequested;
    public event Action<string>? DeepLinkRequested;
    public event Action? UpgradeRequested;

    public void OnNavigatedTo()
    {
        TrialCard.Refresh();

        var months = BuildMonthOptions(_time.GetUtcNow());
        // Only a new current month replaces the list; otherwise the user's chosen month is kept.
        if (MonthOptions.Count == 0 || MonthOptions[0] != months[0])
        {
            MonthOptions = months;
            SelectedMonth = months[0];
        }

        Apply(_upkeep.Current);
        _upkeep.MarkSeen();
        _telemetry.Track("upkeep_report_opened", new { surface = "news" });

        foreach (var item in NeedsAttention.Concat(ForYourGames))
        {
            if (_shownIds.Add(item.Id))
            {
                _telemetry.Track("upkeep_item_shown", new
                {
                    section = item.Section,
                    kind = item.Kind,
                    severity = item.Severity,
                    matched = item.Matched,
                    item_id = item.Id,
                });
            }
        }
    }

    [RelayCommand]
    private void OpenGuide(NewsItem? item)
    {
        // A null item or a null or empty URL returns without telemetry or event.
        if (item?.GuideUrl is not { Length: > 0 } url)
        {
            return;
        }

        TrackAction(item, "guide");
        OpenUrlRequested?.Invoke(url);
    }

    [RelayCommand]
    private void RunFix(NewsItem? item)
    {
        if (item?.JobLink is not { Length: > 0 } link)
        {
            return;
        }

        TrackAction(item, "job");
        DeepLinkRequested?.Invoke(link);
    }

    [RelayCommand]
    private void Dismiss(NewsItem? item)
    {
        Remove(item, notRelevant: false);
    }

    [RelayCommand]
    private void NotRelevant(NewsItem? item)
    {
        Remove(item, notRelevant: true);
    }

    [RelayCommand]
    private Task RefreshAsync()
    {
        // Task.Run keeps the refresh off the calling thread; its result comes back through
        // StateChanged rather than here.
        return Task.Run(() => _upkeep.RefreshAsync("manual", CancellationToken.None));
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        UpgradeRequested?.Invoke();
    }

    private void Remove(NewsItem? item, bool notRelevant)
    {
        if (item is null)
        {
            return;
        }

        _upkeep.Dismiss(item.Id, notRelevant);
        TrackAction(item, notRelevant ? "not_relevant" : "dismiss");

        // New filtered lists remove every entry with this id from both sections at once, without
        // waiting for the service to publish a new state.
        NeedsAttention = NeedsAttention.Where(i => i.Id != item.Id).ToList();
        ForYourGames = ForYourGames.Where(i => i.Id != item.Id).ToList();
        UpdateUpsell();
    }

    private void Apply(UpkeepState state)
    {
        NeedsAttention = state.NeedsAttention;
        ForYourGames = state.ForYourGames;
        Month = _upkeep.ReportFor(SelectedMonth);
        UpdateUpsell();
    }

    private void UpdateUpsell()
    {
        var recurring = _license.CurrentStatus.HasRecurringPro();
        var advisory = NeedsAttention.Concat(ForYourGames)
            .Any(i => i.Matched && i.Kind == "advisory");
        // The upsell shows only without recurring Pro, and then only if some matched advisory item
        // is listed or the selected month's report offers Pro.
        ShowUpsell = !recurring && (advisory || Month.OffersPro);
    }

    private void TrackAction(NewsItem item, string action)
    {
        _telemetry.Track("upkeep_item_action", new { item_id = item.Id, action });
    }

    partial void OnSelectedMonthChanged(DateTimeOffset value)
    {
        Month = _upkeep.ReportFor(value);
        UpdateUpsell();
    }

    /// <summary>
    /// Returns the first of the current UTC month and the two months before it, at midnight UTC. In
    /// January, AddMonths yields December and November of the previous year.
    /// </summary>
    private static IReadOnlyList<DateTimeOffset> BuildMonthOptions(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        var current = new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
        return new[] { current, current.AddMonths(-1), current.AddMonths(-2) };
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the action runs at once.
        // Otherwise it is queued without waiting, so the caller returns before it runs.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.InvokeAsync(action);
    }
}
