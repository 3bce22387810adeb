namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>DDR generation classification.</summary>
public enum MemoryGeneration
{
    /// <summary>Generation not derivable.</summary>
    Unknown = 0,

    /// <summary>DDR3.</summary>
    Ddr3 = 1,

    /// <summary>DDR4.</summary>
    Ddr4 = 2,

    /// <summary>DDR5.</summary>
    Ddr5 = 3,
}

/// <summary>Abstracts memory-profile probing so unit tests don't depend on the host.</summary>
public interface IMemoryProfileProbe
{
    /// <summary>Returns the current probe reading.</summary>
    MemoryProbeReading TryRead();
}
