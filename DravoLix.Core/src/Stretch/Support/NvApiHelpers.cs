/*
 * Defines two immutable record structs that compare by value: one holds eleven integer display
 * timings and the other pairs two strings.
 */
using System;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// Nothing checks these values, so zero or negative numbers are stored as given.
/// </summary>
public readonly record struct NvApiNativeTiming(
    Int32 HVisible, Int32 HFront, Int32 HSync, Int32 HTotal,
    Int32 VVisible, Int32 VFront, Int32 VSync, Int32 VTotal,
    Int32 RefreshHz, Int32 HSyncPol, Int32 VSyncPol);

public readonly record struct DisplayAdapterRegistryKey(String Sub, String ProviderAndDriverDesc);
