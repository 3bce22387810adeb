using DravoLix.Core.Efficacy;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Jobs;

/// <summary>
/// Runs one job at a time: builds the plan <see cref="IJob.BuildPlan"/> gives for the request,
/// runs its steps in order and reports each step through <see cref="StepChanged"/>.
/// </summary>
/// <remarks>
/// <para>
/// A step that answers <see cref="JobStepStatus.NeedsUser"/> pauses the run; once the user has
/// answered, <see cref="ContinueAsync"/> puts the answers into <see cref="JobContext.Values"/>
/// and runs that same step again, then the rest.
/// </para>
/// <para>
/// A failed, throwing or cancelled step stops the run and the runner calls
/// <see cref="IJob.UndoAsync"/>, so what the earlier steps changed is put back; the run then
/// ends <see cref="JobOutcome.Failed"/> or <see cref="JobOutcome.Cancelled"/>, or with the undo's
/// own outcome when the undo could not put everything back.
/// </para>
/// </remarks>
public sealed class JobRunner
{
    private readonly IReadOnlyList<IJob> _jobs;
    private readonly ITelemetryService _telemetry;
    private IReadOnlyList<IJobStep> _plan = Array.Empty<IJobStep>();
    private JobStepView[] _steps = Array.Empty<JobStepView>();
    private int _next;

    public JobRunner(IEnumerable<IJob> jobs, ITelemetryService telemetry)
    {
        _jobs = jobs.ToList();
        _telemetry = telemetry;
    }

    /// <summary>Raised for every change of a step: each step as Pending when the plan is built, then as it runs.</summary>
    public event Action<JobStepView>? StepChanged;

    /// <summary>The job of the current (or last) run.</summary>
    public IJob? Job { get; private set; }

    /// <summary>The context of the current (or last) run.</summary>
    public JobContext? Context { get; private set; }

    /// <summary>The steps of the current run as last reported.</summary>
    public IReadOnlyList<JobStepView> Steps => _steps;

    /// <summary>True while the run is paused on a step that needs the user.</summary>
    public bool IsWaitingForUser { get; private set; }

    /// <summary>How the current run ended; null while it is still going or paused.</summary>
    public JobOutcome? Outcome { get; private set; }

    /// <summary>The registered job for a kind, or null when that kind is not a job (the tune-up, the checkup).</summary>
    public IJob? Find(JobKind kind) => _jobs.FirstOrDefault(j => j.Kind == kind);

    /// <summary>
    /// Starts a new run for <paramref name="request"/>, with <paramref name="values"/> already
    /// answered (a resumed run), and runs until it ends or needs the user.
    /// </summary>
    /// <returns>The outcome, or null when the run is waiting for the user.</returns>
    public Task<JobOutcome?> StartAsync(
        JobRequest request,
        IReadOnlyDictionary<string, string>? values = null,
        CancellationToken ct = default)
    {
        var job = Find(request.Kind)
            ?? throw new ArgumentException($"No job runs for {request.Kind}.", nameof(request));
        var game = request.GameId is null ? null : KnownGames.FindById(request.GameId);

        Job = job;
        Context = new JobContext(game);
        Merge(values);
        Outcome = null;
        IsWaitingForUser = false;
        _plan = job.BuildPlan(Context);
        _steps = _plan.Select((step, index) => new JobStepView(step, index, JobStepStatus.Pending, null)).ToArray();
        _next = 0;
        _telemetry.Track("job_started", new { kind = JobTelemetryNames.ForKind(job.Kind), source = request.Source.ToString() });
        foreach (var view in _steps)
        {
            StepChanged?.Invoke(view);
        }

        return RunAsync(ct);
    }

    /// <summary>
    /// Continues a run paused on a step that needs the user, with the user's answers.
    /// </summary>
    /// <returns>The outcome, or null when the run is waiting for the user again.</returns>
    public Task<JobOutcome?> ContinueAsync(IReadOnlyDictionary<string, string>? values, CancellationToken ct = default)
    {
        if (!IsWaitingForUser)
        {
            throw new InvalidOperationException("No job is waiting for an answer.");
        }

        Merge(values);
        IsWaitingForUser = false;
        return RunAsync(ct);
    }

