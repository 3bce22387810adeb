using DravoLix.Core.Efficacy;

namespace DravoLix.Core.Jobs;

/// <summary>
/// A job's before/after measurement: the baseline step calls <see cref="StartAsync"/>, the
/// follow-up step <see cref="FinishAsync"/>, and the verdict comes from
/// <see cref="EfficacyPolicy"/>. One instance serves one run of a plan.
/// </summary>
public sealed class JobMeasurement
{
    private readonly IEfficacyMetricSource _source;
    private readonly EfficacyRunOptions _options = EfficacyRunOptions.Default;
    private EfficacySampleSet _before = EfficacySampleSet.Empty;

    public JobMeasurement(IEfficacyMetricSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>Whether the metric can be measured right now.</summary>
    public bool IsAvailable => _source.IsAvailable;

    /// <summary>Why not, when <see cref="IsAvailable"/> is false.</summary>
    public string? UnavailableReason => _source.UnavailableReason;

    /// <summary>Starts the source and takes the baseline readings.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        await _source.StartAsync(ct).ConfigureAwait(false);
        _before = await CollectAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the follow-up readings, stops the source and judges the change. The result is also
    /// stored as <see cref="JobContext.Measurement"/>.
    /// </summary>
    /// <param name="kind">The job measured, which names the result ("job.stutter").</param>
    /// <param name="context">The run's context.</param>
    /// <param name="ct">Cancels the sampling.</param>
    /// <param name="getContamination">What the source itself saw go wrong, read once sampling is over.</param>
    public async Task<EfficacyResult> FinishAsync(
        JobKind kind,
        JobContext context,
        CancellationToken ct,
        Func<RunContamination>? getContamination = null)
    {
        EfficacySampleSet after;
        try
        {
            after = await CollectAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Stopped even when sampling is cancelled or throws.
            await _source.StopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // The gap between the halves is the user's own time (applying fixes, starting the game
        // again), not measurement delay, so it is not judged; noise and what the source saw are.
        var noise = RunContamination.Evaluate(null, null, TimeSpan.Zero, _before, after, _options);
        var reported = getContamination?.Invoke() ?? RunContamination.Clean;
        var contamination = RunContamination.From(reported.Reasons.Concat(noise.Reasons).ToList());

        var result = EfficacyPolicy.Evaluate(
            "job." + JobTelemetryNames.ForKind(kind),
            _source.Descriptor,
            EfficacyDesign.Sequential,
            _before,
            after,
            pairedDifferences: null,
            contamination,
            _options,
            explanationOverride: null,
            completedAtUtc: DateTimeOffset.UtcNow);
        context.Measurement = result;
        return result;
    }

    private async Task<EfficacySampleSet> CollectAsync(CancellationToken ct)
    {
        // As many readings a side as a verdict needs: for the frame-time source that is one
        // capture of twelve windows, about a minute of play.
        var samples = new List<EfficacySample>();
        for (int i = 0; i < Math.Max(1, _options.MinimumSamplesPerSide); i++)
        {
            ct.ThrowIfCancellationRequested();
            samples.Add(await _source.SampleAsync(ct).ConfigureAwait(false));
        }

        return EfficacySampleSet.FromSamples(samples);
    }
}
