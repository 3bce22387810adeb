namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>GPU vendor classification.</summary>
public enum GpuVendor
{
    /// <summary>Vendor unrecognised.</summary>
    Unknown = 0,

    /// <summary>NVIDIA.</summary>
    Nvidia = 1,

    /// <summary>AMD.</summary>
    Amd = 2,

    /// <summary>Intel.</summary>
    Intel = 3,
}

/// <summary>
/// Abstracts the vendor + version probing for a tweak so unit tests don't depend on the host GPU.
/// </summary>
public interface IGpuDriverProbe
{
    /// <summary>Returns the current probe reading.</summary>
    GpuDriverProbeReading TryRead();
}
