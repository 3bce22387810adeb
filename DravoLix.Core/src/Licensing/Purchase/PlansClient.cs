/*
 * Fetches the plans document from a fixed vendor URL under an 8-second cap, falling back to the
 * last cached body and then to no document. Network and cache bodies both pass through Parse, so a
 * cached copy gets the same checks as a fresh one. Only a body that parsed is written to the
 * cache.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Purchase;

public sealed class PlansClient
{
    public const string CacheKey = "purchase.plansCache";
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private const string AllowedBuyPrefix = "https://vendor.example/";

    /// <summary>
    /// Plan ids are 1 to 24 lowercase letters, digits or hyphens. Prices allow up to five integer
    /// digits and one or two decimals, so "12.5" passes and "12.500" fails. Currency must be three
    /// capital letters.
    /// </summary>
    private static readonly Regex PlanIdRe = new("^[a-z0-9-]{1,24}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PriceRe = new(@"^[0-9]{1,5}(\.[0-9]{1,2})?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CurrencyRe = new("^[A-Z]{3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IHttpTransport _http;
    /// <summary>
    /// May be null, in which case nothing is cached and the cache step finds nothing.
    /// </summary>
    private readonly ISettingsStore? _cache;

    public PlansClient(IHttpTransport? http = null, ISettingsStore? settings = null)
    {
        _http = http ?? HttpClientTransport.Shared;
        _cache = settings;
    }

    public async Task<PlansLoadResult> LoadAsync(CancellationToken ct = default)
    {
        // 1) Network, 8s hard cap.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout cancels only the linked token, so the filter below rethrows just the
            // caller's cancellation; a timeout falls through to the cache.
            cts.CancelAfter(RequestTimeout);
            var resp = await _http.GetAsync("https://vendor.example/dravolix/plans.json", cts.Token).ConfigureAwait(false);
            if (resp.IsSuccess)
            {
                var doc = Parse(resp.Body);
                if (doc is not null)
                {
                    // A failed cache write is ignored so a good network result is still returned.
                    try { _cache?.SetString(CacheKey, resp.Body); } catch { }
                    return new PlansLoadResult(doc, PlansSource.Network);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* timeout or network failure → fall through to cache */ }

        // 2) Last successfully fetched copy (cached-marker).
        try
        {
            var cached = _cache?.GetString(CacheKey);
            if (cached is not null)
            {
                var doc = Parse(cached);
                if (doc is not null) return new PlansLoadResult(doc, PlansSource.Cache);
            }
        }
        catch { }

        // 3) No document.
        return new PlansLoadResult(null, PlansSource.None);
    }

    /// <summary>Parse + validate a plans.json body; null when invalid (caller falls back to cache/static).</summary>
    public static PlansDocument? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Schema must be the integer 1. A value of 1.5 fails TryGetInt32, and 2 is rejected.
            if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var schemaValue) || schemaValue != 1) return null;
            if (!root.TryGetProperty("plans", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;

            var buy = "https://vendor.example/dravolix/buy/";
            // A missing buyUrl keeps the default. A present but bad one rejects the whole
            // document, not just the URL. The prefix, host and scheme checks must all pass.
            if (root.TryGetProperty("buyUrl", out var bu))
            {
                var u = bu.ValueKind == JsonValueKind.String ? bu.GetString() : null;
                if (u is null || !u.StartsWith(AllowedBuyPrefix, StringComparison.Ordinal)
                    || !Uri.TryCreate(u, UriKind.Absolute, out var parsed)
                    || parsed.Host != "vendor.example" || parsed.Scheme != Uri.UriSchemeHttps)
                    return null;
                buy = u;
            }

            var plans = new List<PlanInfo>();
            foreach (var el in arr.EnumerateArray())
            {
                // Bad entries are skipped one by one; the document is null only if no plan
                // survives.
                if (el.ValueKind != JsonValueKind.Object) continue;
                var id = Str(el, "id");
                var name = Str(el, "name");
                var price = Str(el, "price");
                var currency = Str(el, "currency");
                // Unit is optional and becomes empty when absent or not a string.
                var unit = Str(el, "unit") ?? string.Empty;
                if (id is null || !PlanIdRe.IsMatch(id)) continue;
                if (string.IsNullOrWhiteSpace(name) || name.Length > 24 || name.Any(char.IsControl)) continue;
                if (price is null || !PriceRe.IsMatch(price)) continue;
                if (currency is null || !CurrencyRe.IsMatch(currency)) continue;
                if (unit.Length > 16 || unit.Any(char.IsControl)) continue;
                // Renews must be a JSON boolean; the string "true" skips the plan.
                if (!el.TryGetProperty("renews", out var renewsEl)
                    || renewsEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) continue;
                plans.Add(new PlanInfo(id, name, price, currency, unit, renewsEl.GetBoolean()));
            }
            if (plans.Count == 0) return null;
            return new PlansDocument(plans, buy);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
