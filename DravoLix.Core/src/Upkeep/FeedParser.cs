/*
 * Turns a JSON feed body into a FeedDocument and reports the outcome as a string instead of
 * throwing. TryParse checks the root shape and the version first, then walks the items and games
 * arrays. Any entry that fails its own checks is dropped rather than failing the whole feed.
 * Per-entry builders sit on tolerant readers that yield null for a missing property or one of the
 * wrong JSON kind. Any exception, including malformed JSON, is logged by type name and returned as
 * "error" with a null feed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Parses the upkeep feed into a <see cref="FeedDocument"/>. Defensive: unknown fields are
/// ignored and bad items are skipped. An unsupported feed version is reported as its own
/// result, distinct from a malformed document.
/// </summary>
public static class FeedParser
{
    /// <summary>The one feed version this client reads natively. A bump is breaking by contract.</summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// Parse a feed body. Returns "ok", "bad_version" or "error". <paramref name="feed"/> is
    /// non-null exactly when the result is "ok".
    /// </summary>
    public static string TryParse(string json, out FeedDocument feed)
    {
        // Assigning null up front means every early return leaves the feed null; only the success
        // path replaces it.
        feed = null;
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return "error";
            // Malformed text makes JsonDocument.Parse throw, which the catch below turns into
            // "error".
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "error";

            // feedVersion must be a JSON number that fits an Int32, so 1.5 or the string "1" give
            // "error", not "bad_version".
            if (!root.TryGetProperty("feedVersion", out var vEl)
                || vEl.ValueKind != JsonValueKind.Number || !vEl.TryGetInt32(out var version))
                return "error";
            // The version is checked before the items are read, so a feed with feedVersion 2 and a
            // different shape reports "bad_version" rather than "error".
            if (version != SupportedVersion) return "bad_version";

            // "items" is required, though an empty array is accepted; "games" below is optional
            // and defaults to an empty list.
            if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
                return "error";

            var items = new List<FeedItem>();
            foreach (var itemEl in itemsEl.EnumerateArray())
            {
                // Entries that are not objects or lack an id or type come back null and are
                // skipped, so one bad entry never rejects the feed.
                var item = ParseItem(itemEl);
                if (item != null) items.Add(item);
            }

            var games = new List<FeedGame>();
            if (root.TryGetProperty("games", out var gamesEl) && gamesEl.ValueKind == JsonValueKind.Array)
                foreach (var gameEl in gamesEl.EnumerateArray())
                {
                    var g = ParseGame(gameEl);
                    if (g != null) games.Add(g);
                }

            // A missing or unparseable generatedUtc becomes DateTimeOffset.MinValue, and a missing
            // or non-boolean alertsEnabled becomes false.
            feed = new FeedDocument(
                version,
                Date(root, "generatedUtc") ?? DateTimeOffset.MinValue,
                Bool(root, "alertsEnabled") ?? false,
                items,
                games);
            return "ok";
        }
        catch (Exception ex)
        {
            OutcomeLog.Line($"[upkeep] feed parse failed: {ex.GetType().Name}");
            feed = null;
            return "error";
        }
    }

    private static FeedItem ParseItem(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var id = Str(el, "id");
        var type = Str(el, "type");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type)) return null; // unkeyed → skip

        var match = ParseMatch(el);
        var actions = ParseActions(el);
        var games = Strings(el, "games") ?? Array.Empty<string>();

        // severity defaults to "info", while topic, url and version stay null when absent.
        return new FeedItem(
            id, type,
            Str(el, "kind") ?? string.Empty,
            Str(el, "severity") ?? "info",
            Str(el, "title") ?? string.Empty,
            Str(el, "summary") ?? string.Empty,
            Date(el, "publishedUtc"),
            Date(el, "updatedUtc"),
            Date(el, "expiresUtc"),
            match, actions, games,
            Str(el, "topic"), Str(el, "url"), Str(el, "version"));
    }

    private static FeedMatch ParseMatch(JsonElement item)
    {
        // ParseMatch passes Strings straight through, so match.games is null when absent but an
        // empty list when present with no usable strings.
        if (!item.TryGetProperty("match", out var m) || m.ValueKind != JsonValueKind.Object) return null;

        // Driver and Windows build bounds are kept as raw strings; nothing here compares them.
        string drvMin = null, drvMax = null, winMin = null, winMax = null;
        if (m.TryGetProperty("driver", out var drv) && drv.ValueKind == JsonValueKind.Object)
        {
            drvMin = Str(drv, "min");
            drvMax = Str(drv, "max");
        }
        if (m.TryGetProperty("windowsBuild", out var win) && win.ValueKind == JsonValueKind.Object)
        {
            winMin = Str(win, "min");
            winMax = Str(win, "max");
        }
        return new FeedMatch(Strings(m, "games"), Str(m, "gpuVendor"), drvMin, drvMax, winMin, winMax);
    }

    private static IReadOnlyList<FeedAction> ParseActions(JsonElement item)
    {
        if (!item.TryGetProperty("actions", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<FeedAction>();
        var list = new List<FeedAction>();
        foreach (var el in arr.EnumerateArray())
        {
            // Actions that are not objects or have no type are dropped silently, keeping the
            // others.
            if (el.ValueKind != JsonValueKind.Object) continue;
            var type = Str(el, "type");
            if (string.IsNullOrEmpty(type)) continue;
            list.Add(new FeedAction(type, Str(el, "url"), Str(el, "job"), Str(el, "game")));
        }
        return list;
    }

    private static FeedGame ParseGame(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var slug = Str(el, "slug");
        if (string.IsNullOrEmpty(slug)) return null;
        int? steam = null;
        // Only a numeric steamAppId that fits an Int32 is kept; a string value leaves it null.
        if (el.TryGetProperty("steamAppId", out var sEl)
            && sEl.ValueKind == JsonValueKind.Number && sEl.TryGetInt32(out var appId))
            steam = appId;
        return new FeedGame(
            slug,
            Str(el, "name") ?? slug,
            Str(el, "knownId"),
            Strings(el, "exe") ?? Array.Empty<string>(),
            steam);
    }

    // ---- tolerant primitive readers ----

    private static string Str(JsonElement obj, string name)
    {
        // A non-string value reads as absent, so a number 5 gives null, not "5".
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    private static bool? Bool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el)) return null;
        // Only JSON true and false count; the string "true" gives null, which the caller treats
        // like a missing value.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static DateTimeOffset? Date(JsonElement obj, string name)
    {
        var s = Str(obj, name);
        // AssumeUniversal reads offsetless text as UTC, and AdjustToUniversal shifts the result to
        // offset zero, so 10:00 at +02:00 becomes 08:00 at +00:00.
        return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }

    private static IReadOnlyList<string> Strings(JsonElement obj, string name)
    {
        // Non-string and empty elements are dropped, so ["a", 3, ""] yields ["a"].
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array) return null;
        var list = new List<string>();
        foreach (var v in el.EnumerateArray())
            if (v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrEmpty(s)) list.Add(s);
            }
        return list;
    }
}
