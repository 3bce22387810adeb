namespace DravoLix.Core.Jobs;

/// <summary>
/// One "Fix something" job: a plain-language goal that builds a fresh plan of steps for each run
/// and knows how to put back whatever that run changed.
/// </summary>
public interface IJob
{
    /// <summary>Which job this is; <see cref="JobRunner"/> finds a job for a request by it.</summary>
    JobKind Kind { get; }

    /// <summary>Plain-language title, as the picker and the runner show it.</summary>
    string Title { get; }

    /// <summary>One line saying what the job does.</summary>
    string Summary { get; }

    /// <summary>
    /// Builds the steps for one run. Step instances may keep state between passes of the same
    /// run (a step that answered <see cref="JobStepStatus.NeedsUser"/> is run again when the
    /// user has answered), so every run gets its own plan.
    /// </summary>
    IReadOnlyList<IJobStep> BuildPlan(JobContext context);

    /// <summary>
    /// Reverts what the run recorded in <paramref name="context"/> (applied transactions, a
    /// created resolution, the timer). The runner calls it when a step fails or the run is
    /// cancelled, and when the user asks to undo a finished run.
    /// </summary>
    Task<JobOutcome> UndoAsync(JobContext context, CancellationToken ct);
}

/// <summary>One step of a job's plan.</summary>
public interface IJobStep
{
    /// <summary>Stable id, e.g. "lag.timer".</summary>
    string Id { get; }

    /// <summary>Plain-language title shown in the runner's step list.</summary>
    string Title { get; }

    /// <summary>Whether the step writes something that needs administrator rights.</summary>
    bool RequiresElevation { get; }

    /// <summary>
    /// Runs the step against the run's shared <paramref name="context"/>. A
    /// <see cref="JobStepStatus.NeedsUser"/> result pauses the run until the user answers
    /// through <see cref="JobContext.Values"/>; the step is then run again.
    /// </summary>
    Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct);
}
