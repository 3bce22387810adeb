namespace DravoLix.Core.Efficacy;

/// <summary>Names a measured quantity and which way is better.</summary>
/// <param name="Id">Stable id, e.g. "frame-time-p99-ms".</param>
/// <param name="MetricName">Plain-language name shown with the numbers.</param>
/// <param name="Unit">Unit of the samples, e.g. "ms".</param>
/// <param name="LowerIsBetter">True when a smaller value is the improvement (frame time, latency).</param>
public sealed record EfficacyMetricDescriptor(string Id, string MetricName, string Unit, bool LowerIsBetter);
