using DravoLix.Core.Broker;
using DravoLix.Core.Stretch;

namespace DravoLix.Shell.Service;

/// <summary>
/// The broker's stretch ops, handed on to <see cref="CustomResolutionCoordinator"/>, which picks the
/// NVIDIA driver route or the EDID route. The coordinator and its display services are built on the
/// first request, not when the service starts.
/// </summary>
internal sealed class ServiceStretchOps : IBrokerStretchOps
{
    private readonly Lazy<CustomResolutionCoordinator> _coordinator;

    public ServiceStretchOps(Func<CustomResolutionCoordinator> coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        _coordinator = new Lazy<CustomResolutionCoordinator>(coordinator);
    }

    public async Task<BrokerStretchWriteResult> WriteCustomModeAsync(int width, int height, CancellationToken ct)
    {
        // The routes block while the adapter restarts and the mode list is rescanned.
        var result = await Task.Run(() => _coordinator.Value.Create(width, height), ct).ConfigureAwait(false);
        return new BrokerStretchWriteResult(result.Success, result.Route, result.Strategy, result.Success ? null : result.Detail);
    }

    public async Task<bool> RemoveCustomModeAsync(CancellationToken ct) =>
        (await Task.Run(() => _coordinator.Value.Remove(), ct).ConfigureAwait(false)).Success;
}
