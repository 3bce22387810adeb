namespace DravoLix.Core.Stretch;

/// <summary>
/// GPU vendor classification used by the Stretch scaling path (<see cref="ScalingService.ClassifyVendor"/>).
/// The Tune module keeps its own copy with the same members in its detect-only support namespace,
/// since Core cannot reference a module.
/// </summary>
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
