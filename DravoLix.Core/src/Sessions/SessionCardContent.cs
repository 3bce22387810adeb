using System.Globalization;

namespace DravoLix.Core.Sessions;

/// <summary>
/// The assembled content of the post-game aftercare card — everything the
/// window needs, minus the window itself.
///
/// Two promises the wording keeps: it never invents a gain the measurement
/// did not show, and it attributes a gain only against a session it actually
/// measured.
/// </summary>
/// <param name="Title">
/// The game's display name — "Escape from Tarkov", not "EscapeFromTarkov".
/// </param>
/// <param name="Subtitle">How long the session ran.</param>
/// <param name="Lines">Only what actually changed; never empty.</param>
/// <param name="OffersPro">True on a Free session with a reset that was not put back.</param>
/// <param name="IsNothingChanged">
/// True when no setting was applied this session. The card still appears — a
/// silently-closing card reads as broken — but says plainly that nothing
/// changed and points at Auto Mode rather than Pro.
/// </param>
/// <param name="DismissLabel">The dismiss button's text; null keeps the window's own.</param>
public sealed record SessionCardContent(
    string Title,
    string Subtitle,
    IReadOnlyList<SessionCardLine> Lines,
    bool OffersPro,
    bool IsNothingChanged,
    bool OpensCheckup = false,
    string? ProLabel = null,
    string? OpenLabel = null,
    string? DismissLabel = null)
{
    /// <summary>
    /// A measured change below this is "about the same" and is never
    /// attributed as a gain.
    /// </summary>
    public const double MeaningfulFpsDelta = 2.0;

    /// <summary>
    /// The same card, pointing at the checkup report instead of Pro.
    /// </summary>
    public SessionCardContent WithCheckupReady()
    {
        // The checkup line replaces the "nothing changed" line, so the card never says both, and
        // it goes first so it leads the card.
        var lines = Lines.Where(l => l.Kind != SessionCardLineKind.NothingChanged)
            .Prepend(new SessionCardLine(
                SessionCardLineKind.CheckupReady,
                "Your PC Checkup report is ready",
                "We measured this session. See what's holding your PC back."))
            .ToList();

        // Once there is a report to open, the card no longer counts as a nothing-changed card.
        return this with { Lines = lines, IsNothingChanged = false, OpensCheckup = true };
    }

    /// <summary>
    /// Assembles the card from a finished session.
    /// </summary>
    public static SessionCardContent From(GameSessionSummary summary, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(summary);
        CultureInfo c = culture ?? CultureInfo.CurrentCulture;
        var lines = new List<SessionCardLine>();

        if (summary.TimerResolutionMs is { } timerMs)
        {
            lines.Add(new SessionCardLine(
                SessionCardLineKind.Timer,
                string.Format(c, "Timer resolution held at {0} ms", timerMs.ToString("0.0#", c)),
                null));
        }

        if (summary.Stretch is { } stretch)
        {
            // A refresh rate of zero or below leaves out the " at N Hz" suffix and keeps just the
            // resolution.
            string hz = stretch.RefreshHz > 0 ? string.Format(c, " at {0} Hz", stretch.RefreshHz) : string.Empty;
            lines.Add(new SessionCardLine(
                SessionCardLineKind.Stretch,
                string.Format(c, "Played stretched at {0}×{1}{2}", stretch.Width, stretch.Height, hz),
                Detail: "Switched back to your normal resolution when the game closed."));
        }

        if (summary.Performance is { } perf)
        {
            lines.Add(new SessionCardLine(
                SessionCardLineKind.Performance,
                string.Format(c, "1% lows {0:0} fps · average {1:0} fps", perf.OnePercentLowFps, perf.AverageFps),
                ComparisonText(perf, summary.PreviousPerformance, c)));
        }

        // Reapplied and outstanding resets split the watchdog list between them, and each side
        // adds at most one line however many entries it holds.
        var reapplied = summary.Watchdog.Where(w => w.Reapplied).ToList();
        if (reapplied.Count > 0)
        {
            lines.Add(new SessionCardLine(
                SessionCardLineKind.WatchdogReapplied,
                reapplied.Count == 1
                    ? "Windows reset “" + reapplied[0].TweakName + "” — DravoLix put it back"
                    : string.Format(c, "Windows reset {0} of your settings — DravoLix put them back", reapplied.Count),
                reapplied.Count == 1 ? null : string.Join(", ", reapplied.Select(w => w.TweakName))));
        }

        var outstanding = summary.Watchdog.Where(w => !w.Reapplied).ToList();
        bool freeResets = false;
        if (outstanding.Count > 0)
        {
            string primary = outstanding.Count == 1
                ? "Windows reset “" + outstanding[0].TweakName + "”"
                : string.Format(c, "Windows reset {0} of your settings", outstanding.Count);
            string secondary;
            if (summary.IsPro)
            {
                secondary = "It couldn't be put back automatically. Open DravoLix to fix it.";
            }
            else
            {
                secondary = "Pro puts these back automatically.";
                // Only an outstanding reset on a Free session offers Pro. Resets that were put
                // back never do.
                freeResets = true;
            }

            if (outstanding.Count > 1)
            {
                // With several resets the names lead the text, for example "A, B. Pro puts these
                // back automatically."
                secondary = string.Join(", ", outstanding.Select(w => w.TweakName)) + ". " + secondary;
            }

            lines.Add(new SessionCardLine(
                SessionCardLineKind.WatchdogOutstanding, primary, secondary));
        }

        // A performance line alone makes the card count as changed, so a measured session with no
        // tweaks is not "nothing".
        bool nothing = lines.Count == 0;
        if (nothing)
        {
            lines.Add(new SessionCardLine(
                SessionCardLineKind.NothingChanged,
                "DravoLix didn't change anything for this game.",
                "Set up Auto Mode and it's tuned the moment you launch it next time."));
        }

        return new SessionCardContent(
            summary.DisplayName,
            FormatDuration(summary.Duration, c) + " session",
            lines,
            freeResets,
            nothing);
    }

    /// <summary>"45m", "1h 35m" — a session reads as a length, not as seconds.</summary>
    public static string FormatDuration(TimeSpan duration, CultureInfo? culture = null)
    {
        CultureInfo c = culture ?? CultureInfo.CurrentCulture;
        // Rounds to the nearest minute and clamps negative spans to zero. For example, 95.6
        // minutes becomes 96, which reads "1h 36m", and 20 seconds reads "0m".
        int totalMinutes = (int)Math.Round(Math.Max(0, duration.TotalMinutes));
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;

        if (hours == 0) return string.Format(c, "{0}m", minutes);
        return minutes == 0
            ? string.Format(c, "{0}h", hours)
            : string.Format(c, "{0}h {1}m", hours, minutes);
    }

    private static string ComparisonText(
        GameSessionPerformance current,
        GameSessionPerformance? previous,
        CultureInfo c)
    {
        // Samples under 60 seconds would round to "0m" or "1m", so they read as "under a minute"
        // instead.
        string measuredFor = current.SampledSeconds < 60
            ? "under a minute"
            : FormatDuration(TimeSpan.FromSeconds(current.SampledSeconds), c);
        string frame = string.Format(c, "Measured over {0} of play", measuredFor);

        if (previous is null)
        {
            return frame + ".";
        }

        // Only the 1% lows are compared, never the average. For example, 58 against 61 reads "Down
        // 3 fps vs your last session (61)", while 60 against 61.5 differs by 1.5 and reads "About
        // the same".
        double delta = current.OnePercentLowFps - previous.OnePercentLowFps;
        if (Math.Abs(delta) < MeaningfulFpsDelta)
        {
            return string.Format(
                c, "About the same as your last session ({0:0}). {1}.",
                previous.OnePercentLowFps, frame);
        }

        string direction = delta > 0 ? "Up" : "Down";
        return string.Format(
            c, "{0} {1:0} fps vs your last session ({2:0}). {3}.",
            direction, Math.Abs(delta), previous.OnePercentLowFps, frame);
    }
}
