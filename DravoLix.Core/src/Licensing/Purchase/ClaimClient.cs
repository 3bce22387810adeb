using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Purchase;

/// Collecting the key by claim: trades a claim id for the license key once the buyer has paid. POST /license/claim with
/// {"claim":"..."}; a 200 reads as {"ready":true,"licenseKey":"…","plan":"…"} or {"ready":false} (poll again); 429 to back off;
/// anything else to try again later.
/// Never throws; a cancellation from the caller's token still propagates.
public sealed class ClaimClient
{
    public const string ClaimUrl = "https://license-api.example/license/claim";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly IHttpTransport _http;

    public ClaimClient(IHttpTransport? http = null)
    {
        _http = http ?? HttpClientTransport.Shared;
    }

    /// One attempt to collect the key for a claim.
    public async Task<ClaimResult> RedeemAsync(string claim, CancellationToken ct = default)
    {
        if (!CheckoutReference.IsValidClaim(claim))
            return new ClaimResult(ClaimOutcome.Unknown);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);

            var body = JsonSerializer.Serialize(new { claim });
            // The linked source ends the request after eight seconds even when the caller never
            // cancels; only the caller's own cancellation is rethrown below, so a timeout lands in
            // the catch-all as Unknown.
            var response = await _http.PostJsonAsync(ClaimUrl, body, cts.Token).ConfigureAwait(false);
            // A 429 is checked before IsSuccess so throttling is reported on its own and the
            // poller can back off instead of retrying at the normal pace.
            if (response.StatusCode == 429)
                return new ClaimResult(ClaimOutcome.RateLimited);
            return response.IsSuccess ? Parse(response.Body) : new ClaimResult(ClaimOutcome.Unknown);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return new ClaimResult(ClaimOutcome.Unknown);
        }
    }

    /// Reading the claim endpoint's answer: not ready keeps the poller going, a key hands it over. The key is passed on as it
    /// comes, trimmed; nothing here reads into it.
    public static ClaimResult Parse(string? body)
    {
        try
        {
            // A null body parses as an empty string, which throws JsonException and so ends as
            // Unknown.
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            // A body without a strict boolean "ready" is Unknown, not NotReady; a string "true" or
            // a missing field never counts as an answer.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ready", out var ready) ||
                ready.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return new ClaimResult(ClaimOutcome.Unknown);
            }
            if (!ready.GetBoolean())
                return new ClaimResult(ClaimOutcome.NotReady);

            var key = root.TryGetProperty("licenseKey", out var keyElement) && keyElement.ValueKind == JsonValueKind.String
                ? keyElement.GetString()
                : null;
            // A ready answer with a missing, non-string or blank key is treated as Unknown, so
            // ClaimResult only carries Ready with a usable key.
            if (string.IsNullOrWhiteSpace(key))
                return new ClaimResult(ClaimOutcome.Unknown);

            var plan = root.TryGetProperty("plan", out var planElement) && planElement.ValueKind == JsonValueKind.String
                ? planElement.GetString()
                : null;
            return new ClaimResult(ClaimOutcome.Ready, key.Trim(), plan);
        }
        catch (JsonException)
        {
            return new ClaimResult(ClaimOutcome.Unknown);
        }
    }
}
