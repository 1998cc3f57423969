/*
 * Builds a static, process-wide registry of sprite actions from the directory SpriteLocator
 * returns. LoadAll runs once: it applies optional manifest.json overrides for the state map,
 * random pools, blink action, default idle and idle-blink map. It then registers each subdirectory
 * whose meta.json marks qualityChecked as true, filling in fps, loop, duration and flags. The
 * metadata lookups call LoadAll first, frame lists and PNG sizes are cached per key, and the
 * global scale and stage size are computed lazily from the largest frame canvas. ResetForTests
 * restores the defaults and clears the caches so the next lookup reloads.
 */
using System.Text.Json;

namespace Dopy.Core.Sprites;

/// Loads pre-rendered full-bleed action sprite PNGs (sprites/<action>/frame_NNNN.png) + per-action meta.
/// Only actions whose meta.json is marked qualityChecked are registered.
public static class SpriteLibrary
{
    public readonly struct ActionMeta
    {
        public readonly double Fps;
        public readonly bool Loop;
        public readonly double Seconds;
        public readonly bool Pingpong;
        public readonly bool QualityChecked;
        public readonly bool Sticky;
        public ActionMeta(double fps, bool loop, double seconds, bool pingpong, bool qualityChecked, bool sticky)
        {
            Fps = fps; Loop = loop; Seconds = seconds; Pingpong = pingpong; QualityChecked = qualityChecked; Sticky = sticky;
        }
    }

    /// <summary>
    /// Set before any file access, so a missing root or an unreadable manifest is not retried until
    /// ResetForTests.
    /// </summary>
    static bool _loaded;
    static readonly Dictionary<string, ActionMeta> Metas = new();
    static Dictionary<string, string> _stateMap = new();
    /// <summary>
    /// Public and replaced wholesale when the manifest supplies the matching array.
    /// </summary>
    public static List<string> RandomIdle = new();
    public static List<string> RandomClick = new();
    public static string BlinkAction = "blink";
    public static string DefaultIdle = "stand_sit";
    /// Quiet-idle action -> blink frame.
    public static Dictionary<string, string> IdleBlinkMap = new() { ["stand_sit"] = "blink" };

    public const double TargetTallest = 150; // a standing pose reads ~ok on screen
    /// <summary>
    /// GlobalScale is TargetTallest / RefCanvasH, about 0.556, whatever the frames' real sizes.
    /// </summary>
    public const double RefCanvasH = 270;
    static (double w, double h)? _stage;
    static double? _scale;

    /// True when `action` qualifies for a micro-animation (blink) instead of a full state transition.
    public static bool IsQuietIdle(string action) { LoadAll(); return IdleBlinkMap.ContainsKey(action); }
    /// The blink frame for a quiet-idle action; falls back to BlinkAction if it has no mapping.
    public static string BlinkFrame(string idleAction)
    {
        LoadAll();
        return IdleBlinkMap.TryGetValue(idleAction, out var f) ? f : BlinkAction;
    }

    /// Root dir holding sprites. See SpriteLocator.
    static string? SpritesRoot() => SpriteLocator.SpritesRoot();

    public static void LoadAll()
    {
        if (_loaded) return;
        _loaded = true; Metas.Clear();
        // Returns with the manifest defaults in place and no registered actions.
        if (SpritesRoot() is not { } root) { Log.Error("sprites root not found"); return; }

        var mpath = Path.Combine(root, "manifest.json");
        if (File.Exists(mpath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(mpath));
                var r = doc.RootElement;
                if (r.TryGetProperty("stateMap", out var sm) && sm.ValueKind == JsonValueKind.Object)
                {
                    _stateMap = new Dictionary<string, string>();
                    // A null mapping becomes an empty string, which HasAction rejects, so
                    // StateAction then falls back to DefaultIdle.
                    foreach (var p in sm.EnumerateObject()) _stateMap[p.Name] = p.Value.GetString() ?? "";
                }
                // Non-string and empty entries are dropped from the random pools.
                if (r.TryGetProperty("randomIdle", out var ri) && ri.ValueKind == JsonValueKind.Array)
                    RandomIdle = ri.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList();
                if (r.TryGetProperty("randomClick", out var rc) && rc.ValueKind == JsonValueKind.Array)
                    RandomClick = rc.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList();
                if (r.TryGetProperty("blink", out var bl) && bl.ValueKind == JsonValueKind.String) BlinkAction = bl.GetString() ?? "blink";
                if (r.TryGetProperty("defaultIdle", out var di) && di.ValueKind == JsonValueKind.String) DefaultIdle = di.GetString() ?? "stand_sit";
                if (r.TryGetProperty("idleBlink", out var ib) && ib.ValueKind == JsonValueKind.Object)
                {
                    IdleBlinkMap = new Dictionary<string, string>();
                    // A null value becomes an empty string, which BlinkFrame then returns as the
                    // blink frame.
                    foreach (var p in ib.EnumerateObject()) IdleBlinkMap[p.Name] = p.Value.GetString() ?? "";
                }
            }
            catch (Exception e) { Log.Error("manifest.json parse failed: " + e.Message); }
        }

