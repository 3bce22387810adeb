using DravoLix.Core.Efficacy;

namespace DravoLix.Core.Jobs;

/// <summary>The input-latency metric the input-lag job measures before and after.</summary>
public interface IInputLagMetricSource : IEfficacyMetricSource
{
}

/// <summary>Makes the frame-time metric source for one game's process.</summary>
public interface IFrameTimeMetricSourceFactory
{
    /// <summary>Whether frame times can be captured on this machine at all.</summary>
    bool IsAvailable { get; }

    /// <summary>A source that measures <paramref name="processName"/>'s frame times.</summary>
    IContaminationAwareMetricSource Create(string processName);
}
