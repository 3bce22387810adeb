namespace DravoLix.Core.Stretch;

/// <summary>
/// Pure (no IO) logic for adding custom resolutions to a monitor's EDID.
/// - Picks a timing "template" (pixel clock in 10 kHz units + sync pulse widths) from the
///   base block's first detailed descriptor (the panel's preferred mode).
/// - Writes each requested custom mode into free 18-byte DTD space of a CTA-861 extension block,
///   recomputing checksums.
/// - When no extension block has enough room, falls back to the unused display-descriptor slots
///   (tag 0x10) at offsets 72/90/108 of the base block, writing a raw DTD over each slot used.
/// - As a last resort, appends a new CTA-861 extension block holding up to 6 DTDs and bumps the
///   base block's extension count, as long as the EDID has fewer than 4 blocks.
/// - Reads back the panel's preferred timing for display.
/// All bytes are little-endian within a descriptor; checksum = (256 - (sum & 0xFF)) & 0xFF.
/// </summary>
public static partial class EdidEditor
{
    public const int BlockSize = 128;

    public readonly record struct Mode(int Width, int Height, int RefreshHz);

    private readonly record struct Dtd(int PixelClockKhz, int HActive, int HBlank, int VActive,
        int VBlank, int HFront, int HSync, int VFront, int VSync, byte Flags);

    public static bool TryGetPreferredTiming(byte[] edid, out int hVisible, out int hFront, out int hSync, out int hTotal,
        out int vVisible, out int vFront, out int vSync, out int vTotal, out int refreshHz)
    {
        hVisible = hFront = hSync = hTotal = 0;
        vVisible = vFront = vSync = vTotal = 0;
        refreshHz = 0;
        if (!TryValidate(edid, out _)) return false;
        var dtd = ParseDtd(edid, 54);
        hVisible = dtd.HActive; hFront = dtd.HFront; hSync = dtd.HSync; hTotal = dtd.HActive + dtd.HBlank;
        vVisible = dtd.VActive; vFront = dtd.VFront; vSync = dtd.VSync; vTotal = dtd.VActive + dtd.VBlank;
        if (hVisible <= 0 || vVisible <= 0 || hTotal <= 0 || vTotal <= 0) return false;
        // PixelClockKhz is in kHz, hence the *1000. Example: 148500 kHz over 2200×1125 rounds to
        // 60 Hz.
        refreshHz = (int)Math.Round(dtd.PixelClockKhz * 1000.0 / ((double)hTotal * vTotal));
        return refreshHz > 0;
    }

