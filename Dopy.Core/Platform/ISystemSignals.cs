using System.Collections.Generic;

namespace Dopy.Core.Platform;

/// <summary>System activity sensing.</summary>
public interface ISystemSignals
{
    /// <summary>Process name of the active foreground window; null if unavailable.</summary>
    string? ForegroundProcessName();

    /// <summary>Names of running processes.</summary>
    ISet<string> RunningProcessNames();

    /// <summary>True if audio is currently playing.</summary>
    bool IsAudioPlaying();

    /// <summary>True when the foreground window covers its screen.</summary>
    bool ForegroundCoversScreen();
}