        foreach (var dir in Directory.GetDirectories(root))
        {
            var action = Path.GetFileName(dir);
            var metaPath = Path.Combine(dir, "meta.json");
            if (!File.Exists(metaPath)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                var o = doc.RootElement;
                // Only a JSON true registers the action; a string "true" or the number 1 does not.
                if (!o.TryGetProperty("qualityChecked", out var qc) || qc.ValueKind != JsonValueKind.True) continue;
                double fps = GetDouble(o, "fps", 10);
                bool loop = GetBool(o, "loop", true);
                bool pingpong = GetBool(o, "pingpong", false);
                bool sticky = GetBool(o, "sticky", false);
                double secs = GetDouble(o, "seconds", 0);
                int frameCount = (int)GetDouble(o, "frameCount", 0);
                // Uses the uncached listing, so the frame cache is not filled during loading.
                if (frameCount <= 0) frameCount = FrameFilesUncached(action).Count; // meta carried no frameCount (or 0) -> derive from frames on disk
                // Example: 24 frames at fps 12 with no seconds gives 2 s.
                if (secs <= 0 && fps > 0 && frameCount > 0) secs = frameCount / fps;
                // Guarantees a positive duration; with fps 0 and no frames this gives 1 / 0.1 = 10
                // s.
                if (secs <= 0) secs = Math.Max(1, frameCount) / Math.Max(0.1, fps);
                Metas[action] = new ActionMeta(fps, loop, secs, pingpong, true, sticky);
            }
            catch (Exception e) { Log.Error($"meta.json parse failed ({action}): {e.Message}"); }
        }
        Log.Info($"registered {Metas.Count} quality-checked actions");
    }

    /// <summary>
    /// A missing or non-number value returns the default.
    /// </summary>
    static double GetDouble(JsonElement o, string key, double dflt) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : dflt;
    static bool GetBool(JsonElement o, string key, bool dflt)
    {
        if (!o.TryGetProperty(key, out var v)) return dflt;
        // Anything other than a JSON boolean, including a string, returns the default.
        return v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => dflt };
    }

    public static ActionMeta Meta(string action)
    {
        LoadAll();
        // Unregistered actions get this default meta, with QualityChecked false, without being
        // added to Metas.
        return Metas.TryGetValue(action, out var m) ? m : new ActionMeta(10, true, 1, false, false, false);
    }

    /// <summary>
    /// Requires both registration and at least one frame file on disk.
    /// </summary>
    public static bool HasAction(string action) { LoadAll(); return Metas.ContainsKey(action) && FrameFiles(action).Count > 0; }

    /// The action a behavior-engine state maps to. Falls back to DefaultIdle
    /// (`stand_sit`) when nothing else fits.
    public static string StateAction(PetState state)
    {
        LoadAll();
        // Two-step fallback: an unmapped state uses DefaultIdle, and a mapped action that is not
        // available also yields DefaultIdle, which is returned even if it is not itself available.
        var action = _stateMap.TryGetValue(state.Raw(), out var a) ? a : DefaultIdle;
        return HasAction(action) ? action : DefaultIdle;
    }

    /// Sorted list of registered character actions.
    public static List<string> AllActions { get { LoadAll(); return Metas.Keys.OrderBy(k => k).ToList(); } }

    /// <summary>
    /// Seconds for one pass of the action; an unregistered action gets the default meta's 1 s.
    /// </summary>
    public static double Duration(string action)
    {
        var m = Meta(action);
        return m.Seconds > 0 ? m.Seconds : Math.Max(1, FrameFiles(action).Count) / Math.Max(0.1, m.Fps);
    }

    private static string? ActionDir(string action)
    {
        var root = SpritesRoot();
        return root is null ? null : Path.Combine(root, action);
    }

    private static List<string> FrameFilesUncached(string action)
    {
        var dir = ActionDir(action);
        if (dir is null || !Directory.Exists(dir)) return new List<string>();
        // Ordinal: frame file names only differ by digit characters.
        return Directory.GetFiles(dir, "frame_*.png")
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
            .ToList();
    }

    /// Sorted frame file paths; 0-based, e.g. frame_0000.png.
    public static List<string> FrameFiles(string action)
    {
        // Empty results are cached too, so a missing directory is not checked again, and callers
        // share the cached list instance.
        if (FrameFilesCache.TryGetValue(action, out var cached)) return cached;
        var files = FrameFilesUncached(action);
        FrameFilesCache[action] = files;
        return files;
    }

    public static int FrameCount(string action) => FrameFiles(action).Count;

    public static string? FramePath(string action, int index)
    {
        var files = FrameFiles(action);
        if (files.Count == 0) return null;
        // Wraps any index into range; with 4 frames, -1 gives 3 and 9 gives 1.
        var i = ((index % files.Count) + files.Count) % files.Count;
        return files[i];
    }

    /// Actual PNG pixel size of a frame sprite (per-action canvases
    /// differ); unreadable -> (0,0).
    public static (int W, int H) PixelSize(string framePath)
    {
        // Unreadable files are cached as (0,0), so their headers are not reread.
        if (PixelSizeCache.TryGetValue(framePath, out var cached)) return cached;
        (int, int) result = PngInfo.PixelSize(framePath) ?? (0, 0);
        PixelSizeCache[framePath] = result;
        return result;
    }

    // Stage gets a fixed scale applied evenly to every
    // frame -- never per-frame -- so walk/run motion doesn't read as size jitter.
    static void ComputeStage()
    {
        LoadAll();
        // Starting at 1 keeps the stage at least 1x1 when no frames are found.
        int maxCanvasW = 1, maxCanvasH = 1;
        foreach (var a in Metas.Keys) foreach (var f in FrameFiles(a))
        {
            var (w, h) = PixelSize(f);
            if (w > maxCanvasW) maxCanvasW = w;
            if (h > maxCanvasH) maxCanvasH = h;
        }
        // Example: a largest canvas of 300x500 gives a stage of ceil(166.7) by ceil(277.8), that
        // is 167x278.
        _scale = TargetTallest / RefCanvasH;
        _stage = (Math.Ceiling(maxCanvasW * _scale.Value), Math.Ceiling(maxCanvasH * _scale.Value));
    }
    /// <summary>
    /// Computed on first access of either GlobalScale or StageSize, which share ComputeStage.
    /// </summary>
    public static double GlobalScale { get { if (_scale is null) ComputeStage(); return _scale ?? 1.0; } }
    public static (double w, double h) StageSize { get { if (_stage is null) ComputeStage(); return _stage ?? (160, TargetTallest); } }

    // For unit tests that need to reload against a fresh SpritesRoot.
    public static void ResetForTests()
    {
        // Clears both caches as well as the metadata, because they are keyed by action and path
        // under the old root.
        _loaded = false; Metas.Clear(); FrameFilesCache.Clear(); PixelSizeCache.Clear();
        _stage = null; _scale = null;
        _stateMap = new Dictionary<string, string>(); RandomIdle = new List<string>(); RandomClick = new List<string>();
        BlinkAction = "blink"; DefaultIdle = "stand_sit"; IdleBlinkMap = new() { ["stand_sit"] = "blink" };
    }

    // Directory enumeration and PNG header reads are expensive;
    // frame dirs are bundle content and never change within a run.
    static readonly Dictionary<string, List<string>> FrameFilesCache = new();
    static readonly Dictionary<string, (int W, int H)> PixelSizeCache = new();
}
