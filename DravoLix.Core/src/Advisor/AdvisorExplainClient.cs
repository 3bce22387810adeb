using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Advisor;

/// <summary>
/// Portal-advisor explainer client (read-only explainer, portal-advisor spec §7) — POSTs the
/// redacted finding set to <c>POST /advisor/explain</c> and parses the
/// <see cref="AdvisorExplainResponse"/> from the JSON body. Any non-200 status, empty body,
/// malformed body, transport failure or timeout yields <see cref="AdvisorExplainStatus.Unavailable"/>
/// — the client never throws (beyond argument validation).
/// </summary>
/// <remarks>
/// <para>
/// The client stays a pure fetch: no persistence or caching here; the UI wires against
/// <see cref="IAdvisorExplainClient"/> and owns any caching.
/// </para>
/// <para>
/// Gateway hardening: explicit <see cref="CancellationTokenSource.CancelAfter(TimeSpan)"/> backstop on the request.
/// </para>
/// </remarks>
public sealed class AdvisorExplainClient : IAdvisorExplainClient
{
	// Request `{ findings[], client }` → `{ headline, verdict, findings[{id, sentence}],
	// closer, model, configVersion }`.
	private const string ApiBase = "https://advisor-api.example";
	private const string ExplainUrl = ApiBase + "/advisor/explain";
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

	private readonly IHttpTransport _http;
	private readonly ILog? _log;

	/// <summary>
	/// Builds a client. <paramref name="http"/> defaults to the shared process-wide transport
	/// (per-test injectable transport). <paramref name="log"/> is optional.
	/// </summary>
	public AdvisorExplainClient(IHttpTransport? http = null, ILog? log = null)
	{
		// With no transport injected, the process-wide shared transport is used.
		_http = http ?? HttpClientTransport.Shared;
		_log = log;
	}

	/// <summary>
	/// POST the request; never throws. The 200 body is parsed as the
	/// <see cref="AdvisorExplainResponse"/>. Any non-200, empty body, transport failure,
	/// timeout, or a body without headline/model → <see cref="AdvisorExplainStatus.Unavailable"/>
	/// with a logged reason.
	/// </summary>
	public async Task<AdvisorExplainOutcome> ExplainAsync(
		AdvisorExplainRequest request,
		CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		try
		{
			// Serializing inside the try means a serialization failure also becomes Unavailable.
			var body = JsonSerializer.Serialize(request);

			// This fires on caller cancellation or after 30 seconds, whichever comes first. Both
			// land in the catch, so caller cancellation is reported as Unavailable rather than
			// thrown.
			using var backstop = CancellationTokenSource.CreateLinkedTokenSource(ct);
			backstop.CancelAfter(RequestTimeout);

			var resp = await _http.PostJsonAsync(ExplainUrl, body, backstop.Token)
				.ConfigureAwait(false);

			// Any status other than 200, other 2xx codes included, counts as unavailable.
			if (resp.StatusCode != 200 || string.IsNullOrWhiteSpace(resp.Body))
			{
				_log?.Line($"Advisor: explain unavailable (status={resp.StatusCode})");
				return AdvisorExplainOutcome.Unavailable;
			}

			// A JSON body of null deserializes to null and is caught by the check below. A
			// non-JSON body throws into the catch.
			var data = JsonSerializer.Deserialize<AdvisorExplainResponse>(resp.Body);

			// Headline and model are the required fields. Verdict, closer and findings may be
			// missing and are defaulted below.
			if (data is null ||
			    string.IsNullOrWhiteSpace(data.Headline) ||
			    string.IsNullOrWhiteSpace(data.Model))
			{
				_log?.Line("Advisor: explain 200 response was malformed");
				return AdvisorExplainOutcome.Unavailable;
			}

			// Normalize nullable add-on arrays to empty so callers render nothing on
			// a missing key rather than crashing on a null reference enumeration.
			data = data with
			{
				Findings = data.Findings ?? Array.Empty<AdvisorExplainFindingResponse>(),
				Closer = data.Closer ?? string.Empty,
				Verdict = data.Verdict ?? string.Empty,
			};

			return AdvisorExplainOutcome.Succeeded(data);
		}
		catch (Exception ex)
		{
			// Network / parse / timeout throw must be swallowed into Unavailable so the scan
			// always yields deterministic + template per spec §7 (a dead endpoint)
			// rather than surfacing as a scan failure.
			_log?.Line($"Advisor: explain call threw ({ex.GetType().Name})");
			// Only the exception type is logged, not its message.
			return AdvisorExplainOutcome.Unavailable;
		}
	}
}
