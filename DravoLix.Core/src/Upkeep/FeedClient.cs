using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Download + cache for the upkeep feed: fetch the mirror, and when that fails fall back to the
/// last good copy on disk, so a user with no network still sees the feed as of the last
/// successful pull.
/// </summary>
public sealed class FeedClient
{
    /// <summary>The published mirror of the feed.</summary>
    public const string FeedUrl = "https://updates.example/suite/feed.json";

    /// <summary>Timeout for the feed download.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    private readonly IHttpTransport _http;
    private readonly ILog _log;
    private readonly string _cachePath;

    public FeedClient(IHttpTransport http, IAppPaths paths, ILog log)
    {
        // A null transport falls back to the shared HttpClient transport.
        _http = http ?? HttpClientTransport.Shared;
        _log = log;
        _cachePath = Path.Combine(paths.DataDirectory, "upkeep", "feed.json");
    }

    /// <summary>
    /// The feed, or — on any fetch or parse problem — the last good cached copy (possibly null).
    /// </summary>
    public async Task<FeedFetchResult> GetAsync(CancellationToken ct)
    {
        string body;
        try
        {
            // Linked to the caller's token so that either the caller's cancellation or the timeout
            // aborts the fetch; both end up in the catch below as "offline".
            using var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            fetchCts.CancelAfter(FetchTimeout);
            var resp = await _http.GetAsync(FeedUrl, fetchCts.Token).ConfigureAwait(false);
            // An empty 2xx body counts as offline, so it never reaches the parser and never
            // overwrites the cache.
            if (!resp.IsSuccess || string.IsNullOrWhiteSpace(resp.Body))
            {
                _log.Line($"[upkeep] feed fetch failed: HTTP {resp.StatusCode}");
                return new FeedFetchResult("offline", LoadCache());
            }
            body = resp.Body;
        }
        catch (Exception ex)
        {
            _log.Line($"[upkeep] feed fetch failed: {ex.GetType().Name}");
            return new FeedFetchResult("offline", LoadCache());
        }

        // A fresh body that won't parse is a problem, not an excuse to lose the cached copy.
        var outcome = FeedParser.TryParse(body, out var feed);
        // The cache is written only after a successful parse, so a rejected body never replaces
        // the last good copy.
        if (outcome != "ok" || feed == null)
        {
            _log.Line($"[upkeep] feed rejected: {outcome}");
            return new FeedFetchResult(
                outcome == "bad_version" ? "bad_version" : "error",
                LoadCache());
        }

        SaveCache(body);
        _log.Line($"[upkeep] feed ok: {feed.Items.Count} items");
        return new FeedFetchResult("ok", feed);
    }

    private FeedDocument LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return null;
            // The cache is parsed again on load, so if a later client raises SupportedVersion, an
            // older cached copy yields null instead of stale data.
            return FeedParser.TryParse(File.ReadAllText(_cachePath), out var d) == "ok" ? d : null;
        }
        catch (Exception ex)
        {
            _log.Line($"[upkeep] feed cache unreadable: {ex.GetType().Name}");
            return null;
        }
    }

    private void SaveCache(string body)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // Writing to a temp file and then moving it means a crash mid-write leaves the
            // previous cache intact.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, body);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed cache write is logged and ignored; the fresh feed is still returned as
            // "ok".
            _log.Line($"[upkeep] feed cache write failed: {ex.GetType().Name}");
        }
    }
}
