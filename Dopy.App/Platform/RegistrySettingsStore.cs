using System.Globalization;
using Microsoft.Win32;
using Dopy.Core;
using Dopy.Core.Platform;

namespace Dopy.App.Platform;

/// <summary>ISettingsStore over HKCU\Software\Dopy (the key LaunchAtLogin also uses).</summary>
public sealed class RegistrySettingsStore : ISettingsStore
{
    private const string KeyPath = @"Software\Dopy";

    public double? GetDouble(string key)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath);
            return k?.GetValue(key) is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v : null;
        }
        catch
        {
            return null;
        }
    }

    public void SetDouble(string key, double value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(KeyPath);
            k?.SetValue(key, value.ToString("R", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            Log.Error($"settings write failed ({key}): {ex.Message}");
        }
    }
}
