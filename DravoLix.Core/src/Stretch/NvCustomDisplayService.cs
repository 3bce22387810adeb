using DravoLix.Core.Platform;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

/// <summary>
/// Manages the NVIDIA driver's custom-resolution registry entry (CustomDisplay) of the
/// primary adapter.
///
/// The per-mode parameters come from the driver's OWN record template (stashed, or adopted from
/// an existing CustomDisplay blob). We reuse that record and only patch the currently desired
/// width/height — e.g. the user-selected stretch target. Without a template, a record is built
/// from the panel's NVAPI native timing and stashed as the template.
/// </summary>
public sealed class NvCustomDisplayService
{
    private readonly INvidiaAdapterRegistryFacade _registry;
    private readonly ILog _log;

    private const int RecordSize = 0x130;        // 304 bytes — one driver mode record
    private const int BufferSize = 9984;         // size value the driver writes (39 x 256, sparse)

    public string? AdapterKeyPath { get; private set; }
    public string? AdapterSub { get; private set; }

    public bool Available => AdapterKeyPath is not null;

    public NvCustomDisplayService(INvidiaAdapterRegistryFacade registry, ILog log)
    {
        _registry = registry;
        _log = log;
    }

    public void Initialize(string? primaryDeviceString)
    {
        if (_registry.TryFindAdapter(primaryDeviceString, out var keyPath, out var sub))
        {
            AdapterKeyPath = keyPath;
            AdapterSub = sub;
        }
        else
        {
            AdapterKeyPath = null;
            AdapterSub = null;
        }
    }

    /// <summary>The (width,height) custom modes currently registered. Empty if unavailable.</summary>
    public List<(int Width, int Height)> ListCustomModes()
    {
        var list = new List<(int, int)>();
        var b = ReadCustomDisplay();
        if (b is null) return list;
        // A blob shorter than one record yields an empty list, because the loop only runs while a
        // whole record fits.
        for (int off = 0; off + RecordSize <= b.Length; off += RecordSize)
        {
            // Records are read back to back in RecordSize steps; the first slot that lacks the
            // 0x03 0x11 header ends the scan, so zero padding after the last record is never
            // parsed as a mode.
            if (b[off] != 0x03 || b[off + 1] != 0x11) break; // ff-header
            int w = (int)ReadU32(b, off + 0x08);
            int h = (int)ReadU32(b, off + 0x0C);
            // Sizes above 7680x4320 or at zero are skipped as padding or junk, and a repeated
            // width/height pair is listed once.
            if (w > 0 && w <= 7680 && h > 0 && h <= 4320 && !list.Contains((w, h))) list.Add((w, h));
        }
        return list;
    }

    public byte[]? ReadCustomDisplay() => AdapterKeyPath is null ? null : _registry.ReadCustomDisplay(AdapterKeyPath);

    /// <summary>
    /// Sets the custom mode for width x height by patching the DRIVER'S OWN record template
    /// (or, without one, a record built from the native timing). The record replaces the
    /// whole 9984-byte buffer, written sparsely to match the driver format.
    /// </summary>
    public bool SetActiveCustomMode(int width, int height,
        NvApiNativeTiming? nativeTiming, byte[]? monitorId, out string detail)
    {
        detail = string.Empty;
        if (AdapterKeyPath is null) { detail = "NVIDIA adapter key not resolved."; return false; }

        byte[] rec;
        var template = GetTemplateRecord();
        if (template is not null)
        {
            // The template is cloned so the patch below leaves the stashed or adopted bytes
            // untouched.
            rec = (byte[])template.Clone();
            // patch desired size: active mode (+0x08/+0x0c) + mode structs (+0x24/+0x28, +0x34/+0x38)
            foreach (int off in new[] { 0x08, 0x24, 0x34 }) WriteU32(rec, off, (uint)width);
            // Only the size fields are patched, so every timing byte the driver wrote is kept
            // exactly as it was.
            foreach (int off in new[] { 0x0c, 0x28, 0x38 }) WriteU32(rec, off, (uint)height);
        }
        else if (nativeTiming is { } nt && monitorId is { Length: 4 })
        {
            rec = BuildRecordFromScratch(width, height, nt, monitorId);
            // The generated record becomes the stashed template, so later calls patch this record
            // instead of building another from NVAPI.
            StashTemplate(rec);
            _log.Line($"[stretch] NvCustom: generated record from scratch (native {nt.HVisible}x{nt.VVisible}@{nt.RefreshHz}, hTotal={nt.HTotal} vTotal={nt.VTotal})");
        }
        else
        {
            detail = "Could not read the panel's native timing (NVAPI) to build a custom mode.";
            return false;
        }

        // sparse buffer: record at offset 0, tail zeros (matches the driver's 9984-byte value)
        var buf = new byte[BufferSize];
        // Only one record is copied, so a written buffer always holds exactly one custom mode and
        // replaces any earlier ones.
        Array.Copy(rec, 0, buf, 0, RecordSize);

        _log.Line($"[stretch] NvCustom: setting active custom mode {width}x{height} (native timing tag='{ReadTimingTag(rec)}')");
        if (!_registry.WriteCustomDisplay(AdapterKeyPath, buf, out detail)) return false;

        // AdapterSub is set together with AdapterKeyPath in Initialize, so it is non-null once the
        // key-path check above has passed.
        if (!_registry.RestartAdapter(AdapterSub!, out var restartErr))
        {
            detail = $"CustomDisplay written for {width}x{height}, but adapter restart failed: {restartErr} " +
                     "(a reboot will apply it).";
            // The registry write already succeeded, so a failed restart still returns true; the
            // detail tells the user a reboot will apply it.
            return true;
        }

        detail = $"Set active custom mode {width}x{height} and restarted the NVIDIA adapter.";
        return true;
    }

