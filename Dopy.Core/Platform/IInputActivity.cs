namespace Dopy.Core.Platform;

/// <summary>
/// Global input idle source.
/// </summary>
public interface IInputActivity
{
    /// <returns>Seconds since the last keyboard or mouse input.</returns>
    double IdleSeconds();
}
