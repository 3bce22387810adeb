/*
 * Uploads a checkup report to a remote share endpoint and deletes shares by id and delete token.
 * Each call is one JSON POST, limited to 15 seconds through a token linked to the caller's. Apart
 * from a null request, which throws before the try, every failure becomes Unavailable or false.
 * ShareAsync logs these failures, except a quota refusal, when a log was supplied.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Checkup;

/// <summary>The private Lorlatra report endpoints.</summary>
public sealed class ReportShareClient(IHttpTransport? http = null, ILog? log = null) : IReportShareClient
{
    /// <summary>Calls must respond quickly; a hung upload must not hold the user at the end of the checkup.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private const string ApiBase = "https://api.reports.example";
    private const string SiteReportPrefix = "https://reports.example/r/?id=";

    /// <summary>
    /// Without an injected transport, the shared HttpClientTransport instance is used.
    /// </summary>
    private readonly IHttpTransport _http = http ?? HttpClientTransport.Shared;
    private readonly ILog? _log = log;

    public async Task<ReportShareOutcome> ShareAsync(ReportShareRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            // The linked source cancels on either the caller's token or the timeout. The resulting
            // exception is caught below and reported as Unavailable.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            var result = await _http.PostJsonAsync(
                ApiBase + "/report/share",
                JsonSerializer.Serialize(request),
                cts.Token).ConfigureAwait(false);

            // A 429 is checked before the 201 test so that it maps to Quota rather than
            // Unavailable, and it is not logged.
            if (result.StatusCode == 429)
            {
                return ReportShareOutcome.Quota;
            }
            // Only 201 with a nonblank body counts as success, so even a 200 is treated as
            // Unavailable.
            if (result.StatusCode != 201 || string.IsNullOrWhiteSpace(result.Body))
            {
                _log?.Line($"Report share: unavailable (status={result.StatusCode})");
                return ReportShareOutcome.Unavailable;
            }
            // This call passes no options, so fields map through the JsonPropertyName attributes
            // on the response record.
            var parsed = JsonSerializer.Deserialize<ReportShareResponse>(result.Body);
            // The URL must equal SiteReportPrefix followed by Id exactly, compared
            // case-sensitively, so a response pointing anywhere else is refused.
            if (parsed is null
                || string.IsNullOrWhiteSpace(parsed.DeleteToken)
                || !string.Equals(parsed.Url, SiteReportPrefix + parsed.Id, StringComparison.Ordinal))
            {
                _log?.Line("Report share: malformed or off-site response");
                return ReportShareOutcome.Unavailable;
            }
            return new ReportShareOutcome(ReportShareStatus.Shared, parsed);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            _log?.Line("Report share: call threw (" + ex.GetType().Name + ")");
            return ReportShareOutcome.Unavailable;
        }
    }

    public async Task<bool> DeleteAsync(string id, string deleteToken, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            var result = await _http.PostJsonAsync(
                ApiBase + "/report/delete",
                JsonSerializer.Serialize(new ReportDeleteRequest(id, deleteToken)),
                cts.Token).ConfigureAwait(false);
            // Only 204 counts as deleted. Other statuses return false without logging.
            return result.StatusCode == 204;
        }
        catch (Exception ex)
        {
            _log?.Line("Report share: delete threw (" + ex.GetType().Name + ")");
            return false;
        }
    }
}
