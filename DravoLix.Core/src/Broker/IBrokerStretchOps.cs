namespace DravoLix.Core.Broker;

/// <summary>
/// The service's custom-resolution writes: the display driver's mode list and the monitor's EDID
/// override live in machine-wide keys the unprivileged program cannot write.
/// </summary>
public interface IBrokerStretchOps
{
    Task<BrokerStretchWriteResult> WriteCustomModeAsync(int width, int height, CancellationToken ct);

    Task<bool> RemoveCustomModeAsync(CancellationToken ct);
}
