namespace DravoLix.Core.Jobs;

/// <summary>A single DPC-latency probe reading.</summary>
/// <param name="Verdict">How bad the worst observed DPC gap was.</param>
/// <param name="WorstMicroseconds">The worst single DPC-to-DPC gap observed, in microseconds.</param>
public sealed record DpcProbeResult(DpcProbeVerdict Verdict, double WorstMicroseconds);