    /// <summary>Undoes the current run through its job's <see cref="IJob.UndoAsync"/>.</summary>
    public async Task<JobOutcome> UndoAsync(CancellationToken ct = default)
    {
        if (Job is null || Context is null)
        {
            throw new InvalidOperationException("No job has run.");
        }

        var outcome = await Job.UndoAsync(Context, ct).ConfigureAwait(true);
        IsWaitingForUser = false;
        Outcome = outcome;
        _telemetry.Track("job_undone", new { kind = JobTelemetryNames.ForKind(Job.Kind), outcome = outcome.ToString() });
        return outcome;
    }

    private void Merge(IReadOnlyDictionary<string, string>? values)
    {
        if (values is null)
        {
            return;
        }

        foreach (var (key, value) in values)
        {
            Context!.Values[key] = value;
        }
    }

    private async Task<JobOutcome?> RunAsync(CancellationToken ct)
    {
        var context = Context!;
        for (; _next < _plan.Count; _next++)
        {
            var step = _plan[_next];
            Report(JobStepStatus.Running, _steps[_next].Message);

            JobStepResult result;
            try
            {
                ct.ThrowIfCancellationRequested();
                // Back on the caller's context after each step, so every report reaches the UI
                // on its own thread.
                result = await step.RunAsync(context, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                result = new JobStepResult(JobStepStatus.Cancelled, "Stopped.");
            }
            catch (Exception ex)
            {
                result = new JobStepResult(JobStepStatus.Failed, "Something went wrong in this step.", ex.GetType().Name);
            }

            Report(result.Status, result.Message);
            switch (result.Status)
            {
                case JobStepStatus.NeedsUser:
                    IsWaitingForUser = true;
                    return null;
                case JobStepStatus.Failed:
                    return await StopAsync(JobOutcome.Failed, step, result).ConfigureAwait(true);
                case JobStepStatus.Cancelled:
                    return await StopAsync(JobOutcome.Cancelled, step, result).ConfigureAwait(true);
            }
        }

        return Finish(Conclude(context), failedStep: null, failureCode: null);
    }

    /// <summary>A step failed or was cancelled: undo what the run changed, then end it.</summary>
    private async Task<JobOutcome?> StopAsync(JobOutcome stopped, IJobStep step, JobStepResult result)
    {
        // The undo runs to the end even when the run itself was cancelled.
        var undone = await Job!.UndoAsync(Context!, CancellationToken.None).ConfigureAwait(true);
        return Finish(undone == JobOutcome.RolledBack ? stopped : undone, step.Id, result.FailureCode);
    }

    /// <summary>
    /// The outcome of a run whose steps all ended: a step's own override first, then nothing done
    /// (every step skipped), then what the measurement showed.
    /// </summary>
    private JobOutcome Conclude(JobContext context)
    {
        if (context.OutcomeOverride is { } decided)
        {
            return decided;
        }

        if (_steps.All(s => s.Status == JobStepStatus.Skipped))
        {
            return JobOutcome.NotApplicable;
        }

        return context.Measurement?.Verdict switch
        {
            null or EfficacyVerdict.Improvement or EfficacyVerdict.Regression => JobOutcome.Succeeded,
            EfficacyVerdict.Neutral => JobOutcome.SucceededNoMeasure,
            _ => JobOutcome.SucceededNotMeasured,
        };
    }

    private JobOutcome Finish(JobOutcome outcome, string? failedStep, string? failureCode)
    {
        Outcome = outcome;
        _telemetry.Track("job_finished", new
        {
            kind = JobTelemetryNames.ForKind(Job!.Kind),
            outcome = outcome.ToString(),
            step = failedStep ?? "none",
            code = failureCode ?? "none",
        });
        return outcome;
    }

    private void Report(JobStepStatus status, string? message)
    {
        var view = _steps[_next] with { Status = status, Message = message };
        _steps[_next] = view;
        StepChanged?.Invoke(view);
    }
}
