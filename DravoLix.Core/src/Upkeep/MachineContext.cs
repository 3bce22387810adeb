using System;
using System.Collections.Generic;
using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// The locally-observed facts feed items are matched against: installed games, their version
/// state, the GPU vendor, driver version, Windows build and the current time.
/// </summary>
public sealed record MachineContext(
    IReadOnlyList<CatalogGame> Games,
    IReadOnlyList<GameVersionState> Versions,
    string GpuVendor,
    string DriverNative,
    string WindowsBuild,
    DateTimeOffset Now);
