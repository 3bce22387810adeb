namespace DravoLix.Core.Checkup;

/// <summary>
/// Keys for checkup evidence values; changing a string breaks readers expecting the old key.
/// </summary>
public static class EvidenceKeys
{
    public const string AverageFps = "avgFps";
    public const string OnePercentLowFps = "onePercentLowFps";
    public const string GoalFps = "goalFps";
    public const string GpuBusyPercent = "gpuBusyPercent";
    public const string DisplayHz = "displayHz";
    public const string DisplayMaxHz = "displayMaxHz";
    public const string RamGb = "ramGb";
    public const string RamSticks = "ramSticks";
}

/// <summary>
/// Enum values are explicit, so stored or serialized numbers stay stable if members are reordered.
/// </summary>
public enum CheckupLane { FreeSetting = 0, Tweaks = 1, InGameSettings = 2, Hardware = 3 }

public enum CheckupBaselineMode { Live = 0, NextGame = 1 }

public enum HardwareClass { Monitor = 0, Gpu = 1, Cpu = 2, Ssd = 3, Ram = 4 }

/// <summary>
/// Explicit numbers keep persisted stages readable; add new stages with fresh values rather than
/// renumbering.
/// </summary>
public enum CheckupStage
{
    AwaitingBaseline = 0,
    WaitingForNextGame = 1,
    Reported = 2,
    Applied = 3,
    Retested = 4,
    Undone = 5,
}

/// <summary>
/// Numbers are fixed explicitly; a reused value would reinterpret previously stored findings.
/// </summary>
public enum CheckupFindingKind
{
    RefreshBelowMonitorMax = 0,
    GpuBound = 1,
    CpuBound = 2,
    Stutter = 3,
    DisplayCapped = 4,
    SystemDriveHdd = 5,
    LowRam = 6,
    SingleStickRam = 7,
    /// <summary>The game engine or its shader work caps the frame rate below the goal.</summary>
    EngineOrShaderLimit = 8,
    /// <summary>Frames wait on the game engine or shader compilation rather than the GPU or CPU.</summary>
    EngineOrShaderBound = 9,
}

/// <summary>
/// Where a finding points: at the PC's hardware, or at something software (a setting, a tweak,
/// the game's options) can change.
/// </summary>
public enum FindingSource { Software = 0, Hardware = 1 }

public enum CheckupApplyOutcome { Applied = 0, RequiresPro = 1, NothingToApply = 2, Failed = 3 }