    public bool RemoveAllCustom(out string detail)
    {
        detail = string.Empty;
        if (AdapterKeyPath is null) { detail = "NVIDIA adapter key not resolved."; return false; }
        if (!_registry.DeleteCustomDisplay(AdapterKeyPath, out detail)) return false;
        // The restart result is ignored because the delete already succeeded.
        _registry.RestartAdapter(AdapterSub!, out _);
        detail = "Removed the custom resolution and restarted the NVIDIA adapter.";
        return true;
    }

    public void DeleteStashedTemplate()
    {
        if (AdapterKeyPath is null) return;
        _registry.DeleteTemplate(AdapterKeyPath);
    }

    /// <summary>The stashed record template of the adapter. When none is stashed yet, adopt the
    /// first record of an existing CustomDisplay blob and stash it: a CustomDisplay blob IS the
    /// driver's own fully-populated record, so cloning it reproduces an exact driver record
    /// WITHOUT NVAPI.</summary>
    private byte[]? GetTemplateRecord()
    {
        if (AdapterKeyPath is null) return null;
        var stashed = _registry.ReadTemplate(AdapterKeyPath);
        // A stashed value counts as a template only if it is exactly one record long and starts
        // with the header byte; anything else falls through to adopting the blob.
        if (stashed is not null && stashed.Length == RecordSize && stashed[0] == 0x03) return stashed;
        var blob = ReadCustomDisplay();
        if (blob is not null && blob.Length >= RecordSize && blob[0] == 0x03 && blob[1] == 0x11)
        {
            var first = new byte[RecordSize];
            Array.Copy(blob, 0, first, 0, RecordSize);
            // The adopted record is stashed at once, so it stays the template even after
            // CustomDisplay is overwritten or deleted.
            _registry.WriteTemplate(AdapterKeyPath, first);
            return first;
        }
        return null;
    }

    private void StashTemplate(byte[] rec) { if (AdapterKeyPath is not null) _registry.WriteTemplate(AdapterKeyPath, rec); }

