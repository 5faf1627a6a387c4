/*
 * Registers the program to start at Windows sign-in under the current user's Run key, as a hidden
 * --background start. Turning it off deletes the value, and an absent value is no error.
 */
using Microsoft.Win32;

namespace LordeRix;

public static class Startup
{
    public static void Set(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (enabled) run.SetValue("GalmeLix", $"\"{Environment.ProcessPath}\" --background");
        else run.DeleteValue("GalmeLix", false);
    }
}
