/*
 * Defines status values for advisor chat and report sharing, and a client contract that shares a
 * report and deletes a shared report by id and delete token.
 */
namespace DravoLix.Core.Checkup;

public enum AdvisorChatStatus
{
    Success = 0,
    QuotaReached = 1,
    Unavailable = 2,
}

public enum ReportShareStatus
{
    Shared = 0,
    QuotaReached = 1,
    Unavailable = 2,
}

public interface IReportShareClient
{
    Task<ReportShareOutcome> ShareAsync(ReportShareRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, string deleteToken, CancellationToken ct = default);
}
