/*
 * Sends an advisor chat request as JSON over an injectable HTTP transport and turns every result,
 * including exceptions, into an AdvisorChatOutcome. The request is serialized and posted with a
 * 30-second limit linked to the caller's token. A 429 maps to a quota outcome, and any other
 * non-200 status or blank body maps to unavailable. A 200 body is parsed, and missing lists in it
 * are filled with empty ones.
 */
using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Checkup;

public interface IAdvisorChatClient
{
    Task<AdvisorChatOutcome> SendAsync(AdvisorChatRequest request, CancellationToken ct = default);
}

public sealed class AdvisorChatClient : IAdvisorChatClient
{
    private const string ChatUrl = "https://advisor-api.example/advisor/chat";
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly IHttpTransport _http;
    private readonly ILog? _log;

    /// <summary>
    /// With no transport given, the shared HttpClientTransport instance is used; the log is
    /// optional, and each logging call is skipped when it is null.
    /// </summary>
    public AdvisorChatClient(IHttpTransport? http = null, ILog? log = null)
    {
        _http = http ?? HttpClientTransport.Shared;
        _log = log;
    }

    public async Task<AdvisorChatOutcome> SendAsync(AdvisorChatRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // The linked source cancels when either the caller's token fires or 30 seconds pass;
            // the resulting cancellation exception is caught below and reported as unavailable
            // rather than rethrown.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);

            HttpTransportResponse response = await _http
                .PostJsonAsync(ChatUrl, JsonSerializer.Serialize(request), cts.Token)
                .ConfigureAwait(false);

            if (response.StatusCode == 429)
            {
                return AdvisorChatOutcome.Quota;
            }

            if (response.StatusCode != 200 || string.IsNullOrWhiteSpace(response.Body))
            {
                _log?.Line($"Advisor chat: unavailable (status={response.StatusCode})");
                return AdvisorChatOutcome.Unavailable;
            }

            AdvisorChatResponse? parsed = JsonSerializer.Deserialize<AdvisorChatResponse>(response.Body);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Reply))
            {
                _log?.Line("Advisor chat: malformed 200");
                return AdvisorChatOutcome.Unavailable;
            }

            // Null card lists, per-card link lists, actions and followups are replaced with empty
            // ones, so callers can enumerate them without null checks.
            parsed = parsed with
            {
                Cards = (parsed.Cards ?? Array.Empty<ChatCard>())
                    .Select(c => c with { Links = c.Links ?? Array.Empty<ChatLink>() })
                    .ToList(),
                Actions = parsed.Actions ?? Array.Empty<string>(),
                Followups = parsed.Followups ?? Array.Empty<string>(),
            };

            return new AdvisorChatOutcome(AdvisorChatStatus.Success, parsed);
        }
        catch (Exception ex)
        {
            _log?.Line($"Advisor chat: call threw ({ex.GetType().Name})");
            return AdvisorChatOutcome.Unavailable;
        }
    }
}
