using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Watchdog;

public sealed partial class WatchdogRun
{
    /// <summary>
    /// One pass: every watched tweak whose newest transaction committed is detected again; one that
    /// no longer reads as applied is recorded as drifted and, on Pro, re-applied up to
    /// <see cref="MaxReapplyAttempts"/> times across passes before the watchdog gives up on it.
    /// </summary>
    private async Task<WatchdogReportSnapshot> RunOnceCoreAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        var previous = await _reportStore.LoadAsync(ct).ConfigureAwait(false);
        var outstanding = (previous.Drifted ?? Array.Empty<WatchdogDriftRecord>())
            .Where(d => d is not null && d.ReappliedUtc is null)
            .GroupBy(d => d.TweakId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var recent = (previous.Recent ?? Array.Empty<WatchdogEvent>()).ToList();
        var drifted = new List<WatchdogDriftRecord>();
        var mayHeal = _tierGate.IsPro;

        foreach (var tweakId in AppliedTweakIds())
        {
            ct.ThrowIfCancellationRequested();
            var tweak = _catalog.Find(tweakId);
            if (tweak is null || !_watchFilter(tweak))
            {
                continue;
            }

            outstanding.TryGetValue(tweakId, out var prior);
            TweakDetectionResult detection;
            try
            {
                detection = await tweak.DetectAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                detection = new TweakDetectionResult(TweakState.Unknown, ex.Message, now);
            }

            if (detection.State == TweakState.Applied)
            {
                continue;
            }

            if (detection.State == TweakState.Unknown)
            {
                // A state that cannot be read neither proves drift nor clears it: an outstanding
                // record is carried over unchanged.
                if (prior is not null)
                {
                    drifted.Add(prior);
                }
                continue;
            }

            if (prior is null)
            {
                TryLog($"[watchdog] '{tweakId}' drifted: {detection.Summary}");
                recent.Add(new WatchdogEvent(WatchdogEventKind.Drifted, tweakId, now));
            }

            var record = prior ?? new WatchdogDriftRecord(tweakId, now, null, 0);
            if (mayHeal && tweak is IApplicableTweak applicable && record.ReapplyAttempts < MaxReapplyAttempts)
            {
                var healed = await TryReapplyAsync(applicable, ct).ConfigureAwait(false);
                record = record with { ReapplyAttempts = record.ReapplyAttempts + 1 };
                if (healed)
                {
                    record = record with { ReappliedUtc = now };
                    recent.Add(new WatchdogEvent(WatchdogEventKind.Reapplied, tweakId, now));
                }
                else if (record.ReapplyAttempts >= MaxReapplyAttempts)
                {
                    TryLog($"[watchdog] giving up on '{tweakId}' after {record.ReapplyAttempts} re-apply attempt(s).");
                    recent.Add(new WatchdogEvent(WatchdogEventKind.GaveUp, tweakId, now));
                }
            }

            drifted.Add(record);
        }

        var report = new WatchdogReportSnapshot(now, drifted, TrimRecent(recent, now));
        await _reportStore.SaveAsync(report, ct).ConfigureAwait(false);
        return report;
    }

    /// <summary>
    /// Tweak ids whose newest transaction in the engine's history is committed. A newer failed or
    /// reverted transaction took the tweak back, so it is no longer expected to be applied.
    /// </summary>
    private IEnumerable<string> AppliedTweakIds()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var transaction in _engine.History.OrderByDescending(t => t.StartedAtUtc))
        {
            foreach (var tweakId in transaction.TweakIds)
            {
                if (seen.Add(tweakId) && transaction.IsCommitted)
                {
                    yield return tweakId;
                }
            }
        }
    }

    /// <summary>
    /// Re-applies the tweak directly. Its own snapshot from the first apply is kept, so reverting the
    /// original transaction still restores the value from before that apply.
    /// </summary>
    private async Task<bool> TryReapplyAsync(IApplicableTweak tweak, CancellationToken ct)
    {
        try
        {
            var result = await tweak.ApplyAsync(ct).ConfigureAwait(false);
            if (!result.Success)
            {
                TryLog($"[watchdog] re-applying '{tweak.Id}' failed: {result.Detail}");
            }
            return result.Success;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            TryLog($"[watchdog] re-applying '{tweak.Id}' threw: {ex.Message}");
            return false;
        }
    }
}
