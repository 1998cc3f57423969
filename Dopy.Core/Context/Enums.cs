/*
 * Categories of media overlay and detected system activity for context sensing.
 */
namespace Dopy.Core.Context;

public enum MediaOverlay
{
    None,
    Music,
    Video
}

public enum SystemActivity
{
    Idle,
    Music,
    Video,
    Movie,
    Office,
    Coding,
    Terminal,
    Aircon
}
