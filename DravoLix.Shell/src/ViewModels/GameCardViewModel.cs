using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Stretch;
using DravoLix.Core.Sessions;
using DravoLix.Core.Timer;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// One game card: what the game is, how it has been running, and how to
/// treat it at launch. Relative labels ("played yesterday", "3 weeks ago")
/// turn the timestamps the scanner already reads into something readable.
/// </summary>
public sealed partial class GameCardViewModel : ObservableObject
{
    /// <summary>
    /// Timer choices the dropdown offers. <c>Value</c> is the timer
    /// resolution in milliseconds; <c>null</c> means the profile leaves
    /// the timer alone.
    /// </summary>
    public static readonly IReadOnlyList<ProfileOption<double>> TimerOptions = new[]
    {
        new ProfileOption<double>("Don't change", null),
        new ProfileOption<double>("0.5 ms (lowest latency)", 0.5),
        new ProfileOption<double>("1 ms", 1.0),
    };

    /// <summary>
    /// Stretch choices the dropdown offers. The list Stretch itself applies
    /// (<see cref="StretchCandidates.All"/>), with "don't change" first;
    /// <c>Value</c> is the resolution in whole pixels, <c>null</c> means
    /// the profile leaves display resolution alone.
    /// </summary>
    public static readonly IReadOnlyList<ProfileOption<(int Width, int Height)>> StretchOptions =
        new[] { new ProfileOption<(int Width, int Height)>("Don't change", null) }
            .Concat(StretchCandidates.All.Select(
                c => new ProfileOption<(int Width, int Height)>($"{c.w} × {c.h}", (c.w, c.h))))
            .ToList();

    /// <summary>
    /// Invoked with this card whenever the user changes a dropdown outside loading.
    /// </summary>
    private readonly Func<GameCardViewModel, bool> _onProfileChanged;
    private bool _loading;

    public GameCardViewModel(
        CatalogGame game,
        GameProfile? profile,
        IReadOnlyList<GameSessionRecord> sessions,
        Func<GameCardViewModel, bool> onProfileChanged,
        TimeProvider? time = null)
    {
        _onProfileChanged = onProfileChanged;
        Game = game;
        Name = game.DisplayName;
        ExeName = game.ExeName;
        ExePath = game.ExePath;
        IsRunning = game.IsRunning;
        SourceLabel = SourceText(game.Source);
        LastPlayedText = game.LastPlayedUtc is { } at
            ? $"Played {Relative(at, (time ?? TimeProvider.System).GetUtcNow())}"
            : "Not played yet";

        // Compare like with like: the latest session only counts as "better"
        // or "worse" against the last one that was measured the same way.
        var measured = sessions
            .Where(s => s.Performance is { Samples: > 0 })
            .OrderByDescending(s => s.EndedUtc)
            .ToList();
        // measured[0] is the most recent session with samples, by end time.
        PerformanceText = measured.Count > 0
            ? $"Averaging {measured[0].Performance!.AverageFps:0} fps, 1% lows {measured[0].Performance!.OnePercentLowFps:0} fps"
            : string.Empty;
        // Needs a second measured session to compare against; sessions without samples are
        // skipped, not counted as zero.
        TrendText = measured.Count > 1
            ? Trend(measured[0].Performance!, measured[1].Performance!)
            : string.Empty;
        // Counts every session, measured or not.
        SessionCount = sessions.Count;

        // Setting the selections while loading must not report a profile change back to the owner;
        // Changed checks this flag.
        _loading = true;
        Profile = profile;
        // Assigned to the backing fields directly, so no change notification fires during
        // construction.
        _selectedTimer = TimerOptions[0];
        _selectedStretch = StretchOptions[0];
        if (profile is not null)
        {
            // A stored timer value not in the list still shows, as an extra option built for this
            // card only.
            if (profile.ModuleSettings.TryGetValue("timer", out var timer)
                && TimerModuleSettingsCodec.TryParse(timer, out var ms))
                _selectedTimer = TimerOptions.FirstOrDefault(o => o.Value is { } v && v == ms)
                                 ?? new ProfileOption<double>($"{ms:0.###} ms", ms);
            if (profile.ModuleSettings.TryGetValue("stretch", out var stretch)
                && StretchModuleSettingsCodec.TryParse(stretch, out var w, out var h))
                _selectedStretch = StretchOptions.FirstOrDefault(o => o.Value is { } v && v.Width == w && v.Height == h)
                                   ?? new ProfileOption<(int Width, int Height)>($"{w} × {h}", (w, h));
        }
        _loading = false;
        RefreshProfileText();
    }

