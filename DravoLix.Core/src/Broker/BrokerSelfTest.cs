/*
 * Defines a diagnostic registry tweak that writes DWORD 1 under the application's own
 * local-machine key. It lets the background service prove that it can apply and revert
 * machine-wide changes without touching any Windows setting.
 */
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Broker;

public static class BrokerSelfTest
{
    public const string TweakId = "diagnostics.broker-selftest";
    public const string SubKeyPath = @"SOFTWARE\Tier1Settings\DravoLix";
    public const string ValueName = "BrokerSelfTest";

    /// <summary>
    /// Each call wraps the shared Definition in a new RegistryTweakBase bound to the given state
    /// store, with both remaining arguments null.
    /// </summary>
    public static IApplicableTweak Create(ITweakStateStore stateStore) =>
        new RegistryTweakBase(Definition, stateStore, null, null);

    public static RegistryTweakDefinition Definition { get; } = new(
        TweakId,
        "Broker self-test",
        TweakCategory.Windows,
        TweakRisk.Safe,
        "Diagnostic only: writes a value under DravoLix's own registry key to prove the background service can apply and revert machine-wide changes. Changes no Windows setting.",
        "https://suite-vendor.example/suite/",
        TweakRegistryHive.LocalMachine,
        SubKeyPath,
        ValueName,
        1,
        TweakRegistryValueKind.DWord);
}
