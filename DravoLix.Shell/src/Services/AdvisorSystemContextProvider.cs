/*
 * Builds the advisor's hardware context by asking ISystemInfoService for each fact at the moment
 * GetContext is called, with no caching between calls.
 */
using DravoLix.Core.Advisor;

namespace DravoLix.Shell.Services;

/// <summary>The advisor's hardware context, read fresh from <see cref="ISystemInfoService"/> on each call.</summary>
public sealed class AdvisorSystemContextProvider : IAdvisorSystemContextProvider
{
    private readonly ISystemInfoService _info;

    public AdvisorSystemContextProvider(ISystemInfoService info)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
    }

    public AdvisorSystemContextDto GetContext()
    {
        // GetGpu is called once, so vendor and model come from the same adapter reading.
        var (gpuVendor, gpuModel) = _info.GetGpu();
        return new AdvisorSystemContextDto(
            _info.GetOs(), _info.GetCpuVendor(), gpuVendor, gpuModel,
            _info.GetRamGb(), _info.GetDisplayHz(), _info.GetSystemDriveType());
    }
}
