namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// The single value the whole app asks "what is your trial state?". The effective
/// instant is resolved once when the status is computed and travels with it, so
/// the days-left line and the gate can never disagree with each other mid-render.
/// </summary>
/// <remarks>
/// A suspect clock forces <see cref="GateOpen"/> closed without touching
/// <see cref="State"/>: a restore back to the right date reopens the gate.
/// </remarks>
public sealed record TrialStatus(
    TrialState State,
    string? Arm,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? EndsUtc,
    bool ClockSuspect,
    DateTimeOffset EffectiveNowUtc)
{
    /// <summary>Nothing loaded yet.</summary>
    public static TrialStatus None { get; } = new(
        TrialState.NotAsked,
        Arm: null,
        StartedUtc: null,
        EndsUtc: null,
        ClockSuspect: false,
        EffectiveNowUtc: DateTimeOffset.MinValue);

    /// <summary>
    /// Shared across surfaces so the wording cannot drift. Empty while nothing is running.
    /// </summary>
    public string DaysLeftText => State == TrialState.Active && EndsUtc is { } ends
        ? TrialDaysText.Left(ends, EffectiveNowUtc)
        : string.Empty;

    /// <summary>
    /// The gate's answer on its own: open only while the trial is active and the
    /// clock is trusted.
    /// </summary>
    public bool GateOpen => State == TrialState.Active && !ClockSuspect;

    /// <summary>Whole days remaining, rounded up; 0 once ended or while none is running.</summary>
    public int DaysLeft => State == TrialState.Active && EndsUtc is { } ends
        ? Math.Max(0, (int)Math.Ceiling((ends - EffectiveNowUtc).TotalDays))
        : 0;
}
