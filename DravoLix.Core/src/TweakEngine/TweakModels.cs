using System;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// The state a check found for a tweak, with a summary and when it was checked.
/// </summary>
public sealed record TweakDetectionResult(TweakState State, string Summary, DateTimeOffset DetectedAtUtc);

/// <summary>
/// Before/after data for one measurable quantity a tweak affects (e.g. power draw in watts,
/// working set in MB).
/// </summary>
public sealed record TweakImpact(
    string Metric,
    double? BeforeValue,
    double? AfterValue,
    string Unit,
    string? Summary = null);