    public CatalogGame Game { get; }
    public string Name { get; }
    /// <summary>
    /// Empty name gives an empty initial rather than an index error.
    /// </summary>
    public string Initial => Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : string.Empty;
    public string ExeName { get; }
    public string ExePath { get; }
    public bool IsRunning { get; }
    public string SourceLabel { get; }
    public string LastPlayedText { get; }

    /// <summary>Source and last played, on one line.</summary>
    public string DetailLine => string.Join(
        "  ·  ", new[] { SourceLabel, LastPlayedText }
            .Where(p => p.Length > 0));

    /// <summary>
    /// What the last timed session actually looked like. 1% lows are the
    /// honest signal; a plain average hides stutter. Empty until the game
    /// has been played with presentation sampling on.
    /// </summary>
    public string PerformanceText { get; }

    /// <summary>
    /// Change against the session before the latest one, in the only terms
    /// that matter: do the 1% lows (the stutter) look better, worse, or the
    /// same. Empty with less than two honest sessions.
    /// </summary>
    public string TrendText { get; }

    public int SessionCount { get; }
    public bool HasPerformance => PerformanceText.Length > 0;

    public GameProfile? Profile { get; private set; }
    public bool HasProfile => Profile is not null;

    public IReadOnlyList<ProfileOption<double>> TimerChoices => TimerOptions;
    public IReadOnlyList<ProfileOption<(int Width, int Height)>> StretchChoices => StretchOptions;

    [ObservableProperty]
    private ProfileOption<double> _selectedTimer = TimerOptions[0];

    [ObservableProperty]
    private ProfileOption<(int Width, int Height)> _selectedStretch = StretchOptions[0];

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _profileText = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    public event Action<GameCardViewModel>? CheckupRequested;

    public event Action<GameCardViewModel>? IgnoreRequested;

    /// <summary>Only seen-playing guesses without a profile can be ignored.</summary>
    public bool CanIgnore =>
        Game.Source == GameSourceKind.SeenPlaying && !HasProfile;

    [RelayCommand]
    private void Ignore() => IgnoreRequested?.Invoke(this);

    [RelayCommand]
    private void ToggleEdit() => IsEditing = !IsEditing;

    [RelayCommand]
    private void RunCheckup() => CheckupRequested?.Invoke(this);

    /// <summary>The current selections as a settings map for a new profile.</summary>
    public Dictionary<string, string> BuildSettings()
    {
        // Ordinal keys, matching the "timer" and "stretch" keys read back from ModuleSettings.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        // "Don't change" leaves its key out, so the profile holds only the modules the user chose.
        if (SelectedTimer.Value is { } ms)
            settings["timer"] = TimerModuleSettingsCodec.Encode(ms);
        if (SelectedStretch.Value is (var w, var h))
            settings["stretch"] = StretchModuleSettingsCodec.Encode(w, h);
        return settings;
    }

    /// <summary>
    /// Called once a profile is stored; HasProfile and CanIgnore are computed, so they are raised
    /// by hand.
    /// </summary>
    public void SetStored(GameProfile profile)
    {
        Profile = profile;
        OnPropertyChanged(nameof(HasProfile));
        OnPropertyChanged(nameof(CanIgnore));
        RefreshProfileText();
    }

