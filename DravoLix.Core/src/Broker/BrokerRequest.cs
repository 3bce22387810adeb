/*
 * Models a JSON request message: version, id and operation name, plus nullable fields left null
 * when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace DravoLix.Core.Broker
{
    /// <summary>
    /// Any JSON property with no matching member makes deserialization throw instead of being
    /// ignored.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record BrokerRequest
    {
        /// <summary>
        /// Id and Op start as empty strings, so they stay non-null even when the JSON omits them.
        /// </summary>
        public BrokerRequest() => (Id, Op) = (string.Empty, string.Empty);
        public int V { get; init; }
        public string Id { get; init; }
        public string Op { get; init; }
        public string? AppVersion { get; init; }
        public string[]? TweakIds { get; init; }
        public string? TransactionId { get; init; }

        public int? Width { get; init; }
        public int? Height { get; init; }
        public bool? Enabled { get; init; }
        public string? LicenseKey { get; init; }
        public string? InstanceId { get; init; }
        public string? TrialId { get; init; }
        public string? ProcessName { get; init; }
        public int? Seconds { get; init; }
        public bool? RelaunchVisible { get; init; }
    }
}