    /// <summary>
    /// Builds the block→bytes override dictionary that adds <paramref name="modes"/> to a monitor's
    /// EDID. Returns false when no strategy has room for all requested modes.
    /// </summary>
    public static bool TryBuildOverride(byte[] edid, IReadOnlyList<Mode> modes,
        out Dictionary<int, byte[]> overrides, out string detail, out string strategy)
    {
        overrides = new();
        detail = string.Empty;
        strategy = "none";
        if (!TryValidate(edid, out detail)) return false;
        if (modes == null || modes.Count == 0) { detail = "No modes requested."; return false; }

        var baseT = ParseDtd(edid, 54);                       // preferred DTD = panel timing template
        if (baseT.HActive == 0 || baseT.VActive == 0) { detail = "Could not read the panel's preferred timing from EDID."; return false; }

        int totalBlocks = edid.Length / BlockSize;
        int capacitySeen = 0;

        // 1) CTA-861 extension blocks (tag 0x02): the standard home for an EDID > 128 bytes.
        strategy = "cta-free-slot";
        for (int b = 1; b < totalBlocks; b++)
        {
            int bo = b * BlockSize;
            if (edid[bo] != 0x02) continue;                    // only CTA extensions have room for DTDs
            int d = edid[bo + 2];
            if (d < 4 || d > 120) continue;                    // malformed: no valid DTD region
            int start = bo + d;
            int used = 0;
            int p = start;
            // Scanning stops at the first slot whose pixel clock is zero, or when a whole 18-byte
            // slot would run into the checksum byte at offset 127.
            for (; p + 18 <= bo + 127 && (edid[p] | edid[p + 1] << 8) != 0; p += 18) used++;
            // Counts whole slots left before the checksum. Example: d = 4 with two used slots puts
            // p at bo+40, so (127-40)/18 = 4 free.
            int free = (bo + 127 - p) / 18;                    // p left just past the last used slot
            capacitySeen = Math.Max(capacitySeen, free);
            // All requested modes must fit in one block; modes are never split across blocks.
            if (free < modes.Count) continue;

            var newBlock = new byte[BlockSize];
            Array.Copy(edid, bo, newBlock, 0, BlockSize);
            int p2 = p - bo;
            foreach (var m in modes) { WriteDtd(newBlock, p2, m, baseT); p2 += 18; }
            newBlock[127] = Checksum(newBlock);

            // Every other block is still written so the override describes the whole EDID, not
            // just the changed block.
            CopyVerbatimExcept(edid, totalBlocks, overrides, except: b);
            overrides[b] = newBlock;                           // only this block needs to differ from the panel's own EDID
            detail = $"Appended {modes.Count} mode(s) to CTA block {b} (had {used} DTDs, {free} free); writing full {totalBlocks}-block EDID override.";
            return true;
        }

        // 2) Unused display-descriptor slots (tag 0x10) at offsets 72/90/108 in the base block:
        //    a raw 18-byte DTD is written over each slot used.
        strategy = "dummy-descriptor";
        var dummySlots = new List<int>(3);
        foreach (int off in new[] { 72, 90, 108 })
            if (edid[off] == 0x00 && edid[off + 1] == 0x00 && edid[off + 3] == 0x10) dummySlots.Add(off);
        capacitySeen = Math.Max(capacitySeen, dummySlots.Count);

        if (dummySlots.Count >= modes.Count)
        {
            var newBlock = new byte[BlockSize];
            Array.Copy(edid, 0, newBlock, 0, BlockSize);
            // Slots are filled in offset order, so the first mode lands in the lowest unused slot.
            for (int i = 0; i < modes.Count; i++) WriteDtd(newBlock, dummySlots[i], modes[i], baseT);
            newBlock[127] = Checksum(newBlock);

            CopyVerbatimExcept(edid, totalBlocks, overrides, except: 0);
            overrides[0] = newBlock;
            detail = $"Wrote {modes.Count} mode(s) into dummy base-block descriptor slot(s); writing full {totalBlocks}-block EDID override.";
            return true;
        }

        // 3) Append a new CTA-861 extension block holding up to 6 DTDs and bump the base block's
        //    extension count; only EDIDs with fewer than 4 blocks are grown.
        strategy = "new-block";
        // A new block could hold up to 6 modes.
        if (totalBlocks < 4) capacitySeen = Math.Max(capacitySeen, 6);

        // Six DTDs from offset 4 end at byte 112, the most that fit ahead of the checksum.
        if (totalBlocks < 4 && modes.Count <= 6)
        {
            var newBlock = new byte[BlockSize];
            newBlock[0] = 0x02; newBlock[1] = 0x03; newBlock[2] = 4; newBlock[3] = 0x00;  // CTA, rev 3, DTD region at 4, no extra capabilities
            int p = 4;
            foreach (var m in modes) { WriteDtd(newBlock, p, m, baseT); p += 18; }
            newBlock[127] = Checksum(newBlock);

            var newBase = new byte[BlockSize];
            Array.Copy(edid, 0, newBase, 0, BlockSize);
            // The base block's extension count and checksum must match the appended block, or the
            // grown EDID would not line up.
            newBase[126] = (byte)(newBase[126] + 1);           // extension-block count
            newBase[127] = Checksum(newBase);

            CopyVerbatimExcept(edid, totalBlocks, overrides, except: 0);
            overrides[0] = newBase;
            // The new block takes the next index after the existing ones, growing the override by
            // one block.
            overrides[totalBlocks] = newBlock;
            detail = $"Appended {modes.Count} mode(s) to a new CTA extension block (EDID grew {totalBlocks}→{totalBlocks + 1} blocks).";
            return true;
        }

        // A nonzero capacity means a strategy could hold some but not all modes; zero means
        // nothing had room.
        detail = capacitySeen > 0
            ? $"All descriptor slots are full ({modes.Count} custom mode(s) requested, only {capacitySeen} fit). Remove one first."
            : "No descriptor slot has free space for custom timings on this monitor (base and extension blocks are full; 4-block limit reached).";
        return false;
    }

    private static void CopyVerbatimExcept(byte[] edid, int totalBlocks, Dictionary<int, byte[]> overrides, int except)
    {
        for (int b = 0; b < totalBlocks; b++)
        {
            if (b == except) continue;
            var copy = new byte[BlockSize];
            Array.Copy(edid, b * BlockSize, copy, 0, BlockSize);   // identical block => no-op for the override mechanism
            overrides[b] = copy;
        }
    }

