using System.Collections.Generic;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// One tracked game per ExeName, keyed case-insensitively in the diff; a version change counts only
/// when Source is the same in both records.
/// </summary>
public sealed record GameVersionState(
    string ExeName,
    string KnownId,
    string Source,
    int? SteamAppId,
    string Version,
    string ReadVia);

/// <summary>
/// The persisted record of what this machine's setup looked like on the last pass -- the
/// one-step baseline for diffing.
/// </summary>
public sealed record MachineStateSnapshot(
    System.DateTimeOffset TakenUtc,
    WindowsBuild Windows,
    IReadOnlyList<GpuDriverState> Gpus,
    IReadOnlyList<GameVersionState> Games);
