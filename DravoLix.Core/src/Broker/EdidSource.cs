namespace DravoLix.Core.Resolution;

/// <summary>Where a monitor's EDID in a broker report entry was read from.</summary>
public enum EdidSource
{
}