    /// <summary>
    /// Put the dropdowns back to what the stored profile holds ("Don't change"
    /// where it holds nothing) and show why.
    /// </summary>
    public void ResetChoicesFromStored(string message)
    {
        // Suppresses Changed while the dropdowns are reset, so resetting does not trigger another
        // save.
        _loading = true;
        var stored = Profile;
        SelectedTimer = TimerOptions[0];
        SelectedStretch = StretchOptions[0];
        if (stored is not null)
        {
            if (stored.ModuleSettings.TryGetValue("timer", out var timer)
                && TimerModuleSettingsCodec.TryParse(timer, out var ms))
                SelectedTimer = TimerOptions.FirstOrDefault(o => o.Value is { } v && v == ms) ?? SelectedTimer;
            if (stored.ModuleSettings.TryGetValue("stretch", out var stretch)
                && StretchModuleSettingsCodec.TryParse(stretch, out var w, out var h))
                SelectedStretch = StretchOptions.FirstOrDefault(o => o.Value is (var ow, var oh) && ow == w && oh == h)
                                  ?? SelectedStretch;
        }
        _loading = false;
        // Set after clearing the flag, and Changed has not run, so this message is not wiped.
        Message = message;
    }

    partial void OnSelectedTimerChanged(ProfileOption<double> value) => Changed();

    partial void OnSelectedStretchChanged(ProfileOption<(int Width, int Height)> value) => Changed();

    private void Changed()
    {
        // Clearing Message before the callback lets the callback set its own message.
        if (_loading) return;
        Message = string.Empty;
        // The returned bool is not used here.
        _onProfileChanged(this);
    }

    private void RefreshProfileText()
    {
        var detail = new List<string>();
        // Invariant culture keeps the decimal point fixed in the label, e.g. "timer 0.5 ms".
        if (SelectedTimer.Value is { } ms) detail.Add($"timer {ms.ToString("0.###", CultureInfo.InvariantCulture)} ms");
        if (SelectedStretch.Value is (var width, var height)) detail.Add($"{width} × {height}");
        // Shows "No profile" also when a profile exists but sets neither timer nor stretch.
        ProfileText = Profile is null || detail.Count == 0
            ? "No profile. Set one and it applies when this game launches."
            : "Applies on launch: " + string.Join(" · ", detail);
    }

    /// <summary>
    /// Unknown sources map to an empty label, which DetailLine then drops.
    /// </summary>
    private static string SourceText(GameSourceKind source) => source switch
    {
        GameSourceKind.Steam => "Steam",
        GameSourceKind.Epic => "Epic",
        GameSourceKind.Gog => "GOG",
        GameSourceKind.Xbox => "Xbox",
        GameSourceKind.Ubisoft => "Ubisoft",
        GameSourceKind.Riot => "Riot",
        GameSourceKind.Rockstar => "Rockstar",
        GameSourceKind.Ea => "EA",
        GameSourceKind.SeenPlaying => "Seen playing",
        _ => string.Empty,
    };

    /// <summary>Short human words for "how long ago", anchored on <paramref name="now"/>.</summary>
    public static string Relative(DateTimeOffset at, DateTimeOffset now)
    {
        // Floor of total days: 1.5 days back gives 1, "yesterday"; a future timestamp goes
        // negative and still reads "today".
        var days = (int)Math.Floor((now - at).TotalDays);
        return days switch
        {
            <= 0 => "today",
            1 => "yesterday",
            < 14 => $"{days} days ago",
            < 60 => $"{days / 7} weeks ago",
            _ => at.LocalDateTime.ToString("d", CultureInfo.CurrentCulture),
        };
    }

    public static string Trend(GameSessionPerformance latest, GameSessionPerformance previous)
    {
        // A previous low of zero or less would divide by zero or flip the sign, so no trend is
        // shown.
        if (previous.OnePercentLowFps <= 0) return string.Empty;
        // Relative change of the 1% lows: 60 after 50 is +0.2, "up 20%"; 48 after 50 is -0.04,
        // "steady".
        var change = (latest.OnePercentLowFps - previous.OnePercentLowFps) / previous.OnePercentLowFps;
        return change >= 0.05 ? $"1% lows up {change * 100:0}% since the session before"
             : change <= -0.05 ? $"1% lows down {-change * 100:0}% since the session before"
             : "1% lows steady since the session before";
    }
}
