using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Jobs;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The Jobs tab: six plain-language goals, and for the goals that start a job,
/// asking which game we're working on.
/// </summary>
/// <remarks>
/// <para>
/// Picking a goal becomes a couple of clicks. A goal that starts a job doesn't run
/// until a game is chosen, or until the user skips the question and says "just my PC."
/// </para>
/// <para>That question gets its own screen state rather than a dismissible dialog:
/// the user has to decide, and choosing is what tells us what to run.</para>
/// </remarks>
public sealed partial class JobPickerViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// The "have we shown the job picker before" flag, kept in the settings store.
    /// </summary>
    public const string FirstRunSettingKey = "shell.firstRunDone";

    private readonly ISettingsStore _settings;
    private readonly ITelemetryService _telemetry;

    /// <summary>The goal waiting for a game. Non-null is the question on screen.</summary>
    [ObservableProperty]
    private JobPickerCard? _pendingCard;

    public JobPickerViewModel(ISettingsStore settings, ITelemetryService telemetry)
    {
        _settings = settings;
        _telemetry = telemetry;

        // The order is the pitch. Measuring comes first even though tuning is what
        // people arrive wanting, because tuning is what breaks things. Plain English
        // labels, outcome words, no jargon.
        Cards = new[]
        {
            new JobPickerCard(
                JobKind.FullCheckup,
                "Full PC Checkup",
                "Measure a game, find what's holding your PC back, and get a plan.",
                Glyph: "\uEC4A", Hint: "Measured on your PC"),
            new JobPickerCard(
                JobKind.Stretch,
                    "Stretched resolution",
                    "Play at 4:3 stretched in one click.",
                Glyph: "\uE740", Hint: "Undo any time"),
            new JobPickerCard(
                JobKind.CrashHelp,
                "My game crashes or won't start",
                "Read Windows' crash records and find the likely cause.",
                Glyph: "\uE7BA", Hint: "Read-only · changes nothing"),
            new JobPickerCard(
                JobKind.Latency,
                    "Input lag",
                    "Tighten timer latency and turn off Windows features that add delay.",
                Glyph: "\uE962", Hint: "Measured before and after"),
            new JobPickerCard(
                JobKind.Stutter,
                    "Stutter",
                    "Check the usual causes of stutter and fix them.",
                Glyph: "\uE9D2", Hint: "You choose every fix"),
            new JobPickerCard(
                JobKind.Tiers,
                "General tune-up",
                "Scan everything and get a score.",
                Glyph: "\uE9D9", Hint: "Opens the Dashboard"),
        };

        Games = KnownGames.All;
    }

    /// <summary>
    /// Carries a page key; this page raises only "dashboard" and "checkup".
    /// </summary>
    public event Action<string>? NavigateToRequested;

    /// <summary>
    /// Raised only from StartJob, always with JobSource.Picker.
    /// </summary>
    public event Action<JobRequest>? JobRequested;

    /// <summary>The goals, fixed. Not observable: they never change.</summary>
    public IReadOnlyList<JobPickerCard> Cards { get; }

    /// <summary>
    /// The games a job can be run for. Not observable either:
    /// <see cref="KnownGames.All"/> is a static registry.
    /// </summary>
    public IReadOnlyList<KnownGame> Games { get; }

    /// <summary>Whether the page is showing the "which game?" question.</summary>
    public bool IsChoosingGame => PendingCard is not null;

    /// <summary>
    /// IsChoosingGame has no storage of its own, so the view only learns it changed when
    /// PendingCard does; without this the game question would neither appear nor hide.
    /// </summary>
    partial void OnPendingCardChanged(JobPickerCard? value) => OnPropertyChanged(nameof(IsChoosingGame));

    public void OnNavigatedTo()
    {
        // Always back at the top, even if the user was halfway through the game
        // question and then went somewhere else. Coming back should not resume a
        // half-finished business they'd forgotten about.
        PendingCard = null;

        // Read and write flag is the same operation from here: the event is about
        // "was the job front door ever seen", not about how many times it was opened.
        var firstRun = _settings.GetInt(FirstRunSettingKey, 0) == 0;
        // The flag is written only on the first visit, so every later visit reads 1 and reports
        // "nav".
        if (firstRun)
        {
            _settings.SetInt(FirstRunSettingKey, 1);
        }

        // `firstRun` says whether a new user reached the front door.
        // Fired only when it gets seen, not built.
        _telemetry.Track("job_picker_shown", new { firstRun = firstRun ? "first_run" : "nav" });
    }

    [RelayCommand]
    private void ChooseCard(JobPickerCard? card)
    {
        // A null parameter from the view is ignored rather than clearing a question already on
        // screen.
        if (card is null)
        {
            return;
        }

        // "General tune-up" is the Dashboard's job, not this page's, so it goes
        // straight there without asking for a game.
        if (card.Kind == JobKind.Tiers)
        {
            NavigateToRequested?.Invoke("dashboard");
            return;
        }

        // The full checkup has its own page.
        if (card.Kind == JobKind.FullCheckup)
        {
            NavigateToRequested?.Invoke("checkup");
            return;
        }

        // Every other goal (stretch, crash help, input lag, stutter) waits here for the game
        // question instead of starting.
        PendingCard = card;
    }

    [RelayCommand]
    private void ChooseGame(KnownGame? game)
    {
        // Does nothing when no question is open, so a stray or repeated click after a job has
        // started cannot start another.
        if (PendingCard is not { } card)
        {
            return;
        }

        // A null game starts the job with no game id, the same request SkipGame makes.
        StartJob(card.Kind, game?.Id);
    }

    [RelayCommand]
    private void SkipGame()
    {
        if (PendingCard is not { } card)
        {
            return;
        }

        StartJob(card.Kind, gameId: null);
    }

    /// <summary>
    /// Closing the question starts nothing and raises no event.
    /// </summary>
    [RelayCommand]
    private void CancelGamePick() => PendingCard = null;

    private void StartJob(JobKind kind, string? gameId)
    {
        // Cleared before the event fires, so the question closes whatever the handler does, and a
        // second click on a game finds no pending card.
        PendingCard = null;
        // The request also carries which front door asked, here the goal cards on
        // this screen.
        JobRequested?.Invoke(new JobRequest(kind, gameId, JobSource.Picker));
    }
}

/// <summary>One job as the picker shows it. Immutable — built once, never edited.</summary>
/// <param name="Kind">Which job this card starts.</param>
/// <param name="Title">Plain-language title. Self-explanatory: a brand-new user can't guess what a job does from its identifier.</param>
/// <param name="Summary">One line saying what the job actually does.</param>
/// <param name="Glyph">Segoe MDL2 codepoint shown beside the title. Never an emoji.</param>
/// <param name="Hint">A short reassurance shown on the card: undo available, nothing changed, measured, etc.</param>
public sealed record JobPickerCard(
    JobKind Kind,
    string Title,
    string Summary,
    string Glyph = "",
    string Hint = "");
