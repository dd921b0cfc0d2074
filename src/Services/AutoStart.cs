/*
 * Writes a per-user Run registry value that launches the current executable with --tray at logon,
 * creating the Run key if missing; disabling deletes the value and tolerates its absence.
 */
using System;
using Microsoft.Win32;

namespace TorroLio.Services;

/// Register/remove the app in the per-user Windows startup (HKCU\...\Run) — no admin needed.
public static class AutoStart
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Upload.am";

    public static void Apply(bool enabled)
    {
        using var rk = Registry.CurrentUser.OpenSubKey(Key, true) ?? Registry.CurrentUser.CreateSubKey(Key);
        if (enabled)
        {
            var exe = Environment.ProcessPath ?? "";
            rk.SetValue(Name, $"\"{exe}\" --tray");
        }
        else rk.DeleteValue(Name, throwOnMissingValue: false);
    }
}
