using Microsoft.Win32;

namespace DravoLix.Core.TweakEngine;

/// <summary>One registry value as read: <see cref="Found"/> is false when the key or value is absent.</summary>
public sealed record RegistryReadResult(bool Found, object? Value, TweakRegistryValueKind Kind)
{
    public static RegistryReadResult Absent { get; } = new(false, null, TweakRegistryValueKind.None);
}

/// <summary>
/// The registry reads and writes the tweaks make, behind an interface so tests can fake them.
/// </summary>
public interface IRegistryFacade
{
    RegistryReadResult TryReadValue(TweakRegistryHive hive, string subKeyPath, string valueName);

    /// <summary>Creates the key if needed and writes the value; false when the write did not take.</summary>
    bool WriteValue(TweakRegistryHive hive, string subKeyPath, string valueName, object value, TweakRegistryValueKind kind);

    /// <summary>Removes the value; an absent key or value counts as removed.</summary>
    bool DeleteValue(TweakRegistryHive hive, string subKeyPath, string valueName);
}

/// <summary>
/// <see cref="IRegistryFacade"/> over <see cref="Microsoft.Win32.Registry"/>, in the 64-bit view on
/// 64-bit Windows so machine settings are not redirected. Access refusals
/// (<see cref="UnauthorizedAccessException"/>, <see cref="System.Security.SecurityException"/>) reach
/// the caller, which reports them as refused changes.
/// </summary>
public sealed class Win32RegistryFacade : IRegistryFacade
{
    public static readonly Win32RegistryFacade Instance = new();

    public RegistryReadResult TryReadValue(TweakRegistryHive hive, string subKeyPath, string valueName)
    {
        using RegistryKey root = OpenRoot(hive);
        using RegistryKey? key = root.OpenSubKey(subKeyPath, writable: false);
        if (key is null)
        {
            return RegistryReadResult.Absent;
        }

        object? value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null)
        {
            return RegistryReadResult.Absent;
        }

        return new RegistryReadResult(true, value, FromWin32(key.GetValueKind(valueName)));
    }

    public bool WriteValue(TweakRegistryHive hive, string subKeyPath, string valueName, object value, TweakRegistryValueKind kind)
    {
        RegistryValueKind win32Kind = ToWin32(kind);
        if (win32Kind == RegistryValueKind.None)
        {
            return false;
        }

        try
        {
            using RegistryKey root = OpenRoot(hive);
            using RegistryKey? key = root.CreateSubKey(subKeyPath, writable: true);
            if (key is null)
            {
                return false;
            }

            key.SetValue(valueName, value, win32Kind);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return false;
        }
    }

    public bool DeleteValue(TweakRegistryHive hive, string subKeyPath, string valueName)
    {
        try
        {
            using RegistryKey root = OpenRoot(hive);
            using RegistryKey? key = root.OpenSubKey(subKeyPath, writable: true);
            key?.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static RegistryKey OpenRoot(TweakRegistryHive hive)
    {
        RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        return RegistryKey.OpenBaseKey(
            hive == TweakRegistryHive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
            view);
    }

    private static RegistryValueKind ToWin32(TweakRegistryValueKind kind) => kind switch
    {
        TweakRegistryValueKind.String => RegistryValueKind.String,
        TweakRegistryValueKind.ExpandString => RegistryValueKind.ExpandString,
        TweakRegistryValueKind.DWord => RegistryValueKind.DWord,
        TweakRegistryValueKind.QWord => RegistryValueKind.QWord,
        TweakRegistryValueKind.MultiString => RegistryValueKind.MultiString,
        TweakRegistryValueKind.Binary => RegistryValueKind.Binary,
        _ => RegistryValueKind.None,
    };

    private static TweakRegistryValueKind FromWin32(RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.String => TweakRegistryValueKind.String,
        RegistryValueKind.ExpandString => TweakRegistryValueKind.ExpandString,
        RegistryValueKind.DWord => TweakRegistryValueKind.DWord,
        RegistryValueKind.QWord => TweakRegistryValueKind.QWord,
        RegistryValueKind.MultiString => TweakRegistryValueKind.MultiString,
        RegistryValueKind.Binary => TweakRegistryValueKind.Binary,
        _ => TweakRegistryValueKind.None,
    };
}
