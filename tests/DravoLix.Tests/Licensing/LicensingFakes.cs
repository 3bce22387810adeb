/*
 * Supplies the licensing tests' outside world: an HTTP transport answering from a URL table, a
 * telemetry sink that keeps events as text, a clock the tests move by hand, and a base class that
 * puts the real JSON settings store in a temporary folder per test.
 */
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Tests.Licensing;

/// <summary>Answers for the outside servers, by URL; a URL without an answer is unreachable.</summary>
internal sealed class FakeHttpTransport : IHttpTransport
{
    private readonly Dictionary<string, HttpTransportResponse> _answers = new();

    public List<string> Calls { get; } = new();

    /// <summary>
    /// Only 2xx codes count as success, so status 0 or 4xx come back as failures carrying the given
    /// body.
    /// </summary>
    public void Answer(string url, int status, string body)
        => _answers[url] = new HttpTransportResponse { IsSuccess = status is >= 200 and < 300, StatusCode = status, Body = body };

    public Task<HttpTransportResponse> PostJsonAsync(string url, string json, CancellationToken ct)
    {
        // Every request is logged, answered or not, so tests can count calls per URL.
        Calls.Add(url);
        return Task.FromResult(_answers.TryGetValue(url, out var answer) ? answer : HttpTransportResponse.Failure(0));
    }

    /// <summary>
    /// GET requests share the POST table, with an empty body.
    /// </summary>
    public Task<HttpTransportResponse> GetAsync(string url, CancellationToken ct) => PostJsonAsync(url, string.Empty, ct);
}

internal sealed class FakeTelemetry : ITelemetryService
{
    public List<string> Events { get; } = new();

    public string AnonId => "test-install";

    /// <summary>
    /// Properties are joined as text, so an anonymous object appears as "{ reason = ... }".
    /// </summary>
    public void Track(string eventName, object? properties = null) => Events.Add(eventName + " " + properties);
}

/// <summary>A wall clock that can be set back, and a monotonic clock that only moves with <see cref="Advance"/>.</summary>
internal sealed class FakeClock(DateTimeOffset start) : TimeProvider
{
    private DateTimeOffset _now = start;
    private long _stamp;

    public override DateTimeOffset GetUtcNow() => _now;

    public override long GetTimestamp() => _stamp;

    /// <summary>
    /// With frequency equal to ticks per second, timestamp differences convert back to the same
    /// TimeSpan that Advance added.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public void Advance(TimeSpan by)
    {
        _now += by;
        // Advance moves both clocks together, while SetWallClock moves only the wall clock and
        // leaves the timestamp alone.
        _stamp += by.Ticks;
    }

    public void SetWallClock(DateTimeOffset to) => _now = to;
}

/// <summary>A temporary data folder with the real settings store; <see cref="Restart"/> reopens it from disk.</summary>
public abstract class LicensingTestBase : IDisposable
{
    protected static readonly DateTimeOffset Start = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
    protected const string ActivateUrl = "https://license-api.example/license/activate";
    protected const string Accepted = """{"activated":true,"instance_id":"inst-1","plan":"lifetime"}""";

    /// <summary>
    /// Each test instance gets its own folder, so stored licences never leak between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-licensing-").FullName;

    internal FakeHttpTransport Http { get; } = new();
    internal FakeTelemetry Telemetry { get; } = new();

    /// <summary>
    /// Every call opens a new store on the same file, so it sees whatever earlier stores wrote.
    /// </summary>
    protected ISettingsStore Restart() => new JsonSettingsStore(Path.Combine(_dir, "settings.json"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
