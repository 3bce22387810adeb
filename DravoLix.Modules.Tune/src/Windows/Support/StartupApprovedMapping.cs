using Microsoft.Win32;

namespace DravoLix.Modules.Tune.Tweaks.Windows.Support;

/// <summary>Which hive a startup entry was read from (and where its StartupApproved flag lives).</summary>
public enum StartupItemScope
{
    /// <summary>HKCU\...\CurrentVersion\Run + HKCU\...\StartupApproved\Run (per-user autorun).</summary>
    CurrentUser = 0,

    /// <summary>HKLM\...\CurrentVersion\Run + HKLM\...\StartupApproved\Run (machine-wide autorun).</summary>
    AllUsers = 1,
}

/// <summary>
/// One autorun entry: the value's name, the command it launches, and whether Windows's corresponding
/// StartupApproved flags enable it.
/// </summary>
/// <param name="Name">The Run-key value's name (typically the program's display name).</param>
/// <param name="Command">
/// The Run-key value's data (the executable path plus any arguments). Empty when the value is missing.
/// </param>
/// <param name="Scope">Whether the entry lives under HKCU or HKLM.</param>
/// <param name="IsEnabled">
/// <see langword="true"/> when the StartupApproved flag is absent (Windows default - enabled) or its first
/// byte has the low bit <c>0x01</c> clear; <see langword="false"/> when Task Manager's Startup tab has the
/// entry switched off.
/// </param>
public readonly record struct StartupItem(string Name, string Command, StartupItemScope Scope, bool IsEnabled);

/// <summary>
/// Result of <see cref="IStartupItemsFacade.TryEnumerate"/>: an explicit "could not read" sentinel so a
/// caller can distinguish "no autorun entries" (an empty <see cref="Items"/> with
/// <see cref="Found"/> = <see langword="true"/>) from "we could not read the registry at all" (<see cref="Found"/>
/// = <see langword="false"/>, empty <see cref="Items"/>) rather than guessing from one empty list.
/// </summary>
public readonly record struct StartupItemsReading(bool Found, IReadOnlyList<StartupItem> Items)
{
    /// <summary>The shared "read failed" sentinel.</summary>
    public static StartupItemsReading NotFound { get; } = new(Found: false, Items: Array.Empty<StartupItem>());
}

/// <summary>
/// Thin abstraction over the Windows autorun state: the two <c>CurrentVersion\Run</c> keys plus their
/// matching <c>StartupApproved\Run</c> "switch" companions, both the per-user HKCU side and the machine-wide
/// HKLM side. Tests substitute an in-memory double without touching the registry.
/// </summary>
/// <remarks>
/// Detect-only by design: this surface is read-only - the tweak does not flip the StartupApproved flag.
/// </remarks>
public interface IStartupItemsFacade
{
    /// <summary>Enumerates both Run keys and their StartupApproved companions.</summary>
    StartupItemsReading TryEnumerate();
}

/// <summary>
/// Production <see cref="IStartupItemsFacade"/> reading <c>Software\Microsoft\Windows\CurrentVersion\Run</c>
/// (HKCU and HKLM) and the matching <c>Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run</c>
/// companions, both read-only. A failed probe returns the <see cref="StartupItemsReading.NotFound"/> sentinel
/// instead of throwing.
/// </summary>
public sealed class Win32StartupItemsFacade : IStartupItemsFacade
{
    /// <summary>Shared default instance.</summary>
    public static readonly Win32StartupItemsFacade Instance = new();

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Both paths are relative, so each is opened once under HKCU and once under HKLM.
    /// </summary>
    private const string StartupApprovedRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <inheritdoc/>
    public StartupItemsReading TryEnumerate()
    {
        try
        {
            // One list serves both hives: HKCU entries come first, then HKLM.
            var items = new List<StartupItem>();
            var foundUser = Collect(Registry.CurrentUser, StartupItemScope.CurrentUser, items);
            var foundMachine = Collect(Registry.LocalMachine, StartupItemScope.AllUsers, items);
            // Found is true if at least one hive was read without error. A hive that failed adds
            // nothing and is not reported separately. If both fail, the result is NotFound.
            return foundUser || foundMachine ? new StartupItemsReading(Found: true, Items: items) : StartupItemsReading.NotFound;
        }
        catch
        {
            // Collect catches its own failures, so this catch only covers what happens outside it.
            return StartupItemsReading.NotFound;
        }
    }

    private static bool Collect(RegistryKey root, StartupItemScope scope, List<StartupItem> into)
    {
        try
        {
            // Opened read-only, matching the detect-only contract.
            using var runKey = root.OpenSubKey(RunKeyPath);
            if (runKey is null)
            {
                // No Run key at this hive is not a probe failure - report "read fine, nothing here".
                return true;
            }

            // May be null, in which case IsApproved reports every entry as enabled.
            using var approvedKey = root.OpenSubKey(StartupApprovedRunKeyPath);
            foreach (var name in runKey.GetValueNames())
            {
                // A value that vanished after GetValueNames returns null and becomes an empty
                // command.
                var command = runKey.GetValue(name)?.ToString() ?? string.Empty;
                into.Add(new StartupItem(name, command, scope, IsApproved(approvedKey, name)));
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// <see langword="true"/> when the StartupApproved value is absent or empty (defaults to enabled) or its
    /// first byte has the low bit <c>0x01</c> clear; <see langword="false"/> when that bit is set.
    /// </summary>
    private static bool IsApproved(RegistryKey? approvedKey, string name)
    {
        var approvedBlob = approvedKey?.GetValue(name) as byte[];
        // An empty blob is treated the same as a missing one.
        if (approvedBlob is null || approvedBlob.Length == 0)
        {
            return true;
        }

        // Only the low bit of the first byte decides. A first byte of 0x02 gives enabled, and 0x03
        // gives disabled.
        return (approvedBlob[0] & 1) == 0;
    }
}
