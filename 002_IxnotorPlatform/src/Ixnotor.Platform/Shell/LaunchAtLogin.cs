/*
 * Turns sign-in launch on or off by writing or deleting a named value under the current user's Run
 * key; IsEnabled reports true only when that value exists as a string.
 */
using Microsoft.Win32;

namespace Ixnotor.Platform.Shell;

/// <summary>Starts Ixnotor in the background at sign-in, through the user's Run key.</summary>
public static class LaunchAtLogin
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Run);
        return key?.GetValue(name) is string;
    }

    public static void Set(bool enabled, string exePath, string name)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Run);
        // The path is quoted so a space in it stays one word; disabling a name that is absent does
        // nothing.
        if (enabled) key.SetValue(name, $"\"{exePath}\" --background");
        else key.DeleteValue(name, false);
    }
}
