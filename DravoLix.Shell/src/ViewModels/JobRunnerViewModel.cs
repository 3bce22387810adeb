using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Jobs;

namespace DravoLix.Shell.ViewModels;

/// <summary>Plain-language, no-technical-needed words for a job's overall outcome.</summary>
public static class JobOutcomeText
{
    /// <summary>The finish screen's big line — the part a non-technical user reads first.</summary>
    public static string Headline(JobOutcome outcome) => outcome switch
    {
        // success
        JobOutcome.Succeeded => "Done.",
        JobOutcome.SucceededNoMeasure => "Applied — but we couldn't measure a difference.",
        JobOutcome.SucceededNotMeasured => "Applied. Not measured.",
        // nothing to do
        JobOutcome.NotApplicable => "Nothing to change.",
        // undo
        JobOutcome.RolledBack => "Undone.",
        // failure
        JobOutcome.Failed => "This didn't work, and nothing was changed.",
        JobOutcome.Cancelled => "Cancelled.",
        // crash help's "here's where to go look"
        JobOutcome.Findings => "We found likely causes.",
        JobOutcome.Progress => "Almost there — sign out or restart to finish.",
        _ => string.Empty,
    };

    /// <summary>
    /// The second line under <see cref="Headline"/>.
    /// </summary>
    /// <remarks>
    /// Every outcome has some sentence here. For the outcomes that take it, a job's own
    /// <c>detail</c> is shown instead, and the generic message is only the fallback when
    /// the job returned no detail of its own.
    /// </remarks>
    public static string Body(JobOutcome outcome, string? detail = null) => outcome switch
    {
        // success
        JobOutcome.Succeeded => detail ?? "Job completed.",
        JobOutcome.SucceededNoMeasure =>
            "That's an honest result: your PC may already have been fine here. "
            + "You can undo these changes.",
        JobOutcome.SucceededNotMeasured => detail ?? "Changes were applied, but not measured.",
        // nothing to do
        JobOutcome.NotApplicable => detail ?? "Everything this job checks is already set correctly.",
        // undo
        JobOutcome.RolledBack => "Your settings are back to how they were.",
        // failure
        JobOutcome.Failed => detail ?? "Nothing was changed.",
        JobOutcome.Cancelled => "Nothing was changed.",
        // crash help's "here's where to go look"
        JobOutcome.Findings => detail ?? "These are clues from Windows' own logs, not certainty.",
        JobOutcome.Progress =>
            detail ?? "Windows needs a sign-out or restart to finish this change. Run the job again afterwards.",
        _ => string.Empty,
    };

    /// <summary>
    /// Whether the finish screen offers to undo the job for this outcome.
    /// </summary>
    public static bool OffersUndo(JobOutcome outcome) => outcome
        is JobOutcome.Succeeded
        or JobOutcome.SucceededNoMeasure
        or JobOutcome.SucceededNotMeasured
        or JobOutcome.Progress; // needs the same offer: sign out, then come back and undo
}

/// <summary>
/// One row in the runner's step list.
/// </summary>
public sealed partial class JobStepRowViewModel : ObservableObject
{
    /// <summary>
    /// StatusLabel is computed from Status, so it has to be re-announced whenever Status changes or
    /// the label would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private JobStepStatus _status;

    [ObservableProperty]
    private string? _message;

    public JobStepRowViewModel(JobStepView view)
    {
        Id = view.Step.Id;
        Title = view.Step.Title;
        // Index is zero-based and the list shows one-based numbers, so index 0 displays as step 1.
        Number = view.Index + 1;
        // Backing fields are set directly, so building a row raises no change notifications.
        _status = view.Status;
        _message = view.Message;
    }

    /// <summary>
    /// Id and Title are copied from the step once and never change for this row.
    /// </summary>
    public string Id { get; }

    public string Title { get; }

    public int Number { get; }

    /// <summary>
    /// Whether this row is the last in the list, so the view draws no connector
    /// after the final step.
    /// </summary>
    public bool IsLast { get; init; }

    /// <summary>Short plain-language label for the step's status.</summary>
    public string StatusLabel => Status switch
    {
        JobStepStatus.Pending => "Up next",
        JobStepStatus.Running => "Working…",
        JobStepStatus.Succeeded => "Done",
        JobStepStatus.Skipped => "Skipped",
        JobStepStatus.Cancelled => "Stopped",
        JobStepStatus.Failed => "Needs you",
        _ => string.Empty,
    };

    /// <summary>
    /// Only status and message follow updates; Id, Title, Number and IsLast keep the values the row
    /// was built with.
    /// </summary>
    public void Apply(JobStepView view)
    {
        Status = view.Status;
        Message = view.Message;
    }
}

/// <summary>
/// One tweak the stutter check found a likely cause for — a selectable row in the
/// runner's short "here's what we'd change" list, ticked by the user before anything
/// is applied.
/// </summary>
public sealed partial class StutterFindingViewModel : ObservableObject
{
    public required string TweakId { get; init; }

    public required string Label { get; init; }

    /// <summary>Whether this tweak offers a change on this machine right now.</summary>
    public required bool CanApply { get; init; }

    public required bool NeedsElevation { get; init; }

    /// <summary>
    /// Starts unticked, so every fix the user wants has to be selected explicitly.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// One likely cause in the crash reader's short list. <paramref name="GuideUrl"/> is
/// empty when there is no guide to offer; the page hides the button in that case.
/// </summary>
public sealed record CrashFindingViewModel(string Code, string Message, string GuideUrl)
{
    /// <summary>Whether this finding has a vendor guide worth offering (per <see cref="GuideUrl"/>).</summary>
    public bool HasGuide => !string.IsNullOrEmpty(GuideUrl);
}
