using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Jobs;

/// <summary>
/// Strict, fail-closed parser for inbound `dravolix://job/...` deep links. Anything that
/// doesn't fit the small allowlist below is rejected (returns false) rather than guessed at.
/// </summary>
public static class DeepLinkParser
{
    // Anything longer than this is rejected outright.
    private const int MaxRawLength = 512;
    private const int MaxSrcLength = 120;

    /// <summary>
    /// Parses a `dravolix://job/{kind}?game=...&src=...` URI. Returns false and sets
    /// <paramref name="request"/> to null on anything it doesn't fully recognise - an unknown
    /// kind segment, an unknown or repeated query key, or any value that fails its own check.
    /// </summary>
    public static bool TryParse(string raw, out JobRequest? request)
    {
        request = null;

        // Length is checked before Uri parsing, so oversized input is rejected without further
        // work.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxRawLength)
        {
            return false;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, "dravolix", StringComparison.Ordinal) ||
            !string.Equals(uri.Host, "job", StringComparison.Ordinal))
        {
            return false;
        }

        // AbsolutePath is "/{kind}"; trim the leading slash and require exactly one segment.
        string[] segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 1)
        {
            return false;
        }

        JobKind? kind = ParseKind(segments[0]);
        if (kind is null)
        {
            return false;
        }

        if (!TryParseQuery(uri.Query, out string? gameId))
        {
            return false;
        }

        request = new JobRequest(kind.Value, gameId, JobSource.DeepLink);
        return true;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Crash" or "input_lag" yields null.
    /// </summary>
    private static JobKind? ParseKind(string segment) => segment switch
    {
        "stretch" => JobKind.StretchedResolution,
        "input-lag" => JobKind.InputLag,
        "stutter" => JobKind.StutterCheck,
        "tune-up" => JobKind.TuneUp,
        "crash" => JobKind.CrashDiagnosis,
        _ => null,
    };

    // Parses the raw query string (leading "?" optional) into gameId, validating that gameId is
    // one of KnownGames' own ids and src is a short, URL-safe token. Returns false on any
    // unknown key, repeated key, malformed encoding, or value that fails its check.
    private static bool TryParseQuery(string query, out string? gameId)
    {
        gameId = null;
        // A link with no query is valid, and gameId stays null.
        string body = query.StartsWith('?') ? query[1..] : query;
        if (body.Length == 0)
        {
            return true;
        }

        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (string pair in body.Split('&'))
        {
            string[] kv = pair.Split('=', 2);
            // A pair without "=" fails here, including the empty pair a trailing "&" leaves.
            // "a=b=c" splits into key "a" and value "b=c", which then fails the value check.
            if (kv.Length != 2)
            {
                return false;
            }

            string key;
            string value;
            try
            {
                // Both parts are decoded before any check, so an encoded key such as "%67ame" is
                // treated as "game".
                key = Uri.UnescapeDataString(kv[0]);
                value = Uri.UnescapeDataString(kv[1]);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                return false;
            }

            if (key is not ("game" or "src"))
            {
                return false;
            }
            // A repeated key such as "src=a&src=b" is rejected even when the values agree.
            if (!seenKeys.Add(key))
            {
                return false;
            }

            if (!IsAllowedValue(value))
            {
                return false;
            }

            if (key == "game")
            {
                // Only an id KnownGames itself knows about; anything else is rejected outright
                // rather than passed through as an opaque, unvalidated string.
                if (KnownGames.FindById(value) is null)
                {
                    return false;
                }
                gameId = value;
            }
            else if (value.Length > MaxSrcLength)
            {
                return false;
            }
        }

        return true;
    }

    // Lowercase ASCII letters, digits, and hyphens only - empty is never allowed. Covers both
    // the "src" and the "game" value.
    private static bool IsAllowedValue(string value) =>
        value.Length > 0 && value.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
}
