namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>TPM presence classification.</summary>
public enum TpmPresence
{
    /// <summary>Probe couldn't distinguish.</summary>
    Unknown = 0,

    /// <summary>No usable TPM detected.</summary>
    NotPresent = 1,

    /// <summary>TPM present.</summary>
    Present = 2,
}

/// <summary>Abstracts TPM detection so unit tests don't depend on the host TPM presence.</summary>
public interface ITpmProbe
{
    /// <summary>Returns the current probe reading.</summary>
    TpmReading TryRead();
}
