namespace DravoLix.Core.Stretch;

/// <summary>Outcome of <see cref="ScalingService.TrySetFullPanelScaling"/>.</summary>
public enum ScalingResult
{
    /// <summary>Full-panel scaling was written to at least one adapter key.</summary>
    Written,
    /// <summary>The vendor is supported but nothing could be written.</summary>
    NotWritten,
    /// <summary>Unknown vendor, or one the registry path doesn't cover: only the manual steps help.</summary>
    Unsupported,
}
