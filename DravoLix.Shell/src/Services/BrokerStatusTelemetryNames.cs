using DravoLix.Core.Broker;

namespace DravoLix.Shell.Services;

/// <summary>
/// Maps <see cref="BrokerStatus"/> onto the telemetry vocabulary
/// (<c>missing | stopped | running | version_mismatch</c>); any other value maps to
/// <c>missing</c>.
/// </summary>
public static class BrokerStatusTelemetryNames
{
    /// <summary>
    /// Values outside the four known ones report as "missing", so telemetry only ever sees these
    /// four strings.
    /// </summary>
    public static string ForStatus(BrokerStatus status) => status switch
    {
        BrokerStatus.Running => "running",
        BrokerStatus.Stopped => "stopped",
        BrokerStatus.Missing => "missing",
        BrokerStatus.VersionMismatch => "version_mismatch",
        _ => "missing"
    };
}
