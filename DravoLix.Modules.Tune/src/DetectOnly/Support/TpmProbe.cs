using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>TPM presence classification.</summary>
public enum TpmPresence
{
    /// <summary>Probe couldn't distinguish.</summary>
    Unknown = 0,

    /// <summary>No usable TPM detected.</summary>
    NotPresent = 1,

    /// <summary>TPM present.</summary>
    Present = 2,
}

/// <summary>Abstracts TPM detection so unit tests don't depend on the host TPM presence.</summary>
public interface ITpmProbe
{
    /// <summary>Returns the current probe reading.</summary>
    TpmReading TryRead();
}

/// <summary>
/// One TPM reading. <see cref="Undeterminable"/> is the value when neither the CIM namespace nor the
/// PnP security-device fallback could be read — not "absent".
/// </summary>
public readonly record struct TpmReading(
    TpmPresence Presence,
    bool? IsEnabled,
    bool? IsActivated,
    string? SpecVersion,
    string? DeviceName,
    bool? DeviceStatusOk,
    bool AuthoritativeQueryDenied)
{
    public static TpmReading Undeterminable { get; } = new(
        TpmPresence.Unknown, null, null, null, null, null, AuthoritativeQueryDenied: false);
}

/// <summary>
/// Reads TPM posture over WMI. The Win32_Tpm namespace is locked down on a standard user token —
/// querying it throws <c>ManagementException</c> with <c>WBEM_E_ACCESS_DENIED</c> — so a failed
/// authoritative read falls back to the PnP security-device entry and the failure is recorded.
/// </summary>
public sealed class WmiTpmProbe : ITpmProbe
{
    public static readonly WmiTpmProbe Instance = new();

    public TpmReading TryRead()
    {
        // Any authoritative answer wins, including a definite NotPresent. The PnP fallback runs
        // only when the CIM query threw.
        var (authoritative, authoritativeDenied) = TryReadWin32Tpm();
        if (authoritative is not null)
            return authoritative.Value;

        var fallback = TryReadSecurityDevice();
        // TryReadWin32Tpm returns no reading only together with the denied flag, so this always
        // records the failed authoritative read on the fallback result.
        return fallback with { AuthoritativeQueryDenied = authoritativeDenied };
    }

    /// <summary>The authoritative read — present, enabled, activated and the spec string.</summary>
    private static (TpmReading? Reading, bool AccessDenied) TryReadWin32Tpm()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftTpm",
                "SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm");

            // Only the first Win32_Tpm instance is read.
            foreach (ManagementBaseObject tpm in searcher.Get())
            {
                return (new TpmReading(
                    Presence: TpmPresence.Present,
                    IsEnabled: tpm["IsEnabled_InitialValue"] as bool?,
                    IsActivated: tpm["IsActivated_InitialValue"] as bool?,
                    SpecVersion: NormalizeSpecVersion(tpm["SpecVersion"] as string),
                    DeviceName: null,
                    DeviceStatusOk: null,
                    AuthoritativeQueryDenied: false), false);
            }

            // A namespace that answers with no instance is a definite "no TPM".
            return (new TpmReading(
                Presence: TpmPresence.NotPresent,
                IsEnabled: null,
                IsActivated: null,
                SpecVersion: null,
                DeviceName: null,
                DeviceStatusOk: null,
                AuthoritativeQueryDenied: false), false);
        }
        catch
        {
            // ManagementException WBEM_E_ACCESS_DENIED on the locked-down namespace is the expected
            // unelevated outcome; anything else lands here too — fall through to the PnP probe.
            return (null, true);
        }
    }

    /// <summary>
    /// The device-manager fallback: the TPM security device's PnP entry, whose name must contain
    /// "Trusted Platform Module". A trailing dotted token in that name is taken as the spec
    /// generation ("Trusted Platform Module 2.0" reads as 2.0). Only reached when the CIM read above
    /// failed.
    /// </summary>
    private static TpmReading TryReadSecurityDevice()
    {
        try
        {
            // No namespace is given here, so the query runs against the default WMI scope rather
            // than the TPM namespace.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Status, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE PNPClass='SecurityDevices'");
            foreach (ManagementBaseObject device in searcher.Get())
            {
                var name = (device["Name"] as string)?.Trim();
                // Other security devices are skipped; the name match ignores case.
                if (name is null || !name.Contains("Trusted Platform Module", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Healthy needs both Status "OK" and a zero ConfigManagerErrorCode; a missing
                // error code counts as zero.
                var healthy = string.Equals(device["Status"] as string, "OK", StringComparison.OrdinalIgnoreCase)
                              && ToErrorCode(device["ConfigManagerErrorCode"]) == 0;

                return new TpmReading(
                    Presence: TpmPresence.Present,
                    IsEnabled: null,
                    IsActivated: null,
                    SpecVersion: SpecVersionFromDeviceName(name),
                    DeviceName: name,
                    DeviceStatusOk: healthy,
                    AuthoritativeQueryDenied: false);
            }

            // No matching device reads as NotPresent, even though the authoritative query could
            // not confirm it.
            return new TpmReading(
                Presence: TpmPresence.NotPresent,
                IsEnabled: null,
                IsActivated: null,
                SpecVersion: null,
                DeviceName: null,
                DeviceStatusOk: null,
                AuthoritativeQueryDenied: false);
        }
        catch
        {
            // A failed fallback is Undeterminable, never NotPresent.
            return TpmReading.Undeterminable;
        }
    }

    private static int ToErrorCode(object? value)
    {
        // Null or unconvertible error codes read as 0, which leaves health to the Status string.
        try { return value is null ? 0 : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>
    /// Picks a dotted-decimal spec generation out of a TPM security-device name. A name without such
    /// a trailing token yields no value rather than a guess, so the PC reads as present but with no
    /// confirmed generation.
    /// </summary>
    internal static string? SpecVersionFromDeviceName(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return null;

        // Only the trailing token counts: earlier tokens may carry other dotted numbers that would
        // otherwise be read as the generation.
        var tokens = deviceName.Trim().Split(' ');
        // A non-blank name, once trimmed, always splits into at least one token, so [^1] exists.
        // "Trusted Platform Module 2.0" gives "2.0"; a trailing "2." is too short and gives null.
        var lastToken = tokens[^1];
        return lastToken.Length >= 3
               && lastToken.Contains('.', StringComparison.Ordinal)
               && lastToken.All(c => char.IsAsciiDigit(c) || c == '.')
            ? lastToken
            : null;
    }

    /// <summary>
    /// Win32_Tpm.SpecVersion is "2.0, 0, 1.38" — the generation, then the vendor's firmware level,
    /// then the TCG library revision. Only the generation is kept; a value that cannot be split is
    /// stored whole rather than dropped.
    /// </summary>
    internal static string? NormalizeSpecVersion(string? specVersion)
    {
        if (string.IsNullOrWhiteSpace(specVersion))
            return null;

        // "2.0, 0, 1.38" gives "2.0", a value without a comma is kept whole, and a leading comma
        // (", 0") leaves nothing, which gives null.
        var firstComponent = specVersion.Split(',')[0].Trim();
        return firstComponent.Length == 0 ? null : firstComponent;
    }
}
