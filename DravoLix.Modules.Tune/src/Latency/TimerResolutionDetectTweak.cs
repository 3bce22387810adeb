/*
 * Reports the system timer period that is in effect right now and never changes it. It reads one
 * TimerResolutionReading from an ITimerResolutionFacade, which is injected or defaults to the
 * shared ntdll-backed instance. A failed query is reported as Unknown. Otherwise the current
 * period is compared with a 1 ms threshold, giving Applied when a program has raised the timer and
 * NotApplied when it has not.
 */
using System.Globalization;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Latency.Support;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Reports the system timer resolution Windows is running at right now. Detect-only: the
/// resolution is held by a running program (a game, or the Timer resolution tool), not by a
/// setting this catalog could write and revert.
/// </summary>
public sealed class TimerResolutionDetectTweak : DetectOnlyTweakBase
{
    public const string TweakId = "latency.timer-resolution";

    /// <summary>At or below this period the timer is already raised.</summary>
    private const double RaisedThresholdMs = 1.0;

    private readonly ITimerResolutionFacade _timer;

    public TimerResolutionDetectTweak(ITimerResolutionFacade? timer = null)
        : base(
            TweakId,
            "Timer Resolution",
            TweakRisk.Safe,
            "Reports how often Windows' system timer ticks right now. By default it ticks every 15.6 ms; " +
            "games that need precise frame pacing ask for 1 ms or finer while they run, and the Timer " +
            "resolution tool can hold a finer period for games that do not ask. Since Windows 10 2004 a " +
            "raised resolution only applies to the program that asked for it, so a coarse reading at the " +
            "desktop is normal - the figure that matters is the one while your game is running.",
            "https://guides.example/timer-resolution-explained/")
    {
        // With no facade supplied, the shared Win32TimerResolutionFacade instance is used.
        _timer = timer ?? Win32TimerResolutionFacade.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        // Checked once before the query; the native call itself cannot be cancelled.
        ct.ThrowIfCancellationRequested();

        TimerResolutionReading reading = _timer.TryQuery();
        // This check must come first: NotFound carries 0 ms for every field, so without it 0 <=
        // 1.0 would wrongly read as a raised timer.
        if (!reading.Found)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                "Could not query the system timer resolution.",
                DateTimeOffset.UtcNow));
        }

        // The "0.###" format with the invariant culture gives up to three decimals and always a
        // dot, for example 15.625 stays "15.625", 0.5 becomes "0.5" and 1.0 becomes "1".
        string current = reading.CurrentMs.ToString("0.###", CultureInfo.InvariantCulture);
        string finest = reading.FinestMs.ToString("0.###", CultureInfo.InvariantCulture);
        // The comparison is inclusive: 1.0 ms and 0.5 ms read as Applied, while the default 15.625
        // ms reads as NotApplied.
        return Task.FromResult(reading.CurrentMs <= RaisedThresholdMs
            ? new TweakDetectionResult(
                TweakState.Applied,
                $"The timer currently ticks every {current} ms (finest possible: {finest} ms) - a running " +
                "program has raised it.",
                DateTimeOffset.UtcNow)
            : new TweakDetectionResult(
                TweakState.NotApplied,
                $"The timer currently ticks every {current} ms (finest possible: {finest} ms). Normal " +
                "at the desktop; if a game you play does not raise it, the Timer resolution tool can hold " +
                "a finer period while it runs.",
                DateTimeOffset.UtcNow));
    }
}
