/*
 * Holds trial setting key strings and trial telemetry event names as constants.
 */
namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// Every key except EverPaid starts with the trial. prefix; EverPaid uses the license. prefix
/// instead.
/// </summary>
public static class TrialKeys
{
    public const string Id = "trial.id";
    public const string Arm = "trial.arm";
    public const string Cohort = "trial.cohort";
    public const string StartedUtc = "trial.startedUtc";
    public const string EndsUtc = "trial.endsUtc";
    public const string HighWaterUtc = "trial.highWaterUtc";
    public const string LastCheckUtc = "trial.lastCheckUtc";
    public const string NoticeShown = "trial.noticeShown";
    public const string SummaryShown = "trial.summaryShown";
    public const string FreeProfile = "trial.freeProfile";
    public const string SkewSeconds = "trial.skewSeconds";
    public const string EndedFlag = "trial.ended";
    public const string EverPaid = "license.everPaid";
}

/// <summary>
/// Each event name begins with license_trial_ and marks one trial step: started, notice shown,
/// summary shown or ended.
/// </summary>
public static class TrialTelemetryEvents
{
    public const string Started = "license_trial_started";
    public const string NoticeShown = "license_trial_notice_shown";
    public const string SummaryShown = "license_trial_summary_shown";
    public const string Ended = "license_trial_ended";
}
