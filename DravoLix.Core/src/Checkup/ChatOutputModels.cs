/*
 * Immutable records that System.Text.Json turns into a chat report, with each property's JSON name
 * set by its attribute rather than its C# name. ChatReportDto is the root and nests a profile, an
 * optional baseline, a list of findings, plan strings and an optional result.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Checkup;

/// <summary>
/// The last six parameters default to null, so callers can leave them out when they don't apply.
/// </summary>
public sealed record ChatReportDto(
    [property: JsonPropertyName("goalFps")] int GoalFps,
    [property: JsonPropertyName("measured")] bool Measured,
    [property: JsonPropertyName("goalMet")] bool GoalMet,
    [property: JsonPropertyName("game")] string? Game,
    [property: JsonPropertyName("stage")] string? Stage,
    [property: JsonPropertyName("profile")] ChatReportProfileDto Profile,
    [property: JsonPropertyName("baseline")] ChatReportBaselineDto? Baseline,
    [property: JsonPropertyName("findings")] IReadOnlyList<ChatReportFindingDto> Findings,
    [property: JsonPropertyName("plan")] IReadOnlyList<string> Plan,
    [property: JsonPropertyName("result")] ChatReportResultDto? Result,
    [property: JsonPropertyName("rank")] int? Rank = null,
    [property: JsonPropertyName("score")] int? Score = null,
    [property: JsonPropertyName("beforeRank")] int? BeforeRank = null,
    [property: JsonPropertyName("capFps")] int? CapFps = null,
    [property: JsonPropertyName("limitFps")] int? LimitFps = null,
    [property: JsonPropertyName("limitIsCap")] bool? LimitIsCap = null);

/// <summary>
/// GpuBusyPercent has no default and must always be passed, even as null, while FpsPerSecond may be
/// omitted.
/// </summary>
public sealed record ChatReportBaselineDto(
    [property: JsonPropertyName("avgFps")] double AvgFps,
    [property: JsonPropertyName("onePercentLowFps")] double OnePercentLowFps,
    [property: JsonPropertyName("gpuBusyPercent")] double? GpuBusyPercent,
    [property: JsonPropertyName("fpsPerSecond")] IReadOnlyList<double>? FpsPerSecond = null);

/// <summary>
/// Evidence is written as a JSON object whose keys are the dictionary's string keys and whose
/// values are numbers.
/// </summary>
public sealed record ChatReportFindingDto(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("lane")] string Lane,
    [property: JsonPropertyName("upgrade")] string? Upgrade,
    [property: JsonPropertyName("evidence")] IReadOnlyDictionary<string, double> Evidence);

/// <summary>
/// Either one-percent-low value may be null, so the verdict can be present without before or after
/// numbers.
/// </summary>
public sealed record ChatReportResultDto(
    [property: JsonPropertyName("verdict")] string Verdict,
    [property: JsonPropertyName("beforeOnePercentLowFps")] double? BeforeOnePercentLowFps,
    [property: JsonPropertyName("afterOnePercentLowFps")] double? AfterOnePercentLowFps);
