/*
 * Tests the stretch feature on top of the fakes. The display service finds the native mode and
 * stretch modes, applies only after a test change passes, and is reverted by the auto-revert
 * guard. The scaling service writes only to the matching vendor's adapters. The free tier is
 * limited to one custom resolution. EDID overrides keep valid checksums. Custom resolutions go
 * through the EDID route and are offered as stretch modes. Auto mode switches per game. Display is
 * always initialized before use, and EdidWith builds synthetic EDID bytes for the override tests.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Stretch;

public sealed class StretchTests
{
    private static readonly RawDisplayMode Native60 = new(1920, 1080, 32, 60);
    private static readonly RawDisplayMode Native144 = new(1920, 1080, 32, 144);
    private static readonly RawDisplayMode Stretch144 = new(1280, 960, 32, 144);

    /// <summary>
    /// Lists both rates at 1920x1080 and 1280x960, a 16-bit 1280x960 mode, and 1024x768 at 60 Hz
    /// only. Preferred gives the native size.
    /// </summary>
    private static FakeDisplayApi Api(RawDisplayMode current) => new()
    {
        Modes =
        {
            Native60, Native144,
            new(1280, 960, 32, 60), Stretch144, new(1280, 960, 16, 144),
            new(1024, 768, 32, 60),
        },
        Current = current,
        Preferred = new PreferredDisplayMode(1920, 1080, DisplayConnection.DisplayPort),
    };

    private static DisplayService Display(FakeDisplayApi api)
    {
        var display = new DisplayService(api, new NullLog());
        display.Initialize();
        return display;
    }

    /// <summary>
    /// Native is the preferred size at its highest listed rate, 144 Hz, even though the desktop
    /// sits at 60 Hz. 1280x960 is offered once, at 32 bits and 144 Hz. 1024x768 has only a 60 Hz
    /// mode, so it is offered at 60.
    /// </summary>
    [Fact]
    public void Initialize_ResolvesNativeFromPreferredMode_AndListsStretchModesAtNativeRate()
    {
        // The desktop sits at a stretched mode; the monitor's preferred mode still gives native.
        var display = Display(Api(current: new RawDisplayMode(1280, 960, 32, 60)));

        Assert.Equal(Native144, display.NativeMode);
        Assert.Equal("preferred", display.NativeSource);
        Assert.Equal(DisplayConnection.DisplayPort, display.Connection);
        Assert.Equal(
            new[] { Stretch144, new RawDisplayMode(1024, 768, 32, 60) },
            display.GetAvailableStretchModes(StretchCandidates.All));
    }

    [Theory]
    [InlineData(DisplayChangeOutcome.Successful, true)]
    [InlineData(DisplayChangeOutcome.BadMode, false)]
    public void Apply_ReachesTheDriverOnlyAfterItsTestPasses(DisplayChangeOutcome test, bool applied)
    {
        var api = Api(Native144);
        var display = Display(api);
        // Set after Initialize so only Apply's test step sees the outcome; on BadMode, Apply
        // returns that outcome and never calls ApplyChange.
        api.TestOutcome = test;

        var result = display.Apply(Stretch144);

        Assert.Equal(applied, result.Success);
        Assert.Equal(test, result.Outcome);
        Assert.Equal(applied ? new[] { Stretch144 } : Array.Empty<RawDisplayMode>(), api.Applied);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StretchedMode_IsRevertedToNativeByTheGuard_UnlessConfirmed(bool confirmed)
    {
        var api = Api(Native144);
        var display = Display(api);
        var scheduler = new FakeScheduler();
        var guard = new AutoRevertGuard(scheduler);

        Assert.True(display.Apply(Stretch144).Success);
        guard.Arm(() => display.RevertToNative(), 15);
        if (confirmed) guard.Confirm();
        // Confirm cancels the scheduled revert, so Elapse skips it and the stretched mode stays;
        // unconfirmed, the revert restores Native144.
        scheduler.Elapse();

        // The guard's 15 is seconds: exactly one revert is scheduled, with a 15 s delay.
        Assert.Equal(TimeSpan.FromSeconds(15), scheduler.Scheduled.Single().Delay);
        Assert.Equal(confirmed ? Stretch144 : Native144, api.Current);
    }

    [Fact]
    public void Guard_ArmedAgain_RunsOnlyTheLatestRevert()
    {
        var scheduler = new FakeScheduler();
        var guard = new AutoRevertGuard(scheduler);
        var runs = new List<int>();

        guard.Arm(() => runs.Add(1), 15);
        // Arming again cancels the earlier revert, so only the second action runs.
        guard.Arm(() => runs.Add(2), 15);
        scheduler.Elapse();

        Assert.Equal(new[] { 2 }, runs);
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 3080", ScalingResult.Written, "0000")]
    [InlineData("Intel(R) UHD Graphics 770", ScalingResult.Unsupported, null)]
    public void FullPanelScaling_IsWrittenOnlyToTheDisplayVendorsAdapters(string adapter, ScalingResult expected, string? sub)
    {
        var registry = new FakeScalingRegistry
        {
            Adapters =
            {
                new("0000", "NVIDIA NVIDIA GeForce RTX 3080"),
                new("0001", "Advanced Micro Devices, Inc. AMD Radeon RX 6800"),
                new("0002", "Intel Corporation Intel(R) UHD Graphics 770"),
            },
        };
        var scaling = new ScalingService(new FakeGpuProbe(), registry);
        // The vendor comes from the adapter string; for the NVIDIA row only adapter "0000" gets
        // written, with value 3, while Intel writes nothing and reports Unsupported.
        scaling.DetectVendor(adapter);

        Assert.Equal(expected, scaling.TrySetFullPanelScaling(out _));
        Assert.Equal(sub is null ? Array.Empty<(string, int)>() : new[] { (sub, 3) }, registry.Writes);
    }

    [Theory]
    [InlineData(false, LicenseTier.Free, true)]
    [InlineData(true, LicenseTier.Free, false)]
    [InlineData(true, LicenseTier.Pro, true)]
    public void FreeTier_HoldsOneCustomResolution(bool hasOther, LicenseTier tier, bool allowed)
    {
        var status = new LicenseStatus(tier, null, false);
        // Free with no other custom resolution may create one; Free with one already present may
        // not; Pro may regardless.
        Assert.Equal(allowed, new StretchTierPolicy().CanCreateCustomResolution(hasOther, status));
    }

    /// <summary>
    /// Three unused descriptor slots let the modes fit in the base block. With none and no
    /// extension, a new block is added. With a CTA block present, its free space is used.
    /// </summary>
    [Theory]
    [InlineData(3, 0, "dummy-descriptor")]
    [InlineData(0, 0, "new-block")]
    [InlineData(0, 1, "cta-free-slot")]
    public void EdidOverride_KeepsEveryBlockChecksumValid(int dummySlots, int ctaBlocks, string strategy)
    {
        var edid = EdidWith(dummySlots, ctaBlocks);
        var modes = new[] { new EdidEditor.Mode(1280, 960, 60), new EdidEditor.Mode(1440, 1080, 60) };

        Assert.True(EdidEditor.TryBuildOverride(edid, modes, out var blocks, out _, out var used));

        Assert.Equal(strategy, used);
        // Each 128-byte block must sum to 0 mod 256.
        Assert.All(blocks.Values, b => Assert.Equal(0, b.Sum(x => x) % 256));
        if (strategy != "dummy-descriptor")
        {
            Assert.Equal(modes, EdidEditor.DecodeCtaModes(blocks[1]));
            // For the extension strategies, the added modes decode back from block 1 in order.
            Assert.Equal(1, blocks[0][126]);                 // the base block counts its one extension
        }
    }

    [Fact]
    public void CustomResolution_OnNonNvidiaPanel_GoesThroughTheEdidOverride_AndIsRemoved()
    {
        var registry = new FakeEdidRegistry { Edid = EdidWith(dummySlots: 3, ctaBlocks: 0) };
        var coordinator = EdidCoordinator(Display(Api(Native144)), registry, out var nv);

        // The NVIDIA fakes all fail, so the coordinator takes the EDID route.
        var created = coordinator.Create(1152, 864, 0);

        Assert.False(nv.Available);
        Assert.True(created.Success, created.Detail);
        Assert.Equal(("edid", "dummy-descriptor"), (created.Route, created.Strategy));
        Assert.Equal("1152x864x144", registry.CustomModes);   // 0 Hz takes the native rate
        Assert.Equal(1, registry.Restarts);
        Assert.True(coordinator.HasCustomResolution(1152, 864));
        // The only custom resolution is this size, so there is no other one.
        Assert.False(coordinator.HasOtherCustomResolution(1152, 864));

        Assert.True(coordinator.Remove().Success);
        Assert.Null(registry.Override);
        // Remove clears the override written through the registry fake and leaves no active custom
        // resolution.
        Assert.False(coordinator.HasActiveCustomResolution);
    }

    [Fact]
    public void CreatedCustomResolution_IsOfferedAsAStretchMode_UntilRemoved()
    {
        var api = Api(Native144);
        var display = Display(api);
        var coordinator = EdidCoordinator(display, new FakeEdidRegistry { Edid = EdidWith(dummySlots: 3, ctaBlocks: 0) }, out _);
        var created = new RawDisplayMode(1280, 1080, 32, 144);
        api.Modes.Add(created);   // the display lists the size once the override is written

        Assert.True(coordinator.Create(1280, 1080, 0).Success);
        // The created size is offered only while CustomSizes holds it; after Remove the same mode
        // list no longer offers it.
        Assert.Contains(created, display.GetAvailableStretchModes(StretchCandidates.All.Union(coordinator.CustomSizes)));

        Assert.True(coordinator.Remove().Success);
        Assert.DoesNotContain(created, display.GetAvailableStretchModes(StretchCandidates.All.Union(coordinator.CustomSizes)));
    }

    /// <summary>
    /// Wires the EDID and NVIDIA services to the display's primary device; with no NVIDIA adapter
    /// or API, only the EDID route can succeed.
    /// </summary>
    private static CustomResolutionCoordinator EdidCoordinator(DisplayService display, FakeEdidRegistry registry, out NvScalingService nv)
    {
        var edid = new EdidOverrideService(registry, new NullLog());
        edid.Initialize(display.PrimaryDeviceName);
        var nvCustom = new NvCustomDisplayService(new NoNvidiaAdapter(), new NullLog());
        nvCustom.Initialize(display.PrimaryDeviceString);
        nv = new NvScalingService(new UnavailableNvApi());
        nv.Initialize();
        return new CustomResolutionCoordinator(display, nv, edid, nvCustom, new NullLog());
    }

    [Theory]
    [InlineData("1280x960", true)]
    [InlineData(null, false)]
    public void AutoMode_AppliesTheGamesStretchProfileOnStart_AndRestoresNativeOnExit(string? blob, bool switches)
    {
        var api = Api(Native144);
        var display = Display(api);
        var detection = new FakeDetection();
        var settings = blob is null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["stretch"] = blob };
        // The profile is keyed "cs2.exe" while detection reports "CS2.exe", so the lookup must
        // ignore letter case for the switch to happen.
        var store = new MemoryProfiles(new GameProfile("cs2.exe", settings));
        var scaling = new ScalingService(new FakeGpuProbe(), new FakeScalingRegistry());
        var nv = new NvScalingService(new UnavailableNvApi());
        using var controller = new StretchAutoModeController(new GameWatchList(detection), store, display, scaling, nv,
            new NullTelemetry(), new NullLog());
        var applied = new List<(string, int, int, int)>();
        controller.GameProfileApplied += (exe, w, h, hz) => applied.Add((exe, w, h, hz));
        controller.SetEnabled(true);

        detection.Start("CS2.exe");
        // The profile gives only the size, and the mode is applied at the native 144 Hz.
        Assert.Equal(switches ? Stretch144 : Native144, api.Current);
        Assert.Equal(switches ? new[] { ("CS2.exe", 1280, 960, 144) } : Array.Empty<(string, int, int, int)>(), applied);

        detection.Exit("CS2.exe");
        Assert.Equal(Native144, api.Current);
        // With a profile: one change to stretch and one back to native. Without one, no change at
        // all, because the desktop was already native.
        Assert.Equal(switches ? 2 : 0, api.Applied.Count);
    }

    /// <summary>
    /// A 1920x1080@60 base block (its preferred timing at offset 54), <paramref name="dummySlots"/>
    /// unused descriptors and the rest monitor-name descriptors, plus empty CTA-861 blocks.
    /// </summary>
    private static byte[] EdidWith(int dummySlots, int ctaBlocks)
    {
        // One 128-byte base block plus one per CTA extension.
        var edid = new byte[128 * (1 + ctaBlocks)];
        new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }.CopyTo(edid, 0);
        new byte[] { 0x02, 0x3A, 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40, 0x58, 0x2C, 0x45, 0x00, 0x80, 0x38, 0x74, 0x00, 0x00, 0x1E }
            .CopyTo(edid, 54);
        // Offsets of the three descriptors after the preferred timing; the byte 3 into each is the
        // tag that marks a descriptor unused or not.
        int[] slots = { 72, 90, 108 };
        for (int i = 0; i < slots.Length; i++) edid[slots[i] + 3] = i < dummySlots ? (byte)0x10 : (byte)0xFC;
        // Byte 126 of the base block holds the extension count.
        edid[126] = (byte)ctaBlocks;
        for (int b = 0; b <= ctaBlocks; b++)
        {
            int o = b * 128;
            // Gives each extension block a CTA-861 header.
            if (b > 0) { edid[o] = 0x02; edid[o + 1] = 0x03; edid[o + 2] = 4; }
            // Sets byte 127 so the block sums to 0 mod 256: if the first 127 bytes sum to 300, 300
            // % 256 = 44 and the byte is 212. The outer % 256 turns 256 into 0 when the sum is
            // already a multiple of 256.
            edid[o + 127] = (byte)((256 - edid.Skip(o).Take(127).Sum(x => x) % 256) % 256);
        }
        return edid;
    }
}
