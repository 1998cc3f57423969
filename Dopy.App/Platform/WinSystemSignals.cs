using System.Diagnostics;
using NAudio.CoreAudioApi;
using Dopy.Core.Platform;

namespace Dopy.App.Platform;

/// <summary>ISystemSignals on Windows: the foreground window, running processes and the audio peak meter.</summary>
public sealed class WinSystemSignals : ISystemSignals
{
    /// <summary>Peak level above which the default output device counts as playing.</summary>
    private const float AudioPeakThreshold = 0.01f;
    private MMDeviceEnumerator? _devices;

    public string? ForegroundProcessName()
    {
        var hwnd = Win32Interop.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        Win32Interop.GetWindowThreadProcessId(hwnd, out var pid);
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    public ISet<string> RunningProcessNames()
    {
        var names = new HashSet<string>();
        foreach (var p in Process.GetProcesses())
        {
            using (p) names.Add(p.ProcessName);
        }
        return names;
    }

    public bool IsAudioPlaying()
    {
        try
        {
            _devices ??= new MMDeviceEnumerator();
            // The default device is asked for on every call, so a switched output is followed.
            using var device = _devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.AudioMeterInformation.MasterPeakValue > AudioPeakThreshold;
        }
        catch
        {
            // No output device (or the audio service is down) reads as silence.
            return false;
        }
    }

    public bool ForegroundCoversScreen()
    {
        var hwnd = Win32Interop.GetForegroundWindow();
        if (hwnd == IntPtr.Zero || !Win32Interop.GetWindowRect(hwnd, out var r)) return false;
        var info = new Win32Interop.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32Interop.MONITORINFO>() };
        if (!Win32Interop.GetMonitorInfo(Win32Interop.MonitorFromWindow(hwnd, Win32Interop.MONITOR_DEFAULTTONEAREST), ref info)) return false;
        var m = info.rcMonitor;
        return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }
}
