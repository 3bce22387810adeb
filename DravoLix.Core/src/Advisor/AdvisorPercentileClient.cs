/*
 * Sends one score to the advisor service and turns the answer into a percentile readout. The score
 * and its band are serialized to JSON and posted through the injected transport, under a token
 * that ends on the caller's cancellation or the request timeout. A successful answer must pass a
 * range check before it becomes a result. Every other path logs one line and returns Hidden, and
 * that includes the caller's own cancellation, which is caught like any other exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DravoLix.Core.Advisor.Scoring;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Advisor;

/// <summary>
/// POSTs the score to <c>POST /advisor/percentile</c> and reads <c>{ percentile, sampleSize }</c>.
/// Any non-200 status, empty or malformed body, percentile outside 0–100, transport failure or
/// timeout gives <see cref="AdvisorPercentileResult.Hidden"/>.
/// </summary>
public sealed class AdvisorPercentileClient : IAdvisorPercentileClient
{
	private const string PercentileUrl = "https://advisor-api.example/advisor/percentile";
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

	private readonly IHttpTransport _http;
	private readonly ILog? _log;

	public AdvisorPercentileClient(IHttpTransport? http = null, ILog? log = null)
	{
		// Without an injected transport, the shared HTTP transport is used.
		_http = http ?? HttpClientTransport.Shared;
		_log = log;
	}

	public async Task<AdvisorPercentileResult> GetPercentileAsync(ScoreResult score, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(score);

		try
		{
			// Linking to the caller's token lets either that token or the timeout end the request;
			// both cancellations land in the catch below.
			using var backstop = CancellationTokenSource.CreateLinkedTokenSource(ct);
			backstop.CancelAfter(RequestTimeout);

			// The band is sent as its enum name, such as "Good", not its number.
			var body = JsonSerializer.Serialize(new PercentileRequest(score.Score, score.Band.ToString()));
			var resp = await _http.PostJsonAsync(PercentileUrl, body, backstop.Token).ConfigureAwait(false);
			if (resp.StatusCode != 200 || string.IsNullOrWhiteSpace(resp.Body))
			{
				_log?.Line($"Advisor: percentile unavailable (status={resp.StatusCode})");
				return AdvisorPercentileResult.Hidden;
			}

			var data = JsonSerializer.Deserialize<PercentileResponse>(resp.Body);
			// A missing "percentile" deserializes to null and a missing "sampleSize" to 0, and
			// both fail this pattern; so does {"percentile":101,"sampleSize":40}.
			if (data is not { Percentile: >= 0 and <= 100, SampleSize: > 0 })
			{
				_log?.Line("Advisor: percentile 200 response was malformed");
				return AdvisorPercentileResult.Hidden;
			}

			return new AdvisorPercentileResult(data.Percentile, data.SampleSize);
		}
		catch (Exception ex)
		{
			// Only the exception's type name is logged, not its message.
			_log?.Line($"Advisor: percentile call threw ({ex.GetType().Name})");
			return AdvisorPercentileResult.Hidden;
		}
	}

	private sealed record PercentileRequest(
		[property: JsonPropertyName("score")] int Score,
		[property: JsonPropertyName("band")] string Band);

	private sealed record PercentileResponse(
		[property: JsonPropertyName("percentile")] int? Percentile,
		[property: JsonPropertyName("sampleSize")] int SampleSize);
}
