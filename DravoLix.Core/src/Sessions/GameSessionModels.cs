namespace DravoLix.Core.Sessions;

/// <summary>One session's display mode (resolution + refresh).</summary>
public sealed record StretchSessionMode(int Width, int Height, int RefreshHz);

/// <summary>Captured/derived frame telemetry.</summary>
public sealed record GameSessionPerformance(
    double AverageFps,
    double OnePercentLowFps,
    int Samples,
    double SampledSeconds);

/// <summary>One completed session, persisted.</summary>
public sealed record GameSessionRecord(
    string ExeName,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double? TimerResolutionMs,
    StretchSessionMode? Stretch,
    GameSessionPerformance? Performance);

/// <summary>Watchdog outcome for one tweak observed during a session.</summary>
public sealed record WatchdogSessionEvent(string TweakId, string TweakName, bool Reapplied);

/// <summary>The summary screen's input: confirmed facts plus derived context.</summary>
public sealed record GameSessionSummary(
    string ExeName,
    string? DisplayName,
    string? KnownGameId,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double? TimerResolutionMs,
    StretchSessionMode? Stretch,
    GameSessionPerformance? Performance,
    GameSessionPerformance? PreviousPerformance,
    IReadOnlyList<WatchdogSessionEvent> Watchdog,
    bool IsPro)
{
    /// <summary>
    /// Computed rather than stored. It is negative if EndedUtc precedes StartedUtc. For example,
    /// 20:00 to 21:30 gives 01:30:00.
    /// </summary>
    public TimeSpan Duration => EndedUtc - StartedUtc;
}
