using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;

namespace DravoLix.Core.Sessions;

public sealed partial class GameSessionTracker
{
    /// <summary>
    /// Finalizes one ended session: a session shorter than <see cref="MinimumSessionLength"/> is
    /// dropped; otherwise the watchdog drift is collected, the record is written to the history
    /// and <see cref="SessionEnded"/> is raised with the summary. Runs serialized behind the
    /// previous finish and never faults the chain.
    /// </summary>
    private async Task FinishAsync(ActiveSession session, DateTimeOffset endedUtc)
    {
        try
        {
            if (endedUtc - session.StartedUtc < MinimumSessionLength)
            {
                TryLog($"[sessions] {session.ExeName} ran under {MinimumSessionLength.TotalMinutes:0} min, not recorded");
                return;
            }

            IReadOnlyList<WatchdogSessionEvent> watchdog;
            try
            {
                watchdog = await CollectWatchdogAsync(session.StartedUtc).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TryLog("[sessions] watchdog collection failed: " + ex.Message);
                watchdog = Array.Empty<WatchdogSessionEvent>();
            }

            var performance = session.AggregatePerformance();
            // Read before this session is appended, so "previous" is never the session itself.
            GameSessionPerformance? previous = null;
            try { previous = FindPreviousPerformance(session.ExeName); }
            catch (Exception ex) { TryLog("[sessions] history unreadable for comparison: " + ex.Message); }

            var timerMs = session.TimerResolutionMs;
            var stretch = session.Stretch;
            _history.Append(new GameSessionRecord(session.ExeName, session.StartedUtc, endedUtc, timerMs, stretch, performance));

            var known = KnownGames.FindByExe(session.ExeName);
            string? displayName = known?.DisplayName;
            try { displayName = _gameCatalog?.DisplayNameFor(session.ExeName) ?? displayName; }
            catch { /* the catalog's name is a nicety; the known name or none will do */ }

            var summary = new GameSessionSummary(
                session.ExeName,
                displayName ?? GameCatalog.Tidy(session.ExeName),
                known?.Id,
                session.StartedUtc,
                endedUtc,
                timerMs,
                stretch,
                performance,
                previous,
                watchdog,
                _license.CurrentStatus.HasRecurringPro());

            try
            {
                _telemetry.Track("session_ended", new
                {
                    minutes = (int)summary.Duration.TotalMinutes,
                    measured = performance is not null,
                    discovered = session.Discovered,
                    known = known is not null,
                });
            }
            catch { /* telemetry never breaks tracking */ }

            try
            {
                SessionEnded?.Invoke(summary);
            }
            catch (Exception ex)
            {
                TryLog($"[sessions] {nameof(SessionEnded)} handler threw: {ex.GetType().Name}");
            }
        }
        catch (Exception ex)
        {
            TryLog("[sessions] finishing a session failed: " + ex.Message);
        }
    }
}
