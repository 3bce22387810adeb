using System.Text.Json;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Licensing.Impl;

/// <summary>
/// The license server's verdict on a stored key. Only Valid and Invalid are the server's word;
/// NetworkError means no usable answer arrived.
/// </summary>
public enum LicenseApiOutcome
{
    Valid,
    Invalid,
    NetworkError,
}

/// <summary>
/// POST /license/validate with {"key","instance_id"}. Never throws apart from the caller's own cancellation:
/// no answer, a server fault or an unreadable body is <see cref="LicenseApiOutcome.NetworkError"/>.
/// </summary>
public sealed class LicenseApiClient
{
    public const string ValidateUrl = "https://license-api.example/license/validate";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly IHttpTransport _http;

    public LicenseApiClient(IHttpTransport? http = null)
    {
        _http = http ?? HttpClientTransport.Shared;
    }

    public async Task<LicenseApiParser.ValidateResult> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct = default)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { key = licenseKey, instance_id = instanceId });
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            var response = await _http.PostJsonAsync(ValidateUrl, payload, cts.Token).ConfigureAwait(false);
            // No HTTP answer, or a server fault, says nothing about the key.
            if (response.StatusCode == 0 || response.StatusCode >= 500)
                return LicenseApiParser.ValidateResult.NoAnswer;
            return LicenseApiParser.ParseValidate(response.Body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return LicenseApiParser.ValidateResult.NoAnswer;
        }
    }
}

/// <summary>
/// Reads the license server's answers. Activate: {"activated":true,"instance_id":"…","plan":"…","product_id":"…"}
/// or {"activated":false,"error":"code","message":"…"}. Validate: {"valid":true,"plan":"…","product_id":"…"} or
/// {"valid":false,"reason":"…"}. Deactivate: {"deactivated":true}. Strict: only a JSON boolean counts.
/// </summary>
public static class LicenseApiParser
{
    /// <summary>One activation answer. InstanceId is non-empty exactly when Activated.</summary>
    public sealed record ActivateResult(bool Activated, string Message, string? ErrorCode, string InstanceId, string? ProductId, string? Plan);

    /// <summary>One validation answer; Reason is the server's word on an Invalid key ("expired" for a lapsed subscription).</summary>
    public sealed record ValidateResult(LicenseApiOutcome Outcome, string? Reason, string? ProductId, string? Plan)
    {
        public static ValidateResult NoAnswer { get; } = new(LicenseApiOutcome.NetworkError, null, null, null);
    }

    /// <summary>Error codes that no retry of the same key can fix.</summary>
    private static readonly string[] PermanentActivateErrors = { "invalid_key", "revoked", "refunded" };

    /// <summary>Throws <see cref="JsonException"/> on a body that is not a complete activation answer.</summary>
    public static ActivateResult ParseActivate(string? body)
    {
        using var doc = JsonDocument.Parse(body ?? string.Empty);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("activated", out var activated)
            || activated.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new JsonException("activation answer without a boolean 'activated'");

        if (activated.GetBoolean())
        {
            // An activation the server cannot name an instance for is no activation.
            var instanceId = Str(root, "instance_id");
            if (string.IsNullOrWhiteSpace(instanceId))
                throw new JsonException("activation answer without an instance id");
            return new ActivateResult(true, string.Empty, null, instanceId, Str(root, "product_id"), LicensePlan.Normalize(Str(root, "plan")));
        }

        var code = Str(root, "error");
        var message = Str(root, "message");
        return new ActivateResult(false, string.IsNullOrWhiteSpace(message) ? RejectionText(code) : message.Trim(), code, string.Empty, null, null);
    }

    public static bool IsPermanentActivateError(string? code) => code is not null && PermanentActivateErrors.Contains(code);

    /// <summary>A body without a boolean 'valid' is no answer, never a refusal.</summary>
    public static ValidateResult ParseValidate(string? body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body ?? string.Empty);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("valid", out var valid))
                return ValidateResult.NoAnswer;
            return valid.ValueKind switch
            {
                JsonValueKind.True => new ValidateResult(LicenseApiOutcome.Valid, null, Str(root, "product_id"), LicensePlan.Normalize(Str(root, "plan"))),
                JsonValueKind.False => new ValidateResult(LicenseApiOutcome.Invalid, Str(root, "reason"), null, null),
                _ => ValidateResult.NoAnswer,
            };
        }
        catch (JsonException)
        {
            return ValidateResult.NoAnswer;
        }
    }

    /// <summary>
    /// True only when the server confirms the seat was released. Throws <see cref="JsonException"/> when no JSON
    /// answer arrived, so an unreachable server is not taken for an answer.
    /// </summary>
    public static bool ParseDeactivate(string? body)
    {
        using var doc = JsonDocument.Parse(body ?? string.Empty);
        return doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("deactivated", out var v) && v.ValueKind == JsonValueKind.True;
    }

    private static string RejectionText(string? code) => code switch
    {
        "invalid_key" => "That license key is not valid — check it and try again.",
        "activation_limit" => "This key is already active on its maximum number of PCs — deactivate it on another PC first.",
        "expired" => "This subscription has ended — renew it to activate Pro.",
        "revoked" or "refunded" => "This license key is no longer active — contact support.",
        _ => "The license server did not accept this key — try again later.",
    };

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
