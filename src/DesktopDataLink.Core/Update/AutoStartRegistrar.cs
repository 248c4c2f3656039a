using Microsoft.Win32;

namespace DesktopDataLink.Core.Update;

/// <summary>
///     Wires the connector into Windows startup via the per-user (HKCU) Run key. Per-user scope
///     matches the "no admin rights" deployment posture and needs no elevation to toggle.
/// </summary>
public static class AutoStartRegistrar
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public const string ValueName = "DortaniaDataLink";

    public static void Enable(string executablePath)
    {
        // Creates the Run key if it does not exist yet.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
                        ?? throw new InvalidOperationException("Unable to open the per-user Run key for writing.");

        // Quoted so an executable path containing spaces starts as one command.
        key.SetValue(ValueName, Quote(executablePath), RegistryValueKind.String);
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Does nothing when the key or the value is missing.
        if (key?.GetValue(ValueName) is not null)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(ValueName) is not null;
    }

    public static string? GetCommand()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // A value stored with a non-string kind gives null here, while IsEnabled still reports
        // true.
        return key?.GetValue(ValueName) as string;
    }

    /// <summary>
    /// An already-quoted path is kept as is, so quotes are never doubled.
    /// </summary>
    private static string Quote(string path) => path.StartsWith('"') ? path : $"\"{path}\"";
}