    public static List<Mode> DecodeCtaModes(byte[] cta)
    {
        var result = new List<Mode>();
        if (cta.Length < BlockSize || cta[0] != 0x02) return result;
        int d = cta[2];
        for (int p = d; p + 18 <= 127; p += 18)
        {
            int pc = cta[p] | cta[p + 1] << 8;
            if (pc == 0) break;
            var dtd = ParseDtd(cta, p);
            int ht = dtd.HActive + dtd.HBlank;
            int vt = dtd.VActive + dtd.VBlank;
            // The raw clock is in 10 kHz units, hence the *10000 instead of the kHz-based formula
            // in TryGetPreferredTiming.
            int hz = (int)Math.Round(pc * 10000.0 / (ht * vt));
            result.Add(new(dtd.HActive, dtd.VActive, hz));
        }
        return result;
    }

    private static void WriteDtd(byte[] block, int o, Mode m, Dtd baseT)
    {
        int hActive = m.Width, vActive = m.Height;
        // Blanking and sync come from the preferred mode; only the active area and refresh change,
        // so the pixel clock scales with them.
        int hBlank = baseT.HBlank, vBlank = baseT.VBlank;   // keep the panel's own blanking proportions
        int hFront = baseT.HFront, hSync = baseT.HSync, vFront = baseT.VFront, vSync = baseT.VSync;

        int hTotal = hActive + hBlank, vTotal = vActive + vBlank;
        // Gives the clock in 10 kHz units. Example: 2200×1125×60 / 10000 = 14850.
        long pixelClock10Khz = (long)Math.Round(((double)hTotal * vTotal * m.RefreshHz) / 10_000.0);
        if (pixelClock10Khz < 1) pixelClock10Khz = 1;
        // The clamp keeps the value inside the 16-bit field; modes beyond it end up with a lower
        // refresh than requested.
        if (pixelClock10Khz > 65535L) pixelClock10Khz = 65535L;
        block[o] = (byte)(pixelClock10Khz & 0xFF); block[o + 1] = (byte)(pixelClock10Khz >> 8 & 0xFF);

        block[o + 2] = (byte)(hActive & 0xFF);
        block[o + 3] = (byte)(hBlank & 0xFF);
        block[o + 4] = (byte)((hActive >> 8 & 0x0F) << 4 | (hBlank >> 8 & 0x0F));
        block[o + 5] = (byte)(vActive & 0xFF);
        block[o + 6] = (byte)(vBlank & 0xFF);
        block[o + 7] = (byte)((vActive >> 8 & 0x0F) << 4 | (vBlank >> 8 & 0x0F));
        block[o + 8] = (byte)(hFront & 0xFF);
        block[o + 9] = (byte)(hSync & 0xFF);
        block[o + 10] = (byte)((vFront & 0x0F) << 4 | (vSync & 0x0F));
        // Byte 11 holds bits 8–9 of hFront and hSync and bits 4–5 of vFront and vSync; byte 10
        // holds only the low nibbles of the vertical values.
        block[o + 11] = (byte)((hFront >> 8 & 0x03) << 6 | (hSync >> 8 & 0x03) << 4 | (vFront >> 4 & 0x03) << 2 | (vSync >> 4 & 0x03));
        block[o + 12] = (byte)(hActive & 0xFF);           // image size mm = resolution (best-effort)
        block[o + 13] = (byte)(vActive & 0xFF);
        block[o + 14] = (byte)((hActive >> 8 & 0x0F) << 4 | (vActive >> 8 & 0x0F));
        block[o + 15] = 0x00;                              // border
        block[o + 16] = 0x00;
        block[o + 17] = 0x1E;                              // flags: digital separate sync, +hsync +vsync
    }

    private static Dtd ParseDtd(byte[] e, int o)
    {
        int pc = e[o] | e[o + 1] << 8;
        int ha = e[o + 2] | (e[o + 4] & 0xF0) << 4;
        int hb = e[o + 3] | (e[o + 4] & 0x0F) << 8;
        int va = e[o + 5] | (e[o + 7] & 0xF0) << 4;
        int vb = e[o + 6] | (e[o + 7] & 0x0F) << 8;
        int hf = e[o + 8] | (e[o + 11] & 0xC0) << 2;
        int hs = e[o + 9] | (e[o + 11] & 0x30) << 4;
        int vf = (e[o + 10] & 0xF0) >> 4 | (e[o + 11] & 0x0C) << 2;
        int vs = (e[o + 10] & 0x0F) | (e[o + 11] & 0x03) << 4;
        return new Dtd(pc * 10, ha, hb, va, vb, hf, hs, vf, vs, e[o + 17]);
    }

    private static byte Checksum(byte[] block)
    {
        int s = 0;
        // Only bytes 0–126 are summed, so the stored checksum brings the block total to zero mod
        // 256.
        for (int i = 0; i < 127; i++) s += block[i];
        return (byte)((256 - (s & 0xFF)) & 0xFF);
    }
}
