/*
 * Turns start at Windows logon on and off for each profile through a value under the current
 * user's Run key, and finds the executable that value should start.
 */
using Microsoft.Win32;

namespace Synapse.App.Services;

/// <summary>One HKCU Run entry per profile: the executable with --profile and --minimized.</summary>
public sealed class RegistryAutoStartService : IAutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled(string profile)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled; a missing key or a value of another kind reads as
        // off.
        return key?.GetValue(ValueName(profile)) is string;
    }

    public void Enable(string executablePath, string profile)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The profile is written unquoted, which works because names that pass CheckProfile
        // contain no spaces; e.g. profile work writes "<path>" --profile work --minimized as the
        // value Synapse (work).
        key.SetValue(ValueName(profile), $"\"{executablePath}\" --profile {profile} --minimized");
    }

    public void Disable(string profile)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error.
        key?.DeleteValue(ValueName(profile), throwOnMissingValue: false);
    }

    private static string ValueName(string profile) => "Synapse (" + profile + ")";
}

/// <summary>Finds Synapse.App.exe, the program a login entry starts.</summary>
public static class AppHostLocator
{
    public const string ExecutableName = "Synapse.App.exe";

    public static string? ResolveExecutablePath()
    {
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        // The entry assembly counts only when it is the executable itself; otherwise the file next
        // to the application base directory is used, or null when there is none.
        if (!string.IsNullOrEmpty(entry) && string.Equals(Path.GetFileName(entry), ExecutableName, StringComparison.OrdinalIgnoreCase))
            return entry;
        var beside = Path.Combine(AppContext.BaseDirectory, ExecutableName);
        return File.Exists(beside) ? beside : null;
    }
}
