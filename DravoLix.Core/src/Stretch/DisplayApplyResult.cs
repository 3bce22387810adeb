namespace DravoLix.Core.Stretch;

/// <summary>
/// Outcome of trying to apply a planned stretch mode to the display, so the caller can tell the user when
/// the driver/OS refused/fell back.
/// </summary>
public sealed record DisplayApplyResult(bool Success, string Message, Support.DisplayChangeOutcome Outcome)
{
    /// <summary>
    /// Outcome is carried on both success and failure, so a fallback can be reported even when
    /// applying succeeded.
    /// </summary>
    public static DisplayApplyResult Ok(string msg, Support.DisplayChangeOutcome outcome) => new(true, msg, outcome);
    public static DisplayApplyResult Fail(string msg, Support.DisplayChangeOutcome outcome) => new(false, msg, outcome);
}
