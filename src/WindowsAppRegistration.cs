/*
 * Points per-user Windows registry entries at the running executable. It writes an App Paths entry
 * holding the full path and its directory, and open commands for an application entry and a file
 * class, all under HKEY_CURRENT_USER. It acts only on Windows and only when the process file name
 * matches ApplicationName. It reports whether any value was actually rewritten.
 */
using Microsoft.Win32;

namespace GlassVideoPlayer;

internal static class WindowsAppRegistration
{
    private const string ApplicationName = "ObdeBex.exe";

    public static bool RepairCurrentExecutableRegistration()
    {
        var changed = false;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !string.Equals(Path.GetFileName(executablePath), ApplicationName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        executablePath = Path.GetFullPath(executablePath);
        var executableDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;
        // The |= operator does not short-circuit, so all four values are checked and written even
        // after an earlier one changed.
        changed |= SetStringValue(
            @"Software\Microsoft\Windows\CurrentVersion\App Paths\ObdeBex.exe",
            null,
            executablePath);
        changed |= SetStringValue(
            @"Software\Microsoft\Windows\CurrentVersion\App Paths\ObdeBex.exe",
            "Path",
            executableDirectory);

        var openCommand = BuildOpenCommand(executablePath);
        changed |= SetStringValue(
            @"Software\Classes\Applications\ObdeBex.exe\shell\open\command",
            null,
            openCommand);
        changed |= SetStringValue(
            @"Software\Classes\ObdeBex.Video\shell\open\command",
            null,
            openCommand);

        return changed;
    }

    internal static string BuildOpenCommand(string executablePath)
    {
        // Both the path and the %1 placeholder are quoted so paths with spaces stay whole;
        // C:\Apps\x.exe becomes "C:\Apps\x.exe" "%1".
        return $"\"{Path.GetFullPath(executablePath)}\" \"%1\"";
    }

    private static bool SetStringValue(string keyPath, string? valueName, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
        if (key is null)
        {
            return false;
        }

        // Reads the stored string without expanding environment variables, so it is compared as
        // written. A missing or non-string value reads as null and gets overwritten; a value equal
        // ignoring case is left alone.
        var current = key.GetValue(
            valueName,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        key.SetValue(valueName, value, RegistryValueKind.String);
        return true;
    }
}
