namespace Dopy.Core.Platform;

/// <summary>Small key ⇄ double preference store.</summary>
public interface ISettingsStore
{
    /// <summary>
    /// Returns null when the key has no stored value.
    /// </summary>
    double? GetDouble(string key);
    void SetDouble(string key, double value);
}
