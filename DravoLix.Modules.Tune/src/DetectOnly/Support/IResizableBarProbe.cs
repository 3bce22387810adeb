namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Abstracts Resizable-BAR probing for a tweak so unit tests don't depend on the host GPU.
/// </summary>
public interface IResizableBarProbe
{
    /// <summary>Returns the current probe reading.</summary>
    ResizableBarProbeReading TryRead();
}
