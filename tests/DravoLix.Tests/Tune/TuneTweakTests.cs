/*
 * Drives one concrete tweak of each base kind through detect, apply, detect, revert and detect
 * against in-memory facades. It checks the live value each step leaves behind and that revert
 * drops the saved snapshot. Further tests cover the DNS tweak's round trip from both DHCP and
 * static settings, the memory-profile fact's four outcomes, the standby-list thresholds together
 * with the tweak that reports them, and the conversion of GPU driver versions. All tweak state
 * goes through a file-backed store in a per-instance temporary directory.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;
using DravoLix.Modules.Tune.Tweaks.Latency;
using DravoLix.Modules.Tune.Tweaks.Network;
using DravoLix.Modules.Tune.Tweaks.Network.Support;
using DravoLix.Modules.Tune.Tweaks.StorageMemory;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;
using DravoLix.Modules.Tune.Tweaks.Windows;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Tune;

public sealed class TuneTweakTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-tune-").FullName;
    private readonly FileTweakStateStore _store;
    /// <summary>
    /// Reports elevation, so machine-wide tweaks are not refused for lack of rights.
    /// </summary>
    private readonly FakeElevation _elevated = new(true);

    /// <summary>
    /// Built in the constructor because it needs _dir, which the field initializers have already
    /// set by then.
    /// </summary>
    public TuneTweakTests() => _store = new FileTweakStateStore(new TempAppPaths(_dir));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each string picks a case in Arrange. Any value other than the first four falls to its
    /// default branch, the adapter registry tweak.
    /// </summary>
    public static TheoryData<string> BaseKinds => new() { "registry", "service", "power-setting", "power-scheme", "adapter-registry" };

    /// <summary>A tweak of each base, its live state as the fake facade holds it, and that state before and after apply.</summary>
    private (IApplicableTweak Tweak, Func<object> Live, object Before, object After) Arrange(string kind)
    {
        var registry = new FakeRegistry();
        switch (kind)
        {
            case "registry":
                // Seeded at 0 so the first detect finds the tweak not applied; apply is expected
                // to write 1.
                registry.Set(TweakRegistryHive.CurrentUser, GameModeTweak.SubKeyPath, GameModeTweak.ValueName, 0, TweakRegistryValueKind.DWord);
                return (GameModeTweak.Create(_store, registry, _elevated),
                    () => registry.Get(TweakRegistryHive.CurrentUser, GameModeTweak.SubKeyPath, GameModeTweak.ValueName)!, 0, 1);
            case "service":
                // The WSearch service starts Automatic, and apply should leave it Disabled.
                var services = new FakeServices { Modes = { ["WSearch"] = TweakServiceStartMode.Automatic } };
                return (SearchIndexingTweak.Create(_store, services, _elevated),
                    () => services.Modes["WSearch"], TweakServiceStartMode.Automatic, TweakServiceStartMode.Disabled);
            case "power-setting":
                // The AC and DC indexes both start at 0, and apply is expected to set both to 1.
                var plan = new FakePowerPlan { Values = { [CStatesIdleDisableTweak.IdleDisableSetting] = (0u, 0u) } };
                return (CStatesIdleDisableTweak.Create(_store, plan, _elevated),
                    () => plan.Values[CStatesIdleDisableTweak.IdleDisableSetting], (0u, 0u), (1u, 1u));
            case "power-scheme":
                // High performance is not installed, so apply creates a copy and revert deletes it.
                var balanced = Guid.NewGuid();
                var schemes = new FakePowerSchemes(balanced);
                // The live reading pairs two facts: whether the original scheme is still active,
                // and how many schemes are installed. It reads (true, 1) before apply and (false,
                // 2) once the copy exists and is active.
                return (new PerformancePowerPlanTweak(_store, schemes),
                    () => (schemes.Active == balanced, schemes.Installed.Count), (true, 1), (false, 2));
            default:
                var path = FakeAdapters.Ethernet.TcpipInterfaceSubKeyPath;
                // Neither value exists beforehand. Apply writes 1 to both under the adapter's
                // TCP/IP interface key, and revert must delete them again. The casts give the
                // expected tuples object elements, the same tuple type as the live reading, so
                // Assert.Equal can compare them element by element.
                return (NagleTweak.Create(_store, new FakeAdapters(), registry, _elevated),
                    () => (registry.Get(TweakRegistryHive.LocalMachine, path, NagleTweak.TcpNoDelayValueName),
                           registry.Get(TweakRegistryHive.LocalMachine, path, NagleTweak.TcpAckFrequencyValueName)),
                    (null as object, null as object), (1 as object, 1 as object));
        }
    }

    [Theory]
    [MemberData(nameof(BaseKinds))]
    public async Task EachKindOfTweakIsDetectedAppliedAndRevertedThroughItsFacade(string kind)
    {
        var (tweak, live, before, after) = Arrange(kind);

        Assert.Equal(TweakState.NotApplied, (await tweak.DetectAsync()).State);
        Assert.True((await tweak.ApplyAsync()).Success);
        // Before and After are boxed objects, so Assert.Equal compares them with Equals. This
        // works for ints, enums and tuples alike.
        Assert.Equal(after, live());
        Assert.Equal(TweakState.Applied, (await tweak.DetectAsync()).State);

        Assert.True((await tweak.RevertAsync()).Success);
        Assert.Equal(before, live());
        Assert.Equal(TweakState.NotApplied, (await tweak.DetectAsync()).State);
        // Revert must also delete the tweak's saved snapshot from the store.
        Assert.Null(await _store.LoadAsync(tweak.Id));
    }

    [Theory]
    [InlineData(DnsConfigurationSource.Dhcp, new[] { "192.168.1.1" })]
    [InlineData(DnsConfigurationSource.Static, new[] { "192.0.2.53", "192.0.2.54" })]
    public async Task DnsApplyPinsThePublicPairAndRevertPutsBackTheRouteItFound(DnsConfigurationSource source, string[] servers)
    {
        var dns = new FakeDns(new DnsConfiguration(source, servers));
        var tweak = new DnsTweak(_store, new FakeAdapters(), dns, _elevated);

        Assert.True((await tweak.ApplyAsync()).Success);
        Assert.Equal(DnsConfigurationSource.Static, dns.Current.Source);
        // Whatever the starting configuration, apply pins the tweak's own default server pair as
        // static.
        Assert.Equal(DnsTweak.DefaultServers, dns.Current.ServerAddresses);
        Assert.Equal(TweakState.Applied, (await tweak.DetectAsync()).State);

        Assert.True((await tweak.RevertAsync()).Success);
        // Revert restores what apply found. The DHCP case comes back through RestoreDhcp, whose
        // fixed server list matches. The static case comes back by setting the saved servers
        // again, since only that call produces a static source in FakeDns.
        Assert.Equal(source, dns.Current.Source);
        Assert.Equal(servers, dns.Current.ServerAddresses);
        Assert.Equal(TweakState.NotApplied, (await tweak.DetectAsync()).State);
    }

    [Theory]
    [InlineData(false, 3200, 3200, SystemFactStatus.Unknown, TweakState.Unknown)]
    [InlineData(true, null, 3200, SystemFactStatus.Unknown, TweakState.Unknown)]
    [InlineData(true, 2133, 3200, SystemFactStatus.Suboptimal, TweakState.NotApplied)]
    [InlineData(true, 3600, 2133, SystemFactStatus.Optimal, TweakState.Applied)]
    public async Task MemoryProfileFactReadsEachStateItCanReport(bool found, int? configured, int? rated, SystemFactStatus status, TweakState state)
    {
        var module = new MemoryModuleReading("Vendor", "KIT-1", 16L << 30, configured, rated, MemoryGeneration.Ddr4);
        // Each reading holds two modules that differ only in configured speed, the second at 3600.
        // Traced: a null configured speed on the first gives Unknown even though the second is
        // known. A first module at 2133 against a rating of 3200 is enough for Suboptimal,
        // although the second runs above the rating. A rating of 2133 with both modules at 3600
        // gives Optimal.
        var reading = found ? new MemoryProbeReading(true, [module, module with { ConfiguredSpeedMtps = 3600 }]) : MemoryProbeReading.NotFound;
        var tweak = new MemoryProfileDetectTweak(new FakeMemoryProfile(reading));

        Assert.Equal(status, (await tweak.ReadFactAsync()).Status);
        // The tweak state follows the fact: Optimal maps to Applied, Suboptimal to NotApplied, and
        // Unknown to Unknown.
        Assert.Equal(state, (await tweak.DetectAsync()).State);
    }

    [Theory]
    [InlineData(null, 2048UL, StandbyListReason.AvailableMemoryUnavailable, TweakState.Unknown)]
    [InlineData(1024UL, 4096UL, StandbyListReason.FreeMemoryAboveThreshold, TweakState.Applied)]
    [InlineData(512UL, null, StandbyListReason.StandbyListSizeUnavailable, TweakState.Unknown)]
    [InlineData(512UL, 1024UL, StandbyListReason.StandbyListBelowThreshold, TweakState.Applied)]
    [InlineData(512UL, 1025UL, StandbyListReason.ThresholdsMet, TweakState.NotApplied)]
    public async Task StandbyListAdvisorClearsOnlyWithLowFreeMemoryAndALargeStandbyList(
        ulong? availableMb, ulong? standbyMb, StandbyListReason reason, TweakState state)
    {
        // Lifted multiplication keeps a null reading null, so the unavailable cases reach both the
        // policy and the doubles as null.
        ulong? available = availableMb * StandbyListPolicy.BytesPerMegabyte;
        ulong? standby = standbyMb * StandbyListPolicy.BytesPerMegabyte;

        // Total memory is 16 GiB here and in FakeMemoryStatus. The cases place the thresholds:
        // 1024 MB free is too much free memory, while 512 MB is low enough. A standby list of 1024
        // MB is still below its threshold, while 1025 MB meets it.
        var decision = StandbyListPolicy.Default.Evaluate(new MemoryPressureSample(16UL << 30, available, standby, DateTimeOffset.UtcNow));
        var tweak = new StandbyListCleanerDetectTweak(new FakeMemoryStatus(available), new FakeStandbyList(standby));

        Assert.Equal(reason, decision.Reason);
        Assert.Equal(reason == StandbyListReason.ThresholdsMet ? StandbyListAction.Clear : StandbyListAction.NoAction, decision.Action);
        // The tweak reports Applied when no clearing is called for, NotApplied only when both
        // thresholds are met, and Unknown when a reading is missing.
        Assert.Equal(state, (await tweak.DetectAsync()).State);
    }

    /// <summary>
    /// In these cases one vendor's Windows-style version is rewritten into a shorter number and
    /// another's is returned unchanged. A third vendor's gives null, and text that is not a version
    /// also gives null.
    /// </summary>
    [Theory]
    [InlineData(GpuVendor.Nvidia, "31.0.15.5222", "552.22")]
    [InlineData(GpuVendor.Intel, "31.0.101.5186", "31.0.101.5186")]
    [InlineData(GpuVendor.Amd, "31.0.24033.1003", null)]
    [InlineData(GpuVendor.Nvidia, "not a version", null)]
    public void GpuDriverVersionIsTheVendorsOwnNumberWhereItCanBeDerived(GpuVendor vendor, string windowsVersion, string? expected)
        => Assert.Equal(expected, GpuDriverVersionParser.ToVendorVersion(vendor, windowsVersion));
}
