namespace Dopy.Core.Sprites;

/// Anything with a `behavior.json` is a valid sprites dir.
public static class SpriteLocator
{
    static string? _cached;
    static bool _resolved;

    /// Lets a host point the engine at a specific sprites dir instead of relying
    /// on the env var / probing.
    public static void Override(string? path) { _cached = path; _resolved = true; }

    public static string? SpritesRoot()
    {
        // Resolution happens once; a null result is cached too, so a root that appears later is
        // not found.
        if (_resolved) return _cached;
        _resolved = true;
        _cached = Resolve();
        if (_cached is not null) Log.Info("sprites root: " + _cached); else Log.Error("sprites root not found");
        return _cached;
    }

    static bool LooksValid(string dir) => Directory.Exists(dir) && File.Exists(Path.Combine(dir, "behavior.json"));

    static string? Resolve()
    {
        // 1. Explicit env override wins (dev).
        var env = Environment.GetEnvironmentVariable("DOPY_SPRITES_DIR");
        // An env path without behavior.json is ignored and probing continues.
        if (!string.IsNullOrEmpty(env) && LooksValid(env)) return env;

        // 2. Sibling `sprites/` of the deployed app.
        var baseDir = AppContext.BaseDirectory;
        var sibling = Path.Combine(baseDir, "sprites");
        if (LooksValid(sibling)) return sibling;

        // 3. Walk up to 12 ancestors of BaseDirectory looking for a repo layout.
        var dir = new DirectoryInfo(baseDir);
        // Each ancestor is checked for both a deployed-style sprites dir and the source-tree
        // resources dir, nearest first.
        for (var i = 0; i < 12 && dir is not null; dir = dir.Parent, i++)
        {
            var s = Path.Combine(dir.FullName, "sprites");
            if (LooksValid(s)) return s;
            var s2 = Path.Combine(dir.FullName, "Sources", "DopyApp", "Resources", "sprites");
            if (LooksValid(s2)) return s2;
        }
        return null;
    }

    /// Env override first, then a behavior.windows.json beside the executable,
    /// else the copy in the sprites root.
    public static string WindowsContextOverridePath(string spritesRoot)
    {
        var env = Environment.GetEnvironmentVariable("DOPY_WIN_CONTEXT");
        // The env path is returned without checking that the file exists.
        if (!string.IsNullOrEmpty(env)) return env;
        var sibling = Path.Combine(AppContext.BaseDirectory, "behavior.windows.json");
        return File.Exists(sibling) ? sibling : Path.Combine(spritesRoot, "behavior.windows.json");
    }
}
