namespace DravoLix.Core.Jobs;

/// <summary>How bad the driver (DPC) latency looked over a probe.</summary>
public enum DpcProbeVerdict
{
    /// <summary>No unusual spikes.</summary>
    Good,

    /// <summary>Spikes high enough to cause stutter.</summary>
    High,

    /// <summary>Nothing could be measured.</summary>
    Unavailable,
}

/// <summary>Samples driver latency for a while and judges it.</summary>
public interface IDpcLatencyProbe
{
    /// <summary>Samples for <paramref name="duration"/> and returns the verdict with the worst gap seen.</summary>
    Task<DpcProbeResult> SampleAsync(TimeSpan duration, CancellationToken ct = default);
}
