/*
 * Sends JSON POST and plain GET requests through one HttpClient per instance, stamped with a
 * User-Agent carrying the resolved app version, and turns every outcome into an
 * HttpTransportResponse instead of throwing. Both request methods read the body through
 * ReadBodySafeAsync, so a body that cannot be read keeps the real status code with an empty body.
 * Any failure while sending, including cancellation, becomes Failure(0).
 */
using System.Net.Http;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// Production transport: one shared <see cref="HttpClient"/>, which is what the
/// framework recommends (a client per call exhausts sockets).
/// </summary>
internal sealed class HttpClientTransport : IHttpTransport
{
    /// <summary>
    /// Callers share this instance, so the whole process reuses a single client.
    /// </summary>
    public static readonly HttpClientTransport Shared = new HttpClientTransport();

    private readonly HttpClient _client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        // Set once at creation, so every request from this client carries the same User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DravoLix/" + AppVersion.Resolve());
        return client;
    }

    public async Task<HttpTransportResponse> PostJsonAsync(string url, string json, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The using disposes the response only after ReadBodySafeAsync has finished with its
            // content.
            using var response = await _client.PostAsync(url, content, ct).ConfigureAwait(false);
            var body = await ReadBodySafeAsync(response, ct).ConfigureAwait(false);
            return new HttpTransportResponse
            {
                IsSuccess = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Body = body
            };
        }
        catch
        {
            // Status 0 means no HTTP response was obtained, which keeps it apart from any real
            // code.
            return HttpTransportResponse.Failure(0);
        }
    }

    public async Task<HttpTransportResponse> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var response = await _client.GetAsync(url, ct).ConfigureAwait(false);
            var body = await ReadBodySafeAsync(response, ct).ConfigureAwait(false);
            return new HttpTransportResponse
            {
                IsSuccess = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Body = body
            };
        }
        catch
        {
            return HttpTransportResponse.Failure(0);
        }
    }

    // An unreadable body (broken stream, oversized response) degrades to an empty body
    // rather than turning an otherwise readable status code into a connection-class failure.
    private static async Task<string> ReadBodySafeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A readable status with an unreadable body still counts as success when the status
            // was 2xx.
            return string.Empty;
        }
    }
}