    /// <summary>Fallback 304-byte builder from scratch (no template available). Synthesizes exactly
    /// one user mode from the driver's NVAPI native timing (the panel's native geometry) and
    /// minimal name/monitor metadata.</summary>
    private static byte[] BuildRecordFromScratch(int width, int height, NvApiNativeTiming t, byte[] monitorId)
    {
        var rec = new byte[RecordSize];
        rec[0] = 0x03; rec[1] = 0x11;                                   // ff-header (monitor version)
        Array.Copy(monitorId, 0, rec, 0x04, 4);
        // mode at offset 0x08
        WriteU32(rec, 0x08, (uint)width);            // resX
        WriteU32(rec, 0x0c, (uint)height);           // resY
        rec[0x10] = 0x15;                            // mode tag / source index
        rec[0x14] = 0x20;                            // 32 bpp
        WriteU32(rec, 0x24, (uint)width);            // DALMODEINFO.HDisplay
        WriteU32(rec, 0x28, (uint)height);           // DALMODEINFO.VDisplay
        WriteU32(rec, 0x34, (uint)width);            // DALTIMING_GENERAL.HDisplay
        WriteU32(rec, 0x38, (uint)height);           // DALTIMING_GENERAL.VDisplay

        // DALTIMING_HDMI (+0x44 ..0x7B) from the driver's native timing
        WriteU32(rec, 0x44, (uint)t.HVisible);
        WriteU32(rec, 0x48, (uint)t.VVisible);
        WriteU32(rec, 0x4c, (uint)t.HVisible);                                              // hBlank = hVisible (drivers emit this)
        WriteU16(rec, 0x50, (ushort)t.HFront);                                              // hFrontPorch
        WriteU16(rec, 0x52, (ushort)t.HSync);                                               // hSyncWidth
        WriteU32(rec, 0x54, (uint)t.HTotal);                                                // hTotal
        WriteU32(rec, 0x58, (uint)t.VVisible);                                              // vActive
        WriteU16(rec, 0x5C, (ushort)t.VFront);
        WriteU16(rec, 0x5E, (ushort)t.VSync);
        WriteU16(rec, 0x60, (ushort)t.VTotal);
        WriteU16(rec, 0x62, 1);                      // wVPolarity = 1
        WriteU16(rec, 0x66, 97);                     // wDotClock (observed constant)
        // The product is computed in long because HTotal x VTotal x refresh can exceed the int
        // range. For example, 2200 x 1125 x 60 = 148,500,000 Hz, which is written below as 14850
        // (10 kHz units) and 148500 (kHz).
        var pixHz = (long)t.HTotal * t.VTotal * t.RefreshHz;
        WriteU32(rec, 0x68, (uint)Math.Round(pixHz / 10000.0));                             // pixel clock (10 kHz units)
        WriteU32(rec, 0x6c, (uint)Math.Round(pixHz / 1000.0));                              // pixel clock (kHz)
        WriteU16(rec, 0x74, (ushort)t.RefreshHz);                                           // wRefreshRate
        WriteU16(rec, 0x76, 85);                                                            // wRefreshRateIndex
        WriteU32(rec, 0x78, (uint)(t.RefreshHz * 1000));                                    // lRefreshRate

        // DALCAP_GENERAL
        rec[0x80] = 0x01; rec[0x82] = 0x03; rec[0x83] = 0x02;                               // IsProgressive|SupportsRefreshRateOverride|SupportsVERTRR
        rec[0x84] = 14;                                                                     // Cmds
        WriteU16(rec, 0x86, 83);                                                            // wRefreshRate_Max

        // Adapter-record constraint block.
        rec[0x89] = 0x1C;
        rec[0x8B] = 0x40;
        var tag = System.Text.Encoding.ASCII.GetBytes($"CUST:{t.HVisible}x{t.VVisible}x{t.RefreshHz}.000Hz");
        // The tag is cut off at the end of the record; the cast zeros keep it NUL-terminated
        // whenever it is shorter than the space left.
        Array.Copy(tag, 0, rec, 0x8C, Math.Min(tag.Length, RecordSize - 0x8C));
        return rec;
    }

    private static string ReadTimingTag(byte[] rec)
    {
        // timing-variant tag at +0x8C (e.g. "CUST:1920x1080x60.000Hz"), up to the first NUL
        int start = 0x8C;
        if (start >= rec.Length) return "?";
        int end = start;
        while (end < rec.Length && rec[end] != 0) end++;
        // If no NUL appears, the tag runs to the end of the record.
        return System.Text.Encoding.ASCII.GetString(rec, start, end - start);
    }

    /// <summary>
    /// All multi-byte fields are little-endian.
    /// </summary>
    private static uint ReadU32(byte[] b, int off) => (uint)(b[off] | b[off+1] << 8 | b[off+2] << 16 | b[off+3] << 24);
    private static void WriteU32(byte[] b, int off, uint v) { b[off] = (byte)(v & 0xff); b[off+1] = (byte)(v >> 8 & 0xff); b[off+2] = (byte)(v >> 16 & 0xff); b[off+3] = (byte)(v >> 24 & 0xff); }
    private static void WriteU16(byte[] b, int off, ushort v) { b[off] = (byte)(v & 0xff); b[off+1] = (byte)(v >> 8 & 0xff); }
}
