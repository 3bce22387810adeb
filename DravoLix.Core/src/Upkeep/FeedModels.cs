/*
 * Immutable records for feed data: items with a match filter and actions, known games, and a fetch
 * result pairing a status string with an optional feed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Upkeep;

public sealed record FeedItem(
    string Id,
    string Type,
    string Kind,
    string Severity,
    string Title,
    string Summary,
    DateTimeOffset? PublishedUtc,
    DateTimeOffset? UpdatedUtc,
    DateTimeOffset? ExpiresUtc,
    FeedMatch Match,
    IReadOnlyList<FeedAction> Actions,
    IReadOnlyList<string> Games,
    string? Topic = null,
    string? Url = null,
    string? Version = null);

/// <summary>
/// Driver and Windows bounds are plain strings; comparing them is left to readers.
/// </summary>
public sealed record FeedMatch(
    IReadOnlyList<string> Games,
    string GpuVendor,
    string DriverMin,
    string DriverMax,
    string WindowsMin,
    string WindowsMax);

public sealed record FeedAction(string Type, string Url, string? Job = null, string? Game = null);

public sealed record FeedGame(string Slug, string Name, string KnownId, IReadOnlyList<string> Exe, int? SteamAppId);

/// <summary>
/// Feed is nullable, so check it before use.
/// </summary>
public sealed record FeedFetchResult(string Status, FeedDocument? Feed);
