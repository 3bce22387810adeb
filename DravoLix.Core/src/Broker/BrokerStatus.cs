namespace DravoLix.Core.Broker;

/// <summary>What probing the background service found.</summary>
public enum BrokerStatus
{
    /// <summary>The service answered with this build's protocol and version.</summary>
    Running,
    /// <summary>The service is installed but its pipe did not answer.</summary>
    Stopped,
    /// <summary>No service is installed.</summary>
    Missing,
    /// <summary>The service answered, but from another build or protocol.</summary>
    VersionMismatch,
}
