using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Trial;

/// <summary>Replies from the trial service.</summary>
public sealed record TrialAnswer(string Arm, string State, DateTimeOffset? StartedUtc, DateTimeOffset? EndsUtc, DateTimeOffset? ServerNowUtc, int? RecheckAfterHours);
/// <summary>
/// Found is false when the service holds no trial for the queried ID.
/// </summary>
public sealed record TrialStatusAnswer(bool Found, string Arm, string State, DateTimeOffset? EndsUtc, DateTimeOffset? ServerNowUtc);

/// <summary>
/// The client half of the trial service's check/status pair.
/// A method that returns null means "no usable answer": the device cannot
/// reach the service, or the service errored. The caller grants nothing — it says a server
/// is needed, never that the trial has ended. Never throws out of a public method.
/// </summary>
public sealed class TrialClient
{
    /// <summary>
    /// Applied per request through a linked token source, so a caller's own cancellation still ends
    /// the call early.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private readonly IHttpTransport _http;

    /// <summary>The base URL of the two routes.</summary>
    private const string ApiBase = "https://trial-api.example";
    public const string CheckUrl  = ApiBase + "/trial/check";
    public const string StatusUrl = ApiBase + "/trial/status";

    public TrialClient(IHttpTransport? http = null)
    {
        // With no transport given, every client shares one process-wide transport.
        _http = http ?? HttpClientTransport.Shared;
    }

    /// <summary>The id the server accepts: exactly 32 lowercase hex characters.</summary>
    public static bool IsValidId(string? id)
    {
        // Null, empty and any length but 32 all fail here before the character scan runs.
        if (id is null || id.Length != 32) return false;
        foreach (var c in id)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>The gate call (once per launch, right after activation). Null on any failure — no trial.</summary>
    public async Task<TrialAnswer?> CheckAsync(string trialId, string cohort, string? appVersion,
        CancellationToken ct = default)
    {
        // An invalid id never reaches the network; the caller sees the same null as an offline
        // device.
        if (!IsValidId(trialId)) return null;
        try
        {
            // appVersion may be null and is sent as JSON null, not left out.
            var body = JsonSerializer.Serialize(new { trialId, cohort, appVersion });
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Eight seconds covers the whole request; expiry cancels it and the catch turns that
            // into null.
            cts.CancelAfter(RequestTimeout);
            var response = await _http.PostJsonAsync(CheckUrl, body, cts.Token).ConfigureAwait(false);
            // A non-success status gives null without reading the body.
            return response.IsSuccess ? ParseCheck(response.Body) : null;
        }
        catch { return null; }
    }

    /// <summary>The status query (About only). Null on any failure.</summary>
    public async Task<TrialStatusAnswer?> StatusAsync(string trialId, CancellationToken ct = default)
    {
        if (!IsValidId(trialId)) return null;
        try
        {
            var body = JsonSerializer.Serialize(new { trialId });
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            var response = await _http.PostJsonAsync(StatusUrl, body, cts.Token).ConfigureAwait(false);
            return response.IsSuccess ? ParseStatus(response.Body) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Strict parse of a /trial/check body. Null (no trial) on: invalid JSON, ok != true, a
    /// missing or unknown arm, or an eligible answer without its dates. The client is strict:
    /// a malformed answer must not read as free time.
    /// </summary>
    public static TrialAnswer? ParseCheck(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // ok must be the JSON literal true; "true" as a string or 1 counts as not ok.
            if (root.ValueKind != JsonValueKind.Object || !Bool(root, "ok")) return null;
            var arm = Str(root, "arm");
            // Any other arm, or a missing or non-string one, gives null rather than a guessed
            // default.
            if (arm is not ("trial" or "holdout" or "off")) return null;
            // A missing state reads as "none", so only arm and, for a trial, the dates are
            // required.
            var state = Str(root, "state") ?? "none";
            var times = (Start: Time(root, "startedUtc"), End: Time(root, "endsUtc"),
                         Now: Time(root, "serverNowUtc"));
            // A trial arm needs all three times; holdout and off answers may leave them out.
            if (arm == "trial" && (times.End is null || times.Start is null || times.Now is null)) return null;
            // A fractional, out-of-range or non-number value leaves hours null, and the service
            // then falls back to its daily cadence.
            int? hours = root.TryGetProperty("recheckAfterHours", out var h) &&
                         h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out var n) ? n : null;
            return new TrialAnswer(arm, state, times.Start, times.End, times.Now, hours);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Strict parse of a /trial/status body. Null (no trial) on anything unusable.</summary>
    public static TrialStatusAnswer? ParseStatus(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !Bool(root, "ok")) return null;
            // found must be a JSON boolean; missing or any other type makes the whole answer
            // unusable.
            if (!root.TryGetProperty("found", out var found)
                || found.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
            // A not-found answer carries no arm or dates, even when the body has them.
            if (!found.GetBoolean()) return new TrialStatusAnswer(false, null, null, null, null);
            var arm = Str(root, "arm");
            var state = Str(root, "state");
            var ends = Time(root, "endsUtc");
            var now = Time(root, "serverNowUtc");
            // Unlike ParseCheck, a trial here needs only the end and server times; the start date
            // is not read.
            if (arm == "trial" && (ends is null || now is null)) return null;
            return new TrialStatusAnswer(true, arm, state, ends, now);
        }
        catch (JsonException) { return null; }
    }

    // --- small strict accessors (missing or wrong type → null) ---

    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A JSON null, number or object all read as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTimeOffset? Time(JsonElement e, string name)
    {
        var text = Str(e, name);
        // A time without an offset is read as UTC; any offset is converted, so "2h ahead" text
        // lands on the same instant in UTC.
        return text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t : null;
    }
}
