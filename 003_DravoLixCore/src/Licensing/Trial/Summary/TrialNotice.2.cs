namespace DravoLix.Core.Licensing.Trial.Summary;

/// <summary>
/// The notices that can be shown during a trial, None meaning no notice.
/// </summary>
public enum TrialNotice
{
    None,
    Start,
    Day5,
    Summary,
}
