namespace DravoLix.Core.Jobs;

/// <summary>Where a step stands in a run.</summary>
public enum JobStepStatus
{
    /// <summary>Not run yet.</summary>
    Pending,

    /// <summary>Running now.</summary>
    Running,

    /// <summary>Done.</summary>
    Succeeded,

    /// <summary>Had nothing to do, or could not do it without harm; the run goes on.</summary>
    Skipped,

    /// <summary>Waiting for the user's answer; the run pauses and the step runs again afterwards.</summary>
    NeedsUser,

    /// <summary>Failed; the run stops and is undone.</summary>
    Failed,

    /// <summary>Stopped by the user; the run stops and is undone.</summary>
    Cancelled,
}

/// <summary>What one pass of a step produced.</summary>
/// <param name="Status">How the step ended.</param>
/// <param name="Message">A plain-language line for the step list.</param>
/// <param name="FailureCode">A short machine code for a failure (telemetry), e.g. "tweaks_apply".</param>
public sealed record JobStepResult(JobStepStatus Status, string Message, string? FailureCode = null);

/// <summary>A step as the runner reports it.</summary>
/// <param name="Step">The step.</param>
/// <param name="Index">Zero-based position in the plan.</param>
/// <param name="Status">Where it stands.</param>
/// <param name="Message">Its latest message, if any.</param>
public sealed record JobStepView(IJobStep Step, int Index, JobStepStatus Status, string? Message);
