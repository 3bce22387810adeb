using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Core.Sessions;
using DravoLix.Core.Stretch;
using DravoLix.Core.Timer;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The Profiles tab / "Your games" surface. The card set is the union of the games from the
/// <see cref="IGameCatalog"/> that are running, installed, previously played or profiled, and
/// every saved <see cref="GameProfile"/> of a game not ignored (manually-added games included). Each card carries the
/// game's sessions from <see cref="IGameSessionHistoryStore"/>. Profiles are loaded fresh on
/// every rebuild.
///
/// The header's auto-switch toggle drives the Timer and Stretch auto-mode controllers and
/// their persisted settings; resolution switching is gated by the Stretch tier policy.
/// </summary>
public sealed partial class ProfilesViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Telemetry source key for the Pro upsell from this surface.
    /// </summary>
    public const string UpsellSourceKey = "profiles";
    /// <summary>
    /// Caps only the catalog games; profiles with no catalog match are appended after the cap, so
    /// the card count can exceed 60.
    /// </summary>
    private const int MaxCards = 60;
    private readonly IGameProfileStore _store;
    private readonly GameWatchList _games;
    private readonly GameSessionTracker? _sessions;
    private readonly IGameCatalog? _catalog;
    private readonly IGameSessionHistoryStore? _history;
    private readonly IGameIgnoreList? _ignored;
    private readonly ILicenseService _license;
    private readonly ITelemetryService _telemetry;
    private readonly TimerAutoModeController? _timerAuto;
    private readonly StretchAutoModeController? _stretchAuto;
    private readonly IStretchTierPolicy _stretchPolicy = new StretchTierPolicy();
    private readonly ISettingsStore? _settings;
    private readonly IProfileLockPolicy? _profileLock;
    /// <summary>
    /// Set while MirrorAutoSwitch writes the toggle, so reflecting controller state never writes
    /// back to the controllers or settings.
    /// </summary>
    private bool _mirroring;
    private List<GameProfile> _profiles;

    public ProfilesViewModel(IGameProfileStore store, GameWatchList games, ILicenseService license, ITelemetryService telemetry,
        GameSessionTracker? sessions = null, IGameCatalog? catalog = null, IGameSessionHistoryStore? history = null,
        TimerAutoModeController? timerAuto = null, StretchAutoModeController? stretchAuto = null, ISettingsStore? settings = null,
        IGameIgnoreList? ignored = null, IProfileLockPolicy? profileLock = null)
    {
        _profileLock = profileLock; _ignored = ignored;
        _timerAuto = timerAuto;
        _stretchAuto = stretchAuto;
        _settings = settings;
        _store = store;
        _games = games;
        _sessions = sessions;
        _catalog = catalog;
        _history = history;
        _license = license;
        _telemetry = telemetry;
        // Loaded before RefreshLicenseState, which counts these profiles; Rebuild reloads them
        // anyway.
        _profiles = store.Load().ToList();
        if (_catalog != null)
            _catalog.Changed += () => Application.Current?.Dispatcher.InvokeAsync(Rebuild);
        // Mirrors before the EnabledChanged subscriptions so the toggle starts from the
        // controllers' current flags.
        MirrorAutoSwitch();
        if (_timerAuto != null)
            _timerAuto.EnabledChanged += _ => OnAutoModeChangedElsewhere();
        if (_stretchAuto != null)
            _stretchAuto.EnabledChanged += _ => OnAutoModeChangedElsewhere();
        RefreshLicenseState();
        Rebuild();
    }

    /// <summary>
    /// Fires with the exe name when the checkup button is clicked on a card.
    /// </summary>
    public event Action<string>? CheckupRequested;

    public ObservableCollection<GameCardViewModel> Cards { get; } = new();
    public bool HasCards => Cards.Count > 0;

    /// <summary>
    /// The profile-lock policy, or null when none is in use.
    /// </summary>
    public IProfileLockPolicy? ProfileLockPolicy => _profileLock;

    [ObservableProperty]
    private bool _autoSwitchEnabled;

    [ObservableProperty]
    private string _autoSwitchNote = "";

    [ObservableProperty]
    private bool _isProUnlocked;

    [ObservableProperty]
    private string _limitMessage = "";

    [RelayCommand]
    private void OpenUpgrade() =>
        LicenseWindow.ShowDialogFor(_license, _telemetry, UpsellSourceKey, RefreshLicenseState);

    /// <summary>
    /// A controller's auto-mode was toggled elsewhere (possibly off the UI thread): mirror it
    /// into the header toggle on the dispatcher.
    /// </summary>
    private void OnAutoModeChangedElsewhere()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // No dispatcher (no running Application) or already on the UI thread: mirror inline.
        if (dispatcher is null || dispatcher.CheckAccess()) { MirrorAutoSwitch(); return; }
        dispatcher.InvokeAsync(MirrorAutoSwitch);
    }

    public void OnNavigatedTo()
    {
        RefreshLicenseState();
        Rebuild();
    }

    private void RefreshLicenseState()
    {
        var status = _license.CurrentStatus;
        IsProUnlocked = status.HasRecurringPro();
        // Only profiles with at least one module setting count as used.
        var saved = _profiles.Count(p => p.ModuleSettings.Count > 0);
        // Order matters: Pro wins, then the lock message (no trial, active lock, more than one
        // saved), then trial. For example, free with 2 saved and no active lock gives "Free: 2 of
        // 1 profile used."
        LimitMessage = status.Tier == LicenseTier.Pro
            ? "Unlimited profiles (Pro)."
            : !status.TrialActive && _profileLock is { IsActive: true } && saved > 1
                ? "Your extra profiles are kept but locked. Pro unlocks them again."
                : status.TrialActive
                    ? "Unlimited profiles during your Pro trial."
                    : $"Free: {saved} of 1 profile used. Pro gives every game its own.";
    }

    /// <summary>Union the catalog's running, installed, played or profiled games with the
    /// saved profiles.</summary>
    private void Rebuild()
    {
        // Fresh profile load every time, so profiles saved elsewhere show up.
        _profiles = _store.Load().ToList();
        var sessions = SafeSessions();
        var games = (_catalog?.GetGames() ?? Array.Empty<CatalogGame>())
            .Where(g => g.IsRunning || g.ExePath != null || g.LastPlayedUtc != null || g.HasProfile)
            .Take(MaxCards)
            .ToList();
        // Saved profiles whose exe matches no catalog game (case-insensitively) and is not
        // ignored become manual cards, so every profile the user keeps stays reachable.
        foreach (var p in _profiles.Where(p => games.All(g => !g.ExeName.Equals(p.ExeName, StringComparison.OrdinalIgnoreCase))
                     && !(_ignored?.IsIgnored(p.ExeName) ?? false)))
            games.Add(new CatalogGame(
                ProcessGameDetectionService.Normalize(p.ExeName) ?? p.ExeName,
                GameCatalog.Tidy(p.ExeName), null, GameSourceKind.Manual, null, null, false, true));
        // Cards are recreated on every rebuild, so card state comes only from the catalog,
        // profiles and history.
        Cards.Clear();
        foreach (var game in games)
        {
            var saved = _profiles.FirstOrDefault(p => p.ExeName.Equals(game.ExeName, StringComparison.OrdinalIgnoreCase));
            var history = sessions.Where(s => s.ExeName.Equals(game.ExeName, StringComparison.OrdinalIgnoreCase)).ToList();
            var card = new GameCardViewModel(game, saved, history, OnCardProfileChanged);
            card.CheckupRequested += c => { _telemetry.Track("suite_game_checkup_clicked", new { source = "games" }); CheckupRequested?.Invoke(c.ExeName); };
            // Rebuilds immediately so the card list reflects the ignore list.
            card.IgnoreRequested += c => { _ignored?.Add(c.ExeName); _telemetry.Track("suite_game_ignored", null); Rebuild(); };
            Cards.Add(card);
        }
        OnPropertyChanged(nameof(HasCards));
        // Refreshed after the reload because the limit message counts the fresh profile list.
        RefreshLicenseState();
    }

    private IReadOnlyList<GameSessionRecord> SafeSessions()
    {
        // A failing history load still yields cards, just without sessions.
        try { return _history?.Load() ?? Array.Empty<GameSessionRecord>(); }
        catch { return Array.Empty<GameSessionRecord>(); }
    }

    /// <summary>
    /// Recurring Pro saves for any game. Otherwise a profile may only be saved when no other game
    /// holds a profile; while the lock policy is active, only its usable profiles count.
    /// </summary>
    public bool CanSaveProfileFor(string exeName)
    {
        if (_license.CurrentStatus.HasRecurringPro()) return true;
        var policy = _profileLock;
        // With no policy or an inactive one, every saved profile counts against the limit.
        var usable = policy is not { IsActive: true }
            ? (IReadOnlyList<GameProfile>)_profiles
            : policy.Usable(_profiles);
        // Free tier example: a.exe holds settings, so CanSaveProfileFor("b.exe") is false and
        // ("A.EXE") is true; profiles with empty settings never block.
        return usable.Where(p => p.ModuleSettings.Count > 0)
            .All(p => p.ExeName.Equals(exeName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A card's choices changed: save its exe->settings mapping, or drop it when empty.
    /// FALSE return = the free tier's one game profile is in use by another game, so nothing is
    /// saved and the card is reset to its stored choices.
    /// </summary>
    private bool OnCardProfileChanged(GameCardViewModel card)
    {
        var settings = card.BuildSettings();
        // Empty settings skip the check, so clearing a profile is always allowed, even over the
        // limit.
        if (settings.Count > 0 && !CanSaveProfileFor(card.ExeName))
        {
            card.ResetChoicesFromStored("The free tier keeps one game profile. Pro gives every game its own.");
            _telemetry.Track("license_upsell_shown", new { source = UpsellSourceKey });
            return false;
        }
        // Removing first keeps at most one profile per exe, compared case-insensitively.
        _profiles.RemoveAll(p => p.ExeName.Equals(card.ExeName, StringComparison.OrdinalIgnoreCase));
        GameProfile? saved = null;
        if (settings.Count > 0)
        {
            saved = new GameProfile(card.ExeName, settings);
            _profiles.Add(saved);
        }
        // Saved before the card takes the new stored state, so the card only shows what was
        // persisted.
        Persist();
        card.SetStored(saved);
        RefreshLicenseState();
        _telemetry.Track("suite_game_profile_saved", new
        {
            saved = saved != null,
            has_timer = settings.ContainsKey("timer"),
            has_stretch = settings.ContainsKey("stretch"),
        });
        return true;
    }

    /// <summary>
    /// Header toggle handler. Timer switching always follows the toggle and its setting; resolution
    /// switching follows it only when the Stretch tier policy allows auto-mode (turning it off is
    /// always allowed). Otherwise the note explains the gate and the upsell is tracked.
    /// </summary>
    partial void OnAutoSwitchEnabledChanged(bool value)
    {
        // Programmatic changes from MirrorAutoSwitch must not be treated as user input.
        if (_mirroring) return;
        if (_timerAuto != null)
        {
            _timerAuto.SetEnabled(value);
            _settings?.SetInt("timer.autoModeEnabled", value ? 1 : 0);
        }
        var stretchAllowed = _stretchPolicy.CanEnableAutoMode(_license);
        // Turning off always passes; turning on needs the tier policy.
        if (_stretchAuto != null && (!value || stretchAllowed))
        {
            _stretchAuto.SetEnabled(value);
            _settings?.SetInt("stretch.autoModeEnabled", value ? 1 : 0);
        }
        // The note only shows when the user turned switching on and resolution switching was held
        // back.
        AutoSwitchNote = value && !stretchAllowed ? "Timer switching is on. Switching resolution per game is part of Pro." : "";
        if (value && !stretchAllowed) _telemetry.Track("license_upsell_shown", new { source = UpsellSourceKey });
    }

    /// <summary>Reflects the controllers' flags into the toggle without re-firing the handler.</summary>
    private void MirrorAutoSwitch()
    {
        _mirroring = true;
        // On when either controller is enabled; a missing controller counts as off.
        AutoSwitchEnabled = _timerAuto?.IsEnabled == true || _stretchAuto?.IsEnabled == true;
        _mirroring = false;
    }

    private void Persist()
    {
        // A copy goes to the store, so later edits to _profiles don't alter what was handed over.
        _store.Save(_profiles.ToList());
        // Keep the live controllers watching the saved games.
        if (_timerAuto?.IsEnabled == true) _timerAuto.RefreshWatchList();
        if (_stretchAuto?.IsEnabled == true) _stretchAuto.RefreshWatchList();
        if (_sessions?.IsEnabled == true) _sessions.RefreshWatchList();
    }
}
