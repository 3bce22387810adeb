namespace DravoLix.Core.Stretch;

/// <summary>
/// Stretch target modes the game-profile editor offers. First pick: 1280x960 —
/// its 4:3 aspect means fullscreen stretch-to-panel lands at 100% with no crop.
/// </summary>
public static class StretchCandidates
{
    public static readonly (int w, int h)[] All =
    {
        (1280, 960),    // 4:3 default
        (1440, 1080),   // 4:3
        (1024, 768),    // 4:3
        (1152, 864),    // 4:3
        (1600, 1200),   // 4:3
        (1920, 1440),   // 4:3
        (1680, 1050),   // 16:10
        (1280, 800),    // 16:10
        (1920, 1200),   // 16:10
    };
}
