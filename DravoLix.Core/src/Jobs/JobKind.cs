namespace DravoLix.Core.Jobs;

/// <summary>
/// The goals a job can be started for. The picker's card names and the deep-link names stand for
/// the same jobs, so they share a value.
/// </summary>
public enum JobKind
{
    /// <summary>Play at a stretched 4:3 resolution.</summary>
    StretchedResolution,

    /// <summary>Tighten timer latency and turn off features that add delay.</summary>
    InputLag,

    /// <summary>Check and fix the usual causes of stutter.</summary>
    StutterCheck,

    /// <summary>Read Windows' crash records and explain them.</summary>
    CrashDiagnosis,

    /// <summary>The general tune-up: it opens the Dashboard (PC Health) rather than a job.</summary>
    TuneUp,

    /// <summary>The full PC checkup, which has its own page.</summary>
    FullCheckup,

    /// <summary>The picker's name for <see cref="StretchedResolution"/>.</summary>
    Stretch = StretchedResolution,

    /// <summary>The picker's name for <see cref="InputLag"/>.</summary>
    Latency = InputLag,

    /// <summary>The picker's name for <see cref="StutterCheck"/>.</summary>
    Stutter = StutterCheck,

    /// <summary>The picker's name for <see cref="CrashDiagnosis"/>.</summary>
    CrashHelp = CrashDiagnosis,

    /// <summary>The picker's name for <see cref="TuneUp"/> (the tweak tiers on the Dashboard).</summary>
    Tiers = TuneUp,

    /// <summary>A link into PC Health; the same destination as <see cref="TuneUp"/>.</summary>
    Portal = TuneUp,
}

/// <summary>Which front door asked for a job.</summary>
public enum JobSource
{
    /// <summary>A goal card on the Jobs page.</summary>
    Picker,

    /// <summary>A <c>dravolix://job/...</c> link.</summary>
    DeepLink,
}

/// <summary>A request to run a job, optionally for one known game.</summary>
/// <param name="Kind">Which job.</param>
/// <param name="GameId">A <see cref="GameLayer.KnownGames"/> id, or null for "just my PC".</param>
/// <param name="Source">Which front door asked.</param>
public sealed record JobRequest(JobKind Kind, string? GameId, JobSource Source);

/// <summary>The names jobs go by in telemetry.</summary>
public static class JobTelemetryNames
{
    /// <summary>The telemetry name of a job kind; the picker's and the links' names map to the same one.</summary>
    public static string ForKind(JobKind kind) => kind switch
    {
        JobKind.StretchedResolution => "stretch",
        JobKind.InputLag => "input_lag",
        JobKind.StutterCheck => "stutter",
        JobKind.CrashDiagnosis => "crash",
        JobKind.TuneUp => "tune_up",
        JobKind.FullCheckup => "full_checkup",
        _ => "unknown",
    };
}
