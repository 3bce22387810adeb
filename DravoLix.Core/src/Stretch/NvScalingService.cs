using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

/// <summary>
/// NVIDIA scaling over NVAPI:
/// initialize the library, resolve the primary display, put it in full-aspect +
/// full-screen scaling.
/// </summary>
public sealed class NvScalingService
{
    private readonly INvApiFacade _nv;
    private uint _displayId;

    public NvScalingService(INvApiFacade nvApi)
    {
        _nv = nvApi;
    }

    public bool Available { get; private set; }

    public void Initialize()
    {
        // The NVAPI calls run in order and short-circuit, so _displayId is only valid when
        // Available ends up true.
        Available = _nv.TryInitialize() && _nv.TryGetPrimaryDisplayId(out _displayId) && _nv.Available;
    }

    public bool ApplyFullPanelScaling(out string detail)
    {
        detail = "NVAPI scaling unavailable.";
        if (!Available) return false;
        // Before Initialize, or after it fails, this returns false and keeps the "unavailable"
        // detail.
        return _nv.TrySetFullPanelScaling(_displayId, out detail);
    }

    public bool TryGetNativeTiming(out NvApiNativeTiming timing)
    {
        timing = default;
        return Available && _nv.TryGetNativeTiming(_displayId, out timing);
    }
}
