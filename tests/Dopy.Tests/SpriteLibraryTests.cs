/*
 * Builds a scratch sprites root of clip folders and points the locator and library at it. It
 * checks which clips register, which count as usable, and how durations are derived. It then
 * restores the real root and checks the shipped frames and stage size.
 */
using Dopy.Core;
using Dopy.Core.Sprites;
using Xunit;

namespace Dopy.Tests;

/// <summary>
/// Override and ResetForTests change static library state, so tests in this collection run without
/// parallelism.
/// </summary>
[CollectionDefinition("sprite root", DisableParallelization = true)]
public class SpriteRootCollection { }

/// <summary>Points the library at a scratch sprites root, so it runs alone.</summary>
[Collection("sprite root")]
public class SpriteLibraryTests
{
    /// <summary>
    /// Writes the given meta.json text and the requested number of frame files named frame_0000.png
    /// upward; the frames are empty files.
    /// </summary>
    static void Clip(string root, string name, string meta, int frames)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        File.WriteAllText(Path.Combine(dir, "meta.json"), meta);
        for (var i = 0; i < frames; i++) File.WriteAllText(Path.Combine(dir, $"frame_{i:0000}.png"), "");
    }

    [Fact]
    public void OnlyQualityCheckedClipsRegisterWithDerivedDurations()
    {
        var real = SpriteLocator.SpritesRoot();
        var root = Directory.CreateTempSubdirectory("dopy-sprites").FullName;
        File.WriteAllText(Path.Combine(root, "behavior.json"), "{}");
        // derived has 24 frames at 12 fps, which gives the 2.0 seconds asserted below; timed takes
        // its 2.5 seconds straight from seconds.
        Clip(root, "derived", """{ "qualityChecked": true, "fps": 12 }""", 24);
        Clip(root, "timed", """{ "qualityChecked": true, "seconds": 2.5 }""", 3);
        // quoted carries the string "true" and unchecked has no flag, so neither is listed;
        // noframes is listed but HasAction is false for it.
        Clip(root, "quoted", """{ "qualityChecked": "true" }""", 1);
        Clip(root, "unchecked", """{ "fps": 10 }""", 1);
        Clip(root, "noframes", """{ "qualityChecked": true }""", 0);
        try
        {
            SpriteLocator.Override(root);
            // Each Override is followed by ResetForTests so the library reloads from the root just
            // set.
            SpriteLibrary.ResetForTests();
            Assert.Equal(["derived", "noframes", "timed"], SpriteLibrary.AllActions);
            Assert.False(SpriteLibrary.HasAction("noframes"));
            Assert.False(SpriteLibrary.HasAction("quoted"));
            Assert.Equal((2.0, 2.5), (SpriteLibrary.Duration("derived"), SpriteLibrary.Duration("timed")));
            // With no manifest every state falls back to the default idle.
            Assert.Equal("stand_sit", SpriteLibrary.StateAction(PetState.Sleeping));
        }
        finally
        {
            // Restoring in finally keeps the real root in place for later tests even when an
            // assertion above fails.
            SpriteLocator.Override(real);
            SpriteLibrary.ResetForTests();
            Directory.Delete(root, true);
        }
        // The shipped placeholder frames set the stage: 389x270 at the fixed 20/36 scale.
        Assert.Equal((389, 270), SpriteLibrary.PixelSize(SpriteLibrary.FramePath("stand_sit", 0)!));
        Assert.Equal((217.0, 150.0), SpriteLibrary.StageSize);
        // Back on the real manifest, Sleeping maps to sleeploop instead of the stand_sit default.
        Assert.Equal("sleeploop", SpriteLibrary.StateAction(PetState.Sleeping));
    }
}
