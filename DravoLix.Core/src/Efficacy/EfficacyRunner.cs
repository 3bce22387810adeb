using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Efficacy;

/// <summary>
/// Runs one <see cref="IApplicableTweak"/> through a measurement design and
/// returns an <see cref="EfficacyResult"/> that is only as strong as the
/// evidence behind it.
///
/// <para>
/// The interleaved design leaves the tweak in the state it was found once all
/// blocks have completed, and the metric source is always stopped, even when
/// the measurement is cancelled or throws.
/// </para>
/// </summary>
public sealed class EfficacyRunner
{
    private readonly IEfficacyMetricSource _source;
    private readonly IRunEnvironmentProbe _environment;
    private readonly TimeProvider _time;

    /// <summary>
    /// Only the source is required. Without a probe, NullRunEnvironmentProbe.Instance is used, and
    /// without a TimeProvider the system clock is used; that clock also stamps every result.
    /// </summary>
    public EfficacyRunner(
        IEfficacyMetricSource source,
        IRunEnvironmentProbe? environment = null,
        TimeProvider? time = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _environment = environment ?? NullRunEnvironmentProbe.Instance;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Measures a single tweak. The caller supplies an <see cref="IApplicableTweak"/>
    /// rather than ad hoc before/after function pairs, so the runner cannot drift into the concrete
    /// checkbox model.
    /// </summary>
    public async Task<EfficacyResult> RunAsync(
        IApplicableTweak tweak,
        EfficacyRunOptions? options = null,
        EfficacyDesign design = EfficacyDesign.Sequential,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        var opts = options ?? EfficacyRunOptions.Default;
        var metric = _source.Descriptor;

        if (!_source.IsAvailable)
        {
            // The source itself has no numeric sample to offer - refuse before
            // applying anything, so there is no window in which the machine has
            // been changed but nothing could be measured.
            return EfficacyPolicy.Evaluate(
                tweak.Id,
                metric,
                design,
                EfficacySampleSet.Empty,
                EfficacySampleSet.Empty,
                pairedDifferences: null,
                RunContamination.Clean,
                opts,
                _source.UnavailableReason ?? "This metric cannot be measured on this machine.",
                _time.GetUtcNow());
        }

        try
        {
            // Starting inside the try means StopAsync runs even if StartAsync throws or is
            // cancelled, and a cancelled start becomes a Cancelled refusal. Exceptions other than
            // cancellation propagate once the source has been stopped.
            await _source.StartAsync(ct).ConfigureAwait(false);
            return design == EfficacyDesign.InterleavedPaired
                ? await RunInterleavedAsync(tweak, metric, opts, ct).ConfigureAwait(false)
                : await RunSequentialAsync(tweak, metric, opts, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including one raised by the tweak or the
            // source. The refusal carries empty sample sets and drops whatever was collected.
            return Refuse(tweak.Id, metric, design,
                EfficacyInconclusiveReason.Cancelled,
                "No result - the measurement was cancelled before both halves were collected.");
        }
        finally
        {
            // Stop the source no matter what happened above - CancellationToken.None
            // on purpose: a cancelled caller token must not skip stopping it.
            await _source.StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<EfficacyResult> RunSequentialAsync(
        IApplicableTweak tweak,
        EfficacyMetricDescriptor metric,
        EfficacyRunOptions options,
        CancellationToken ct)
    {
        var environmentBefore = _environment.Capture();

        var before = await CollectAsync(options.TargetSamplesPerSide, ct).ConfigureAwait(false);
        // Taken after the last baseline sample returns, so the gap measured from here includes the
        // time ApplyAsync took.
        var lastBeforeSample = _time.GetUtcNow();

        var applyResult = await tweak.ApplyAsync(ct).ConfigureAwait(false);
        if (!applyResult.Success)
        {
            // Nothing was applied, so there is nothing to revert and the
            // pre-sample is still a valid measurement of the unchanged machine.
            // But the verdict is about the *applied* state, which never happened
            // - so this is a refusal, not a comparison to a baseline that predates
            // the ability to make the change.
            return Refuse(tweak.Id, metric, EfficacyDesign.Sequential,
                EfficacyInconclusiveReason.ApplyFailed,
                "No result - the tweak could not be applied, so there was nothing to measure the effect of. " + applyResult.Detail,
                before);
        }

        // Same count as the baseline, so both sides aim for TargetSamplesPerSide.
        // The gap is taken at the first post-apply sample, before the rest are collected.
        ct.ThrowIfCancellationRequested();
        var firstAfter = await _source.SampleAsync(ct).ConfigureAwait(false);
        var firstPostApplyGap = FirstSampleGap(lastBeforeSample);
        var after = await CollectAsync(options.TargetSamplesPerSide, ct, firstAfter).ConfigureAwait(false);

        var environmentAfter = _environment.Capture();

        var contamination = RunContamination.Evaluate(
            environmentBefore, environmentAfter, firstPostApplyGap, before, after, options);

        return EfficacyPolicy.Evaluate(
            tweak.Id, metric, EfficacyDesign.Sequential,
            before, after,
            pairedDifferences: null,
            contamination, options,
            explanationOverride: null,
            completedAtUtc: _time.GetUtcNow());
    }

    private async Task<EfficacyResult> RunInterleavedAsync(
        IApplicableTweak tweak,
        EfficacyMetricDescriptor metric,
        EfficacyRunOptions options,
        CancellationToken ct)
    {
        var environmentBefore = _environment.Capture();

        // Whether the tweak is currently applied decides what every "on" block should
        // re-apply and whether the final restore re-applies - never assume it starts
        // clear: a tweak that is already applied would otherwise "measure" as a
        // ~zero change and be discarded as proven-no-effect wrongly.
        var detection = await tweak.DetectAsync(ct).ConfigureAwait(false);
        // Only an Applied detection counts; any other state is treated as clear, and the run then
        // ends reverted.
        var startedApplied = detection.State == TweakState.Applied;

        var offSamples = new List<EfficacySample>();
        var onSamples = new List<EfficacySample>();
        var differences = new List<double>();
        var maxApplyGap = TimeSpan.Zero;

        // At least two blocks run, even when PairedBlockCount is 0 or 1.
        for (var block = 0; block < Math.Max(2, options.PairedBlockCount); block++)
        {
            ct.ThrowIfCancellationRequested();

            // Unambiguous OFF first, regardless of the starting state -
            // a block does not depend on whether something else left it applied.
            var offApply = await tweak.RevertAsync(ct).ConfigureAwait(false);
            if (!offApply.Success)
            {
                // Samples are kept only from blocks that completed both halves, so a failure in
                // the first block refuses with empty sets.
                return Refuse(tweak.Id, metric, EfficacyDesign.InterleavedPaired,
                    EfficacyInconclusiveReason.ApplyFailed,
                    "No result - the tweak could not be reverted between blocks, so the off and on halves are not comparable. " + offApply.Detail,
                    EfficacySampleSet.FromSamples(offSamples), EfficacySampleSet.FromSamples(onSamples));
            }

            var off = await _source.SampleAsync(ct).ConfigureAwait(false);
            var offAt = _time.GetUtcNow();

            var onApply = await tweak.ApplyAsync(ct).ConfigureAwait(false);
            if (!onApply.Success)
            {
                return Refuse(tweak.Id, metric, EfficacyDesign.InterleavedPaired,
                    EfficacyInconclusiveReason.ApplyFailed,
                    "No result - the tweak could not be applied, so there was nothing to measure the effect of. " + onApply.Detail,
                    EfficacySampleSet.FromSamples(offSamples), EfficacySampleSet.FromSamples(onSamples));
            }

            var on = await _source.SampleAsync(ct).ConfigureAwait(false);
            // Spans the apply call and one on sample. The largest gap across all blocks is what
            // the contamination check sees.
            maxApplyGap = Max(maxApplyGap, FirstSampleGap(offAt));

            // Both lists grow together only after both halves succeed, so index i is block i on
            // each side. Differences skip blocks where either sample is invalid, so there can be
            // fewer of them than samples.
            offSamples.Add(off);
            onSamples.Add(on);
            if (off.IsValid && on.IsValid)
            {
                differences.Add(on.Value - off.Value);
            }
        }

        // Leave the tweak in the state it was found, whatever that was.
        if (startedApplied)
        {
            // Every block ends applied, so a tweak found applied is applied again here, and one
            // found clear is reverted below.
            await tweak.ApplyAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await tweak.RevertAsync(ct).ConfigureAwait(false);
        }

        var before = EfficacySampleSet.FromSamples(offSamples);
        var after = EfficacySampleSet.FromSamples(onSamples);

        // Captured after the restore, so the environment comparison covers the whole run, final
        // restore included.
        var environmentAfter = _environment.Capture();
        var contamination = RunContamination.Evaluate(
            environmentBefore, environmentAfter, maxApplyGap, before, after, options);

        return EfficacyPolicy.Evaluate(
            tweak.Id, metric, EfficacyDesign.InterleavedPaired,
            before, after,
            differences,
            contamination, options,
            explanationOverride: null,
            completedAtUtc: _time.GetUtcNow());
    }

    private async Task<EfficacySampleSet> CollectAsync(int targetSamples, CancellationToken ct, EfficacySample? first = null)
    {
        // At least one sample is always taken, even for a zero or negative target. A sample the
        // caller already took counts toward the target.
        var samples = new List<EfficacySample>(Math.Max(1, targetSamples));
        if (first is not null) samples.Add(first);
        for (var i = samples.Count; i < Math.Max(1, targetSamples); i++)
        {
            ct.ThrowIfCancellationRequested();
            samples.Add(await _source.SampleAsync(ct).ConfigureAwait(false));
        }

        return EfficacySampleSet.FromSamples(samples);
    }

    private TimeSpan FirstSampleGap(DateTimeOffset lastBeforeSample)
    {
        var gap = _time.GetUtcNow() - lastBeforeSample;
        // Wall-clock time can move backwards when the system clock is adjusted, so a negative gap
        // is clamped to zero.
        return gap < TimeSpan.Zero ? TimeSpan.Zero : gap;
    }

    /// <summary>
    /// Every refusal made here is Inconclusive with Clean contamination and is stamped at the
    /// moment of refusal.
    /// </summary>
    private EfficacyResult Refuse(
        string tweakId,
        EfficacyMetricDescriptor metric,
        EfficacyDesign design,
        EfficacyInconclusiveReason reason,
        string explanation,
        EfficacySampleSet? before = null,
        EfficacySampleSet? after = null)
        => EfficacyResult.Refused(
            tweakId,
            metric,
            EfficacyVerdict.Inconclusive,
            reason,
            design,
            before ?? EfficacySampleSet.Empty,
            after ?? EfficacySampleSet.Empty,
            RunContamination.Clean,
            explanation,
            _time.GetUtcNow());

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
