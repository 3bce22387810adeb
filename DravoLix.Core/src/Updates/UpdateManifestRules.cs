using System;
using System.Linq;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Updates;

/// <summary>
/// The checks on a manifest before anything is downloaded. Nothing the manifest says is believed
/// before it is rechecked here. The package signature is the actual trust root; this is defence
/// in depth against a bad manifest.
/// </summary>
public static class UpdateManifestRules
{
    public const string AllowedDownloadHost = "downloads.updates.example";

    public static bool TryValidate(UpdateCheckResult result, string currentVersion, out string failure)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A failed check is reported as check_failed before any field is looked at, so it is never
        // mixed up with bad_manifest.
        if (result.Status == UpdateStatus.Failed)
        {
            failure = "check_failed";
            return false;
        }

        // The format is checked before IsNewer, so the comparer only ever sees one to four
        // digit-only segments.
        if (!IsVersionString(result.LatestVersion))
        {
            failure = "bad_manifest";
            return false;
        }

        if (result.Status != UpdateStatus.UpdateAvailable || !SemVerComparer.IsNewer(result.LatestVersion, currentVersion))
        {
            failure = "not_newer";
            return false;
        }

        if (!IsAllowedDownloadUrl(result.DownloadUrl) || !IsSha256Hex(result.Sha256))
        {
            failure = "bad_manifest";
            return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>N[.N[.N[.N]]], one to four integer segments only.</summary>
    public static bool IsVersionString(string? version)
    {
        // 23 is the longest allowed form: four segments of five digits plus three dots (4 × 5 +
        // 3).
        if (string.IsNullOrEmpty(version) || version.Length > 23)
        {
            return false;
        }

        var parts = version.Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        // An empty segment fails, so "1..2", ".1" and "1." are refused. Only ASCII 0-9 counts as a
        // digit.
        return parts.All(p => p.Length is >= 1 and <= 5 && p.All(char.IsAsciiDigit));
    }

    /// <summary>
    /// 64 hex characters are the 32 bytes of a SHA-256. Either case passes here; the stager
    /// lowercases before comparing.
    /// </summary>
    public static bool IsSha256Hex(string? value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>https://downloads.updates.example/... and an .msi - nothing else is installed.</summary>
    public static bool IsAllowedDownloadUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps
               && string.Equals(uri.Host, AllowedDownloadHost, StringComparison.OrdinalIgnoreCase)
               && uri.IsDefaultPort
               && string.IsNullOrEmpty(uri.UserInfo)
               && string.IsNullOrEmpty(uri.Query)
               && uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
    }
}
