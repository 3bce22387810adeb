using DravoLix.Core.Efficacy;

namespace DravoLix.Core.Checkup;

/// <summary>Outcome of a checkup: the efficacy verdict plus both before/after measurements.</summary>
public sealed record CheckupResult(
    EfficacyVerdict Verdict,
    double? BeforeOnePercentLowFps,
    double? AfterOnePercentLowFps,
    double? RelativeChange,
    string Explanation);
