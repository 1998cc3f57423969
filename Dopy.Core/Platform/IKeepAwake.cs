namespace Dopy.Core.Platform;

/// <summary>
/// OS keep-display-awake while the desktop pet is visible.
/// </summary>
public interface IKeepAwake
{
    /// <summary>True while display/system sleep suppression is engaged.</summary>
    bool Active { get; }

    /// <summary>Engage or release wake requests.</summary>
    void SetActive(bool on);
}
