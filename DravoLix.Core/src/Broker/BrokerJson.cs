/*
 * Converts broker requests and replies to and from one JSON string each, using a single shared
 * option set. Property names are camel-cased, and a JSON member with no matching property makes
 * parsing fail. The Try methods report failure through a false return instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Broker;

public static class BrokerJson
{
    /// <summary>
    /// With UnmappedMemberHandling.Disallow, an unknown or misspelled field throws JsonException,
    /// so the Try methods reject that line rather than silently dropping the field.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static bool TryParseRequest(string line, out BrokerRequest request)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<BrokerRequest>(line, Options);
            // The JSON literal null deserializes to null without throwing, so it is rejected here.
            if (parsed is null) { request = null!; return false; }
            request = parsed;
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; any other exception from Deserialize propagates
            // to the caller.
            request = null!;
            return false;
        }
    }

    public static string Serialize(BrokerReply reply) => JsonSerializer.Serialize(reply, Options);

    public static string Serialize(BrokerRequest request) => JsonSerializer.Serialize(request, Options);

    public static bool TryParseReply(string line, out BrokerReply reply)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<BrokerReply>(line, Options);
            if (parsed is null) { reply = null!; return false; }
            reply = parsed;
            return true;
        }
        catch (JsonException)
        {
            reply = null!;
            return false;
        }
    }
}
