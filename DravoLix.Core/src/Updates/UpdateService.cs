using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Updates;

/// <summary>The suite's release check: which version runs, and what the update manifest offers.</summary>
public interface IUpdateService
{
    /// <summary>The running build's version.</summary>
    string CurrentVersion { get; }

    /// <summary>Reads the update manifest. Never throws for a network or manifest problem: those come
    /// back as <see cref="UpdateStatus.Failed"/>.</summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default);
}

/// <summary>
/// Reads the published update manifest (<c>{"version", "url", "sha256", "notes"}</c>) over
/// <see cref="IHttpTransport"/> and compares its version with the running one. It only reports;
/// <see cref="UpdateManifestRules"/> decides whether anything it names may be downloaded.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>The published update manifest.</summary>
    public const string ManifestUrl = "https://updates.example/suite/latest.json";

    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);

    private readonly IHttpTransport _http;
    private readonly ILog? _log;

    public UpdateService(IHttpTransport? http = null, ILog? log = null, string? currentVersion = null)
    {
        _http = http ?? HttpClientTransport.Shared;
        _log = log;
        CurrentVersion = currentVersion ?? AppVersion.Resolve();
    }

    public string CurrentVersion { get; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        HttpTransportResponse response;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CheckTimeout);
            response = await _http.GetAsync(ManifestUrl, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryLog($"[update] check failed: {ex.GetType().Name}");
            return Failed();
        }

        if (!response.IsSuccess || string.IsNullOrWhiteSpace(response.Body))
        {
            TryLog($"[update] check failed: HTTP {response.StatusCode}");
            return Failed();
        }

        try
        {
            using var doc = JsonDocument.Parse(response.Body);
            var root = doc.RootElement;
            var version = Str(root, "version");
            if (root.ValueKind != JsonValueKind.Object || SemVerComparer.Compare(version, "0") is null)
            {
                TryLog("[update] manifest has no readable version");
                return Failed();
            }

            var status = SemVerComparer.IsNewer(version, CurrentVersion) ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate;
            return new UpdateCheckResult(status, version!, Str(root, "url") ?? string.Empty,
                Str(root, "notes") ?? string.Empty, Str(root, "sha256") ?? string.Empty);
        }
        catch (JsonException)
        {
            TryLog("[update] manifest is not JSON");
            return Failed();
        }
    }

    private static UpdateCheckResult Failed() => new(UpdateStatus.Failed, string.Empty, string.Empty, string.Empty);

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()?.Trim()
            : null;

    private void TryLog(string message)
    {
        try { _log?.Line(message); } catch { }
    }
}
