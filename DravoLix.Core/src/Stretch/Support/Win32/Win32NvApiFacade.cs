/*
 * Loads the NVIDIA API library at run time and resolves its functions by id through the single
 * query export. It calls them through delegates to read the primary display id, force full-panel
 * GPU scaling and read the panel's native timing. TryInitialize must succeed first: it caches the
 * library handle and the query delegate, and Get returns null for every id until that delegate
 * exists. Structures passed to the driver are built by hand in unmanaged memory, stamped with
 * size-and-version words, and freed together once a call finishes.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Core.Stretch.Support;

/// <summary>
/// <see cref="INvApiFacade"/> over NVIDIA's nvapi64.dll (nvapi.dll in a 32-bit process), reached
/// through its one export, nvapi_QueryInterface. Without the library (no NVIDIA driver, Arm
/// machines) every call fails and <see cref="Available"/> stays false.
/// </summary>
public sealed class Win32NvApiFacade : INvApiFacade
{
    // nvapi_QueryInterface ids of the functions used.
    private const uint IdInitialize = 0x0150E828;
    private const uint IdGetGdiPrimaryDisplayId = 0x1E9D8A31;
    private const uint IdGetDisplayConfig = 0x11ABCCF8;
    private const uint IdSetDisplayConfig = 0x5D8CF8DE;
    private const uint IdGetTiming = 0x175167E9;

    private const uint ScalingGpuToNative = 2;          // NV_SCALING_GPU_SCALING_TO_NATIVE: full panel
    private const uint DisplayConfigSaveToPersistence = 0x2;
    private const uint TimingOverrideEdid = 2;           // NV_TIMING_OVERRIDE_EDID

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr QueryInterfaceFn(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitializeFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetGdiPrimaryDisplayIdFn(out uint displayId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetDisplayConfigFn(ref uint pathInfoCount, IntPtr pathInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetDisplayConfigFn(uint pathInfoCount, IntPtr pathInfo, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetTimingFn(uint displayId, ref TimingInput input, ref NvTiming timing);

    /// <summary>
    /// Field order and types must match the driver's layout exactly, because Marshal copies each
    /// whole struct to and from unmanaged memory; reordering one field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo
    {
        public uint Version;
        public uint SourceId;
        public uint TargetInfoCount;
        public IntPtr TargetInfo;
        public IntPtr SourceModeInfo;
        public uint Flags;
        public IntPtr OsAdapterId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathTargetInfo { public uint DisplayId; public IntPtr Details; public uint TargetId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SourceModeInfo { public uint Width, Height, ColorDepth, ColorFormat; public int X, Y; public uint SpanningOrientation, Flags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NvTiming
    {
        public ushort HVisible, HBorder, HFrontPorch, HSyncWidth, HTotal;
        public byte HSyncPol;
        public ushort VVisible, VBorder, VFrontPorch, VSyncWidth, VTotal;
        public byte VSyncPol;
        public ushort Interlaced;
        public uint Pclk;                                // 10 kHz units
        public uint EtcFlag;
        public ushort Rr;                                // refresh, Hz
        public uint Rrx1k, Aspect;
        public ushort Rep;
        public uint Status;
        /// <summary>
        /// Declared as a 40-byte inline array, so any instance passed by ref needs a 40-element
        /// array, which TryGetNativeTiming supplies.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdvancedTargetInfo
    {
        public uint Version, Rotation, Scaling, RefreshRate1K, Flags, Connector, TvFormat, TimingOverride;
        public NvTiming Timing;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TimingInput { public uint Version, Width, Height; public float Rr; public uint Flag, Type; }

    /// <summary>
    /// _library and _query are kept across calls, so a failed initialize can be retried without
    /// reloading; only Available records that initialize succeeded.
    /// </summary>
    private IntPtr _library;
    private QueryInterfaceFn? _query;

    public bool Available { get; private set; }

    public bool TryInitialize()
    {
        // After one successful initialize, later calls return at once without touching the
        // library.
        if (Available) return true;
        string dll = Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll";
        // A failed load leaves _library at zero, so the next call tries the load again.
        if (_library == IntPtr.Zero && !NativeLibrary.TryLoad(dll, out _library)) return false;
        if (_query is null)
        {
            if (!NativeLibrary.TryGetExport(_library, "nvapi_QueryInterface", out var export)) return false;
            _query = Marshal.GetDelegateForFunctionPointer<QueryInterfaceFn>(export);
        }
        var initialize = Get<InitializeFn>(IdInitialize);
        // Available becomes true only when the initialize function was found and returned status
        // 0.
        Available = initialize is not null && initialize() == 0;
        return Available;
    }

    public bool TryGetPrimaryDisplayId(out uint displayId)
    {
        displayId = 0;
        var fn = Get<GetGdiPrimaryDisplayIdFn>(IdGetGdiPrimaryDisplayId);
        // Status 0 means success; on any failure displayId stays 0.
        return fn is not null && fn(out displayId) == 0;
    }

    /// <summary>
    /// Reads the whole display configuration (count, then paths, then targets with their details),
    /// sets GPU scaling to the native panel on the display's target and writes it back.
    /// </summary>
    public bool TrySetFullPanelScaling(uint displayId, out string detail)
    {
        var get = Get<GetDisplayConfigFn>(IdGetDisplayConfig);
        var set = Get<SetDisplayConfigFn>(IdSetDisplayConfig);
        if (get is null || set is null) { detail = "NVAPI display configuration functions unavailable."; return false; }

        // Every unmanaged block from Alloc is recorded here and freed in the finally, both on
        // success and on each early return.
        var allocations = new List<IntPtr>();
        try
        {
            uint count = 0;
            // The first pass, with a null buffer, only reports how many paths there are; a count
            // of zero is treated as failure.
            int status = get(ref count, IntPtr.Zero);
            if (status != 0 || count == 0) { detail = $"NVAPI GetDisplayConfig failed ({status})."; return false; }

            int pathSize = Marshal.SizeOf<PathInfo>();
            IntPtr paths = Alloc(allocations, pathSize * (int)count);
            // Each path slot is stamped with its version word before the second pass, which fills
            // in the source ids and target counts.
            for (int i = 0; i < count; i++)
                Marshal.StructureToPtr(new PathInfo { Version = Version<PathInfo>(2) }, paths + i * pathSize, false);
            status = get(ref count, paths);
            if (status != 0) { detail = $"NVAPI GetDisplayConfig failed ({status})."; return false; }

            int targetSize = Marshal.SizeOf<PathTargetInfo>();
            int detailsSize = Marshal.SizeOf<AdvancedTargetInfo>();
            // The third pass needs buffers that the second pass only sized. Each path gets one
            // source-mode block and an array of TargetInfoCount targets, and each target points at
            // its own advanced-info block.
            for (int i = 0; i < count; i++)
            {
                var path = Marshal.PtrToStructure<PathInfo>(paths + i * pathSize);
                path.SourceModeInfo = Alloc(allocations, Marshal.SizeOf<SourceModeInfo>());
                path.TargetInfo = Alloc(allocations, targetSize * (int)path.TargetInfoCount);
                for (int t = 0; t < path.TargetInfoCount; t++)
                {
                    IntPtr details = Alloc(allocations, detailsSize);
                    // Only the version, the first field of AdvancedTargetInfo, is written here;
                    // Alloc has already zeroed the rest of the block.
                    Marshal.WriteInt32(details, (int)Version<AdvancedTargetInfo>(1));
                    Marshal.StructureToPtr(new PathTargetInfo { Details = details }, path.TargetInfo + t * targetSize, false);
                }
                // The path, now holding the new pointers, is written back over its slot so the
                // driver sees them on the next call.
                Marshal.StructureToPtr(path, paths + i * pathSize, false);
            }
            status = get(ref count, paths);
            if (status != 0) { detail = $"NVAPI GetDisplayConfig failed ({status})."; return false; }

            bool found = false;
            // The search stops at the first matching target; every other path and target keeps the
            // scaling the driver reported.
            for (int i = 0; i < count && !found; i++)
            {
                var path = Marshal.PtrToStructure<PathInfo>(paths + i * pathSize);
                for (int t = 0; t < path.TargetInfoCount; t++)
                {
                    var target = Marshal.PtrToStructure<PathTargetInfo>(path.TargetInfo + t * targetSize);
                    if (target.DisplayId != displayId) continue;
                    // Reads the details block, changes only Scaling, and writes it back in place,
                    // so the rest of the configuration goes back to the driver as it was read.
                    var info = Marshal.PtrToStructure<AdvancedTargetInfo>(target.Details);
                    info.Scaling = ScalingGpuToNative;
                    Marshal.StructureToPtr(info, target.Details, false);
                    found = true;
                    break;
                }
            }
            if (!found) { detail = "The primary display was not found in the NVIDIA display configuration."; return false; }

            // The whole configuration, every path, is submitted, not just the changed target.
            status = set(count, paths, DisplayConfigSaveToPersistence);
            if (status != 0) { detail = $"NVAPI SetDisplayConfig failed ({status})."; return false; }
            detail = "NVIDIA GPU scaling set to full panel.";
            return true;
        }
        finally
        {
            foreach (var block in allocations) Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>The driver's EDID timing for the panel's preferred resolution.</summary>
    public bool TryGetNativeTiming(uint displayId, out NvApiNativeTiming timing)
    {
        timing = default;
        var fn = Get<GetTimingFn>(IdGetTiming);
        // The resolution comes from Win32DisplayApi rather than from NVAPI: it finds the primary
        // device and that device's preferred mode.
        var display = Win32DisplayApi.Instance;
        if (fn is null || !display.TryFindPrimaryDevice(out var device, out _)) return false;
        if (display.TryGetPreferredMode(device) is not { } preferred) return false;
        // The requested refresh is the highest rate listed at the preferred size; for example, 60,
        // 120 and 144 Hz at 2560x1440 gives 144. With no matching mode it falls back to 60.
        int rate = display.EnumerateModes(device)
            .Where(m => m.Width == preferred.Width && m.Height == preferred.Height)
            .Select(m => m.Frequency).DefaultIfEmpty(60).Max();

        var input = new TimingInput
        {
            Version = Version<TimingInput>(1),
            Width = (uint)preferred.Width,
            Height = (uint)preferred.Height,
            Rr = rate,
            Type = TimingOverrideEdid,
        };
        // Name must be a 40-element array so the marshaller can copy the by-value field in and
        // out.
        var t = new NvTiming { Name = new byte[40] };
        // A zero HTotal or VTotal is rejected here, which also keeps the division below from
        // dividing by zero.
        if (fn(displayId, ref input, ref t) != 0 || t.HTotal == 0 || t.VTotal == 0) return false;
        // When the driver gives no whole-Hz rate, it is derived from the pixel clock in 10 kHz
        // units. For example, Pclk 14850 with HTotal 2200 and VTotal 1125 gives 148,500,000 /
        // 2,475,000 = 60 Hz.
        int refresh = t.Rr > 0 ? t.Rr : (int)Math.Round(t.Pclk * 10_000.0 / (t.HTotal * t.VTotal));
        timing = new NvApiNativeTiming(t.HVisible, t.HFrontPorch, t.HSyncWidth, t.HTotal,
            t.VVisible, t.VFrontPorch, t.VSyncWidth, t.VTotal, refresh, t.HSyncPol, t.VSyncPol);
        return true;
    }

    /// <summary>
    /// Asks the query export for the function pointer of id. Returns null when TryInitialize has
    /// not set up the query delegate, or when the driver returns no pointer for that id.
    /// </summary>
    private T? Get<T>(uint id) where T : Delegate
    {
        if (_query is null) return null;
        IntPtr fn = _query(id);
        return fn == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(fn);
    }

    /// <summary>MAKE_NVAPI_VERSION: the struct size with the version in the high word.</summary>
    private static uint Version<T>(int version) => (uint)Marshal.SizeOf<T>() | (uint)(version << 16);

    private static IntPtr Alloc(List<IntPtr> allocations, int size)
    {
        // A size of zero, such as a path with no targets, still gets a one-byte block, so a valid
        // pointer is handed over.
        IntPtr block = Marshal.AllocHGlobal(Math.Max(size, 1));
        allocations.Add(block);
        // AllocHGlobal does not clear memory, so the block is zero-filled to leave every field
        // that is not written explicitly at zero.
        Marshal.Copy(new byte[Math.Max(size, 1)], 0, block, Math.Max(size, 1));
        return block;
    }
}
