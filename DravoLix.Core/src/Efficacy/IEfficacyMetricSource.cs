namespace DravoLix.Core.Efficacy;

/// <summary>A metric that can be sampled repeatedly before and after a change.</summary>
public interface IEfficacyMetricSource
{
    /// <summary>What the samples measure.</summary>
    EfficacyMetricDescriptor Descriptor { get; }

    /// <summary>Whether the metric can be sampled right now.</summary>
    bool IsAvailable { get; }

    /// <summary>Why not, when <see cref="IsAvailable"/> is false.</summary>
    string? UnavailableReason { get; }

    /// <summary>Prepares a run; clears what an earlier run left.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Takes one sample.</summary>
    Task<EfficacySample> SampleAsync(CancellationToken ct = default);

    /// <summary>Ends the run.</summary>
    Task StopAsync(CancellationToken ct = default);
}

/// <summary>A metric source that notices, itself, when the run stopped being a fair comparison.</summary>
public interface IContaminationAwareMetricSource : IEfficacyMetricSource
{
    /// <summary>What the source saw go wrong since <see cref="IEfficacyMetricSource.StartAsync"/>.</summary>
    RunContamination Contamination { get; }
}
