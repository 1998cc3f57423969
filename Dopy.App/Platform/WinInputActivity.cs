using System;
using System.Runtime.InteropServices;
using Dopy.Core;
using Dopy.Core.Platform;

namespace Dopy.App.Platform;

public sealed class WinInputActivity : IInputActivity
{
    /// <summary>Seconds since the last keyboard/mouse event, via GetLastInputInfo.</summary>
    public double IdleSeconds()
    {
        var info = new Win32Interop.LASTINPUTINFO
        {
            cbSize = (uint)Marshal.SizeOf<Win32Interop.LASTINPUTINFO>(),
        };
        if (!Win32Interop.GetLastInputInfo(ref info))
        {
            // If the call fails, the user is reported as active, never as idle.
            return 0;
        }
        // Tick counts wrap at ~49.7 days; the unsigned subtraction handles the wrap.
        uint now = unchecked((uint)Environment.TickCount);
        // Example: now=5000 after a wrap and dwTime=4294967000 give 5296 ms elapsed.
        uint elapsed = unchecked(now - info.dwTime);
        return elapsed / 1000.0;
    }
}
