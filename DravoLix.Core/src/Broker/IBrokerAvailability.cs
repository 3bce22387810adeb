/*
 * Reports broker availability through a flag and an event whose default accessors ignore
 * subscribers.
 */
using System;

namespace DravoLix.Core.Broker;

public interface IBrokerAvailability
{
    bool IsAvailable { get; }
    event Action AvailabilityChanged { add { } remove { } }
}
