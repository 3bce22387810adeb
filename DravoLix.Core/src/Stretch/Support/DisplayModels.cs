namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// One display mode as the driver lists it: resolution, colour depth and refresh rate. The default
/// value (all zero) stands for "no mode".
/// </summary>
public readonly record struct RawDisplayMode(int Width, int Height, int BitsPerPel, int Frequency)
{
    /// <summary>True when both modes have the same width and height, whatever their depth or rate.</summary>
    public bool SameResolution(RawDisplayMode other) => Width == other.Width && Height == other.Height;
}

/// <summary>
/// The driver's answer to a mode test or change; the values are those of ChangeDisplaySettingsEx
/// (DISP_CHANGE_*).
/// </summary>
public enum DisplayChangeOutcome
{
    Successful = 0,
    RestartRequired = 1,
    Failed = -1,
    BadMode = -2,
    NotUpdated = -3,
    BadFlags = -4,
    BadParam = -5,
    BadDualView = -6,
}

/// <summary>How the display is connected, as the display configuration reports it.</summary>
public enum DisplayConnection
{
    Unknown,
    Internal,
    Hdmi,
    DisplayPort,
    Dvi,
    Vga,
    Other,
}

/// <summary>The monitor's preferred (native) resolution and its connection.</summary>
public readonly record struct PreferredDisplayMode(int Width, int Height, DisplayConnection Connection);

/// <summary>One display device: its GDI name (\\.\DISPLAYn), adapter label and state.</summary>
public sealed record DisplayAdapterInfo(string DeviceName, string DeviceString, bool IsPrimary, bool IsAttachedToDesktop);

/// <summary>One video controller as WMI lists it.</summary>
public sealed record VideoControllerInfo(string Name, string AdapterCompatibility);
