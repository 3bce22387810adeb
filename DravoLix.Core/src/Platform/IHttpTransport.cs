namespace DravoLix.Core.Platform;

/// <summary>
/// The one way Core talks HTTP, so tests can answer for the servers. Never throws: a request
/// that got no HTTP answer comes back with status 0.
/// </summary>
public interface IHttpTransport
{
    Task<HttpTransportResponse> PostJsonAsync(string url, string json, CancellationToken ct);

    Task<HttpTransportResponse> GetAsync(string url, CancellationToken ct);
}

/// <summary>What a server answered: its status code and body.</summary>
public sealed class HttpTransportResponse
{
    public bool IsSuccess { get; init; }

    /// <summary>The HTTP status code, or 0 when no response arrived at all.</summary>
    public int StatusCode { get; init; }

    public string Body { get; init; } = string.Empty;

    public static HttpTransportResponse Failure(int statusCode) => new() { IsSuccess = false, StatusCode = statusCode };
}
