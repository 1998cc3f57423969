using System.Windows;
using Dopy.App.Platform;
using Dopy.App.Sprites;
using Dopy.Core.Sprites;

namespace Dopy.App.UI;

internal static class PetSizeSettings
{
    public const double Minimum = 80;
    public const double Maximum = 240;
    public const double DefaultSize = 100;
    private const string Key = "petSize";
    private static readonly RegistrySettingsStore Store = new();

    /// <summary>
    /// A stored value is clamped on load. A missing value falls back to the default.
    /// </summary>
    public static double Size { get; set; } = Clamp(Store.GetDouble(Key) ?? DefaultSize);

    public static double Clamp(double value)
        => double.IsFinite(value) ? Math.Clamp(value, Minimum, Maximum) : DefaultSize;

    /// <summary>Persists a newly-applied pixel size. Callers own the write-timing policy.</summary>
    public static void Save(double value)
    {
        // The clamped value, not the raw input, is what gets stored and persisted.
        Size = Clamp(value);
        Store.SetDouble(Key, Size);
    }

    /// <summary>The measured upright body's largest bounds dimension.</summary>
    private static readonly double ReferenceExtent = GetReferenceExtent();

    private static double GetReferenceExtent()
    {
        var (found, left, right, top, bottom, _, _) = SpriteImageCache.Bounds("stand_sit", 0);
        // The size is measured as the larger of the inclusive pixel width and height. 270 is used
        // if the sprite is not found.
        return found ? Math.Max(right - left + 1, bottom - top + 1) : SpriteLibrary.RefCanvasH;
    }

    /// <summary>The pet's actual square body window, derived from the current ground
    /// stage and clamped logical size. <paramref name="stage"/> must be in logical DIPs.</summary>
    public static Rect Square(Rect stage)
    {
        var (found, left, right, top, bottom, canvasWidth, canvasHeight) = SpriteImageCache.Bounds("stand_sit", 0);
        // Without bounds, the square is centred horizontally and sits on the stage bottom.
        if (!found) return new(stage.X + stage.Width / 2 - Size / 2, stage.Bottom - Size, Size, Size);
        // The body centre is placed relative to the stage centre using the sprite's own offset
        // from the middle of its canvas, scaled to screen size.
        var centerX = stage.X + stage.Width / 2 +
            ((left + right + 1) / 2.0 - canvasWidth / 2.0) * SpriteScale;
        var centerY = stage.Bottom -
            (canvasHeight - ((top + bottom + 1) / 2.0)) * SpriteScale;
        return new(centerX - Size / 2, centerY - Size / 2, Size, Size);
    }

    /// <summary>Converts desired pixel size back to sprite scale.</summary>
    public static double SpriteScale => Size / ReferenceExtent;
    /// <summary>
    /// Ratio of the current scale to the library's base scale. The stage size is multiplied by it.
    /// </summary>
    public static double ScaleRatio => SpriteScale / SpriteLibrary.GlobalScale;
    public static (double Width, double Height) StageSize
    {
        get
        {
            var (w, h) = SpriteLibrary.StageSize;
            return (w * ScaleRatio, h * ScaleRatio);
        }
    }
}
