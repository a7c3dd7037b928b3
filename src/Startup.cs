using Microsoft.Win32;

namespace DesktopRain;

/// <summary>
/// Starting with Windows: an entry of the user's own under the Run key, which needs no admin
/// rights and goes with the user rather than the PC.
/// </summary>
internal static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "DesktopRain";

    public static bool IsEnabled()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(ValueName) is string;
    }

    /// <summary>
    /// Points the entry at the given exe, or this one when none is given (the Behaviour page), or
    /// removes it. The path is quoted because the default folder has a space in it.
    /// </summary>
    public static void Set(bool enabled, string? target)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            run.SetValue(ValueName, $"\"{target ?? Environment.ProcessPath!}\"");
        else
            run.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
