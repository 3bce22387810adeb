/*
 * Turns a CheckupReport into the Advisor chat request body, preferring the after-change analysis
 * and capture whenever an after-analysis exists. Build wraps BuildReport's DTO with the license
 * key, instance id, anon id, schema version and chat messages. BuildReport flattens the profile,
 * capture, findings, result and ranks into strings and rounded numbers.
 */
using DravoLix.Core.Measurement;

namespace DravoLix.Core.Checkup;

// Builds the Worker request body from an in-memory CheckupReport. Floats the
// Worker declares as integers are rounded here, before serialization.
public static class AdvisorChatRequestBuilder
{
    public const int CurrentSchemaVersion = 1;

    public static AdvisorChatRequest Build(
        CheckupReport report,
        IReadOnlyList<ChatMessage> messages,
        string anonId,
        string licenseKey,
        string instanceId) =>
        new(licenseKey, instanceId, anonId, CurrentSchemaVersion, BuildReport(report), messages);

    public static ChatReportDto BuildReport(CheckupReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // After-verified wins.
        var analysis = report.AfterAnalysis ?? report.Analysis;
        // The capture must match the chosen analysis: After goes with AfterAnalysis, otherwise
        // Baseline.
        var capture = report.AfterAnalysis is not null ? report.After : report.Baseline;
        var profile = report.Profile;

        // Percent of each frame the GPU is busy, capped at 100. For example, 12 ms busy at 60 fps
        // (a 16.67 ms frame) gives 0.72, which becomes 72. It is null when there is no busy time
        // or when fps is zero or less.
        var gpuBusy = capture?.AverageGpuBusyMs is { } busyMs && capture.AverageFps > 0
            ? Math.Round(Math.Min(busyMs / (1000.0 / capture.AverageFps), 1.0) * 100.0)
            : (double?)null;

        var chatProfile = new ChatReportProfileDto(
            profile.Os, profile.CpuModel, profile.CpuCores, profile.CpuThreads,
            profile.GpuModel, profile.GpuVramGb, profile.RamGb, profile.RamSticks,
            profile.RamSpeedMts, profile.DisplayHz, profile.DisplayMaxHz, profile.DriveType);

        // Only an available capture yields baseline numbers; otherwise the DTO carries null.
        var baseline = capture is { IsAvailable: true }
            ? new ChatReportBaselineDto(
                Math.Round(capture.AverageFps),
                Math.Round(capture.OnePercentLowFps),
                gpuBusy,
                capture.FpsPerSecond)
            : null;

        var findings = analysis.Findings.Select(f => new ChatReportFindingDto(
            f.Kind.ToString(), f.Lane.ToString(), f.Upgrade?.ToString(), f.Evidence)).ToList();

        var result = report.Result is { } outcome
            ? new ChatReportResultDto(
                outcome.Verdict.ToString(),
                outcome.BeforeOnePercentLowFps,
                outcome.AfterOnePercentLowFps)
            : null;

        // BeforeRank is sent only when an after-analysis exists. LimitIsCap is null whenever
        // LimitFps is null, so the flag never appears without a limit.
        return new ChatReportDto(
            GoalFps: report.GoalFps,
            Measured: analysis.Measured,
            GoalMet: analysis.GoalMet,
            Game: report.BaselineGameId ?? report.GameId,
            Stage: report.Stage.ToString(),
            Profile: chatProfile,
            Baseline: baseline,
            Findings: findings,
            Plan: report.PlanTweakIds,
            Result: result,
            Rank: CheckupRanker.Current(report)?.Tier,
            Score: CheckupRanker.Current(report)?.Score,
            BeforeRank: report.AfterAnalysis is not null
                ? CheckupRanker.Before(report)?.Tier : null,
            CapFps: report.CapFps,
            LimitFps: analysis.LimitFps is { } lim ? (int)Math.Round(lim) : null,
            LimitIsCap: analysis.LimitFps is not null ? analysis.LimitIsUserCap : null);
    }
}
