/*
 * Reads and writes one value under the current user's Run registry key; its data is the quoted
 * path of the running executable. IsEnabled is true only when the stored value matches that path,
 * ignoring case, so an entry pointing elsewhere counts as off. SetEnabled(false) does nothing when
 * the value is absent.
 */
using Microsoft.Win32;

namespace IdleHub.Services;

/// <summary>"Start with Windows": the current user's Run entry for this executable.</summary>
public sealed class StartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IdleDock";

    private static string Command => $"\"{Environment.ProcessPath}\"";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command &&
               string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(ValueName, Command);
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
