/*
 * Registers the running executable in the current user's Run key so Windows starts it at sign-in,
 * and keeps a separate "1" flag under Software\Dopy that records whether the user was asked.
 * IsEnabled reads the Run value back and compares it with the current process path, ignoring
 * quotes and case, so an entry pointing at another exe location reads as disabled. SetEnabled
 * writes or removes that value, while MarkAsked and HasAsked write and read the flag. Registry
 * errors are caught and reported as false instead of being thrown.
 */
using System;
using Microsoft.Win32;
using Dopy.Core;

namespace Dopy.App.Platform;

/// <summary>
/// Launch at login = HKCU "Run" value "DopyCat", no admin needed. The stored command is wrapped
/// in quotes so a path with spaces (e.g. under "C:\Users\Some Name\") still parses.
/// </summary>
public static class LaunchAtLogin
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DopyCat";
    private const string SettingsKeyPath = @"Software\Dopy";
    private const string AskedValueName = "launchAtLoginAsked";

    /// <summary>
    /// Environment.ProcessPath can be null, and every member below treats a null or empty path as
    /// unable to register.
    /// </summary>
    private static string? ExePath => Environment.ProcessPath;

    public static bool IsSupported =>
        OperatingSystem.IsWindows() && !string.IsNullOrEmpty(ExePath);

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                // A missing key, a missing value, a non-string value or an empty string all read
                // as disabled.
                if (run?.GetValue(RunValueName) is not string cmd || string.IsNullOrEmpty(cmd))
                {
                    return false;
                }
                string? exe = ExePath;
                // Trim('"') strips the quotes that SetEnabled adds, so "\"C:\A B\Dopy.exe\""
                // compares as C:\A B\Dopy.exe; a value that carries arguments after the closing
                // quote will not match.
                return !string.IsNullOrEmpty(exe) && cmd.Trim('"').Equals(exe, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Whether the user has already been asked about launch-at-login.</summary>
    public static bool HasAsked
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
                // Only the exact string "1" counts, so a missing key, any other string or a
                // non-string value reads as not asked.
                return key?.GetValue(AskedValueName) as string == "1";
            }
            catch { return false; }
        }
    }

    public static void MarkAsked()
    {
        try
        {
            // CreateSubKey opens the key or creates it, so the first call also creates
            // Software\Dopy.
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
            key?.SetValue(AskedValueName, "1", RegistryValueKind.String);
        }
        catch { /* best effort */ }
    }

    /// <summary>Sets or clears launch-at-login. Returns whether the requested state was reached.</summary>
    public static bool SetEnabled(bool on)
    {
        string? exe = ExePath;
        if (string.IsNullOrEmpty(exe))
        {
            Log.Error("launch-at-login: cannot resolve exe path");
            return false;
        }

        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (run == null)
            {
                return false;
            }
            if (on)
            {
                run.SetValue(RunValueName, "\"" + exe + "\"", RegistryValueKind.String);
                Log.Info("launch-at-login enabled");
            }
            else
            {
                // Disabling when no value exists still counts as success and returns true.
                if (run.GetValue(RunValueName) != null)
                {
                    run.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
                Log.Info("launch-at-login disabled");
            }
            // True only means the write or delete did not throw, so the tray menu reads IsEnabled
            // again to confirm.
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"launch-at-login toggle failed: {ex.Message}");
            return false;
        }
    }
}
