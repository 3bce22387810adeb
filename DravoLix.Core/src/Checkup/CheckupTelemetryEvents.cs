/*
 * Gives string constants for each checkup stage and reduces a relative change to one of five range
 * labels, or "none" when absent.
 */
namespace DravoLix.Core.Checkup;

/// <summary>Event names and bucketing helpers for the checkup funnel.</summary>
public static class CheckupTelemetryEvents
{
    public const string Started = "advisor_checkup_started";
    public const string Baseline = "advisor_checkup_baseline";
    public const string Report = "advisor_checkup_report";
    public const string PlanCta = "advisor_checkup_plan_cta";
    public const string Applied = "advisor_checkup_applied";
    public const string Result = "advisor_checkup_result";
    public const string HardwareShown = "advisor_checkup_hardware_shown";
    public const string Shared = "advisor_checkup_shared";
    public const string ShareDeleted = "advisor_checkup_share_deleted";
    public const string ShareImage = "advisor_checkup_share_image";

    /// <summary>
    /// The input is a fraction: -0.05 gives "-10..-3" and 0.2 gives "&gt;10". At the edges, exactly
    /// -0.10 lands in "-10..-3", exactly -0.03 in "-3..3", and exactly 0.10 in "3..10".
    /// </summary>
    public static string ChangeBucket(double? relativeChange)
    {
        if (relativeChange is not { } c)
        {
            return "none";
        }

        return c switch
        {
            < -0.10 => "<-10",
            < -0.03 => "-10..-3",
            <= 0.03 => "-3..3",
            <= 0.10 => "3..10",
            _ => ">10",
        };
    }
}
