namespace DravoLix.Core.Jobs;

/// <summary>
/// How a run of a job ended, as the finish screen words it. Several jobs name the same ending
/// differently; those names share a value.
/// </summary>
public enum JobOutcome
{
    /// <summary>The job did its work (and, when measured, the measurement showed a real change).</summary>
    Succeeded,

    /// <summary>Applied and measured, but no difference could be shown.</summary>
    SucceededNoMeasure,

    /// <summary>Applied, but the run could not be measured.</summary>
    SucceededNotMeasured,

    /// <summary>Nothing needed changing.</summary>
    NotApplicable,

    /// <summary>Everything the run changed was put back.</summary>
    RolledBack,

    /// <summary>A step failed; what the run had changed was put back.</summary>
    Failed,

    /// <summary>The run was stopped; what it had changed was put back.</summary>
    Cancelled,

    /// <summary>A read-only job found likely causes.</summary>
    Findings,

    /// <summary>Windows needs a sign-out or restart to finish the change.</summary>
    Progress,

    /// <summary>An undo could put back only part of what the run changed.</summary>
    Partial,

    /// <summary>A read-only check found nothing wrong.</summary>
    AllGood = NotApplicable,

    /// <summary>The input-lag job's name for <see cref="RolledBack"/>.</summary>
    Reverted = RolledBack,

    /// <summary>The stretch job's name for <see cref="RolledBack"/>.</summary>
    Undone = RolledBack,

    /// <summary>The stutter job's name for <see cref="RolledBack"/>.</summary>
    FixedVerifiedUndone = RolledBack,

    /// <summary>The stutter job's name for <see cref="Partial"/>.</summary>
    FixedUndoFailed = Partial,

    /// <summary>The stretch job's name for <see cref="Progress"/>.</summary>
    NeedsRestart = Progress,
}
