/*
 * Turns a system profile, an FPS goal, an optional frame-capture baseline and an optional user cap
 * into a BottleneckAnalysis. The refresh-rate, drive and RAM checks use only the profile and run
 * every time. The frame-based checks run only when the baseline is available and both its average
 * and 1% low FPS are positive. Findings are appended in a fixed order, so a GPU- or CPU-bound
 * finding comes before stutter when PrimaryBottleneck picks one.
 */
using DravoLix.Core.Measurement;

namespace DravoLix.Core.Checkup;

public static class BottleneckClassifier
{
    /// <summary>
    /// GPU busy time at or above 90% of frame time means GPU-bound, and at or below 70% may mean
    /// CPU-bound; between the two, no bound finding is made.
    /// </summary>
    public const double GpuBoundShare = 0.9;
    public const double CpuBoundShare = 0.7;
    /// <summary>
    /// Stutter is flagged when the 1% low is under 60% of the average; display-capped is flagged
    /// when the average reaches 130% of the refresh rate on a monitor whose maximum is below 144
    /// Hz.
    /// </summary>
    public const double StutterRatio = 0.6;
    public const double DisplayCappedRatio = 1.3;
    public const int HighRefreshHz = 144;
    public const int LowRamGb = 8;

    /// <summary>
    /// An average of at least 93% of a cap counts as reaching it; for the display refresh rate, the
    /// average must also be at most 103% of it.
    /// </summary>
    public const double AtLimitShare = 0.93;
    public const double RefreshLimitCeiling = 1.03;

    public static BottleneckAnalysis Classify(
        SystemProfile profile,
        int goalFps,
        FrameCaptureSummary? baseline,
        int? capFps = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var findings = new List<CheckupFinding>();

        if (profile.DisplayHz > 0 && profile.DisplayMaxHz > profile.DisplayHz)
        {
            findings.Add(Finding(
                CheckupFindingKind.RefreshBelowMonitorMax,
                CheckupLane.FreeSetting,
                upgrade: null,
                ("displayHz", profile.DisplayHz),
                ("displayMaxHz", profile.DisplayMaxHz)));
        }

        // Requiring a positive average here also keeps the 1000 / avg division below away from
        // zero.
        bool measured = baseline is { IsAvailable: true, AverageFps: > 0, OnePercentLowFps: > 0 };
        bool goalMet = false;
        double? limitFps = null;
        bool limitIsUserCap = false;

        if (measured)
        {
            double avg = baseline!.AverageFps;
            double low = baseline.OnePercentLowFps;
            // The goal is judged on the 1% low, not the average: avg 120, low 55 and goal 60 is
            // not met.
            goalMet = goalFps > 0 && low >= goalFps;

            var frameEvidence = new List<(string, double)>
            {
                ("avgFps", Math.Round(avg)),
                ("onePercentLowFps", Math.Round(low)),
            };
            if (goalFps > 0)
            {
                frameEvidence.Add(("goalFps", goalFps));
            }

            // A user cap takes priority over the display refresh rate. With cap 60 and avg 57, 57
            // >= 55.8, so the limit is 60 and marked as a user cap. With no cap and a 60 Hz
            // display, an avg from 55.8 to 61.8 sets limit 60.
            if (capFps is > 0 && avg >= capFps.Value * AtLimitShare)
            {
                limitFps = capFps.Value;
                limitIsUserCap = true;
            }
            else if (profile.DisplayHz > 0
                     && avg >= profile.DisplayHz * AtLimitShare
                     && avg <= profile.DisplayHz * RefreshLimitCeiling)
            {
                limitFps = profile.DisplayHz;
            }

            if (!goalMet && goalFps > 0
                && baseline!.AverageGpuBusyMs is { } gpuMs)
            {
                // At avg 50 fps the frame time is 20 ms: 19 ms busy gives 0.95 and GPU-bound,
                // while 12 ms gives 0.6 and CPU-bound only when no frame limit was found. The
                // percent in the evidence is clamped to 100.
                double frameMs = 1000.0 / avg;
                double ratio = gpuMs / frameMs;
                var cardEvidence = frameEvidence
                    .Append(("gpuBusyPercent", Math.Round(Math.Min(ratio, 1.0) * 100)))
                    .ToArray();

                if (ratio >= GpuBoundShare)
                {
                    findings.Add(Finding(
                        CheckupFindingKind.GpuBound,
                        CheckupLane.InGameSettings,
                        HardwareClass.Gpu,
                        cardEvidence));
                }
                else if (ratio <= CpuBoundShare && limitFps is null)
                {
                    findings.Add(Finding(
                        CheckupFindingKind.CpuBound,
                        CheckupLane.Tweaks,
                        HardwareClass.Cpu,
                        cardEvidence));
                }
            }

            // With avg 100 and low 55, 55 < 60, so stutter is added, using the frame evidence
            // without the GPU percent.
            if (low < avg * StutterRatio)
            {
                findings.Add(Finding(
                    CheckupFindingKind.Stutter,
                    CheckupLane.Tweaks,
                    upgrade: null,
                    frameEvidence.ToArray()));
            }

            // With a 60 Hz display, a 75 Hz max and avg 90, 90 >= 78, so the monitor is flagged as
            // the cap.
            if (profile.DisplayHz > 0
                && profile.DisplayMaxHz < HighRefreshHz
                && avg >= profile.DisplayHz * DisplayCappedRatio)
            {
                findings.Add(Finding(
                    CheckupFindingKind.DisplayCapped,
                    CheckupLane.Hardware,
                    HardwareClass.Monitor,
                    ("avgFps", Math.Round(avg)),
                    ("displayHz", profile.DisplayHz)));
            }
        }

        // The drive type is matched case-insensitively; any other value, null included, adds no
        // finding.
        if (string.Equals(profile.DriveType, "HDD", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(Finding(
                CheckupFindingKind.SystemDriveHdd,
                CheckupLane.Hardware,
                HardwareClass.Ssd));
        }

        // The two RAM findings are exclusive: a known size of 8 GB or less is low RAM, and more
        // than 8 GB on one stick is single-stick. For example, 16 GB on one stick gives
        // SingleStickRam.
        if (profile.RamGb is > 0 and var ram && ram <= LowRamGb)
        {
            findings.Add(Finding(
                CheckupFindingKind.LowRam,
                CheckupLane.Hardware,
                HardwareClass.Ram,
                ("ramGb", profile.RamGb)));
        }
        else if (profile.RamSticks == 1 && profile.RamGb > LowRamGb)
        {
            findings.Add(Finding(
                CheckupFindingKind.SingleStickRam,
                CheckupLane.Hardware,
                HardwareClass.Ram,
                ("ramGb", profile.RamGb),
                ("ramSticks", 1)));
        }

        return new BottleneckAnalysis(findings, measured, goalMet, limitFps, limitIsUserCap);
    }

    /// <summary>
    /// Evidence keys are compared ordinally; ToDictionary throws on a duplicate key, and the calls
    /// above pass distinct keys.
    /// </summary>
    private static CheckupFinding Finding(
        CheckupFindingKind kind,
        CheckupLane lane,
        HardwareClass? upgrade,
        params (string Key, double Value)[] evidence)
    {
        return new CheckupFinding(
            kind,
            lane,
            upgrade,
            evidence.ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal));
    }
}
