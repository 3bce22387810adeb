namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reports whether the PC has a usable TPM 2.0 - which Windows 11 and the kernel-level
/// anti-cheats of several competitive games require.
/// </summary>
public sealed class TpmDetectTweak : SystemFactTweakBase
{
    public const string TweakId = "detect.tpm";

    private readonly ITpmProbe _probe;

    public TpmDetectTweak(ITpmProbe? probe = null) : base(
        TweakId,
        "TPM 2.0",
        TweakRisk.Safe,
        "Reports whether this PC has a TPM 2.0 security chip switched on. It does nothing for frame " +
        "rate, but Windows 11 and the anti-cheat of several competitive games (Valorant, FACEIT and " +
        "others) refuse to run without it. Almost every CPU from the last several years has one built " +
        "in (Intel PTT, AMD fTPM); it is often simply switched off in the BIOS.",
        articleUrl: "https://guides.example/how-to-enable-tpm-2-0-in-bios/")
    {
        // A null probe falls back to the shared WMI probe instance.
        _probe = probe ?? WmiTpmProbe.Instance;
    }

    protected override Task<SystemFact> ReadFactCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        TpmReading reading = _probe.TryRead();
        // Values are built before any check, so every outcome, including Unknown, carries the raw
        // reading.
        var values = new List<SystemFactValue>
        {
            new("presence", reading.Presence.ToString()),
            new("specVersion", reading.SpecVersion),
            new("isEnabled", reading.IsEnabled?.ToString().ToLowerInvariant()),
            new("isActivated", reading.IsActivated?.ToString().ToLowerInvariant()),
            new("deviceName", reading.DeviceName),
            new("authoritativeQueryDenied", reading.AuthoritativeQueryDenied.ToString().ToLowerInvariant()),
        };

        // Presence is checked first, because the enabled and activated flags mean nothing without
        // a TPM.
        if (reading.Presence == TpmPresence.Unknown)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                "Windows could not be asked about a TPM, so whether this PC has one is unknown.", values));
        }

        if (reading.Presence == TpmPresence.NotPresent)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                "No TPM was found. If your CPU has one built in (Intel PTT or AMD fTPM), it is switched " +
                "off in the BIOS; games whose anti-cheat requires TPM 2.0 will not start until it is on.", values));
        }

        // Present: the fallback device read cannot tell enabled from disabled, so only an explicit
        // false or an unhealthy device counts against it.
        if (reading.IsEnabled == false || reading.IsActivated == false || reading.DeviceStatusOk == false)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                "A TPM is present but not enabled and working. Switch it on in the BIOS (or clear its " +
                "error in Device Manager) before launching games that require it.", values));
        }

        // Only a version starting with "2." is Optimal, using an ordinal comparison. "2.0" passes,
        // "1.2" is Suboptimal, and a missing version is Unknown rather than a failure.
        return Task.FromResult(reading.SpecVersion switch
        {
            null => new SystemFact(TweakId, SystemFactStatus.Unknown,
                "A TPM is present, but its version was not reported, so TPM 2.0 cannot be confirmed.", values),
            var v when v.StartsWith("2.", System.StringComparison.Ordinal) => new SystemFact(TweakId, SystemFactStatus.Optimal,
                $"TPM {v} is present and working.", values),
            var v => new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                $"The TPM is version {v}; Windows 11 and anti-cheats that need a TPM require 2.0.", values),
        });
    }
}
