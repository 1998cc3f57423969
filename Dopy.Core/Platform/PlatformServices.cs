/*
 * Plain geometry value types plus in-memory or fixed-value implementations of the platform
 * interfaces. NullSystemSignals reports an empty foreground name, no running processes, no audio
 * and no fullscreen window, and NullInputActivity returns whatever Seconds holds.
 */
namespace Dopy.Core.Platform;

public readonly struct PointD { public readonly double X, Y; public PointD(double x, double y) { X = x; Y = y; } }
public readonly struct SizeD { public readonly double Width, Height; public SizeD(double w, double h) { Width = w; Height = h; } }
/// <summary>
/// Max and Mid values are derived from origin and size without normalization; example: X=10,
/// Width=20 gives MaxX 30 and MidX 20.
/// </summary>
public readonly struct RectD
{
    public readonly double X, Y, Width, Height;
    public RectD(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; }
    public double MinX => X;
    public double MaxX => X + Width;
    public double MinY => Y;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
}

// Wall-clock activity + system signals. `Null*` variants are the test default.
public sealed class NullInputActivity : IInputActivity
{
    /// <summary>
    /// The default 1,000,000 is far above the 60 s default MovieIdle, so idle-time conditions pass
    /// unless a test lowers it.
    /// </summary>
    public double IdleSeconds() => Seconds;
    /// Mutate to control the value (default: a huge user-is-gone value).
    public double Seconds { get; set; } = 1_000_000;
}
public sealed class NullKeepAwake : IKeepAwake
{
    public bool Active { get; private set; }
    public void SetActive(bool on) { Active = on; }
}
public sealed class MemorySettingsStore : ISettingsStore
{
    readonly Dictionary<string, double> _d = new();
    /// <summary>
    /// A key never set returns null instead of zero.
    /// </summary>
    public double? GetDouble(string key) => _d.TryGetValue(key, out var v) ? v : null;
    public void SetDouble(string key, double value) { _d[key] = value; }
}
public sealed class NullSystemSignals : ISystemSignals
{
    public string ForegroundProcessName() => "";
    public ISet<string> RunningProcessNames() => new HashSet<string>();
    public bool IsAudioPlaying() => false;
    public bool ForegroundCoversScreen() => false;
}
