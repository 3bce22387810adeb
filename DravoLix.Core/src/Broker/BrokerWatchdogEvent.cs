/*
 * Records one watchdog event: its kind, the tweak involved and the UTC time.
 */
using System;

namespace DravoLix.Core.Broker;

public sealed record BrokerWatchdogEvent(string Kind, string TweakId, DateTimeOffset AtUtc);
