using Dopy.Core;
using Dopy.Core.Platform;

namespace Dopy.App.Platform;

/// <summary>"Keep system awake" via the Windows execution-state API. While active,
/// both the system and the display are kept from sleeping.
/// ES_CONTINUOUS makes the request persist until the next SetThreadExecutionState call.
/// </summary>
public sealed class WinKeepAwake : IKeepAwake
{
    public bool Active { get; private set; }

    public void SetActive(bool on)
    {
        // Repeating the current state makes no API call, so turning it off twice does not clear a
        // request twice.
        if (Active == on)
        {
            return;
        }
        // Active is set before the call, and the return value of SetThreadExecutionState is not
        // checked.
        Active = on;

        if (on)
        {
            Win32Interop.SetThreadExecutionState(
                Win32Interop.ExecutionState.EsContinuous |
                Win32Interop.ExecutionState.EsSystemRequired |
                Win32Interop.ExecutionState.EsDisplayRequired);
            Log.Info("keep-awake enabled");
        }
        else
        {
            // ES_CONTINUOUS alone clears the earlier requirements.
            Win32Interop.SetThreadExecutionState(Win32Interop.ExecutionState.EsContinuous);
            Log.Info("keep-awake disabled");
        }
    }
}
