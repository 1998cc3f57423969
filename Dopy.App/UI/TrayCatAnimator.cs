using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dopy.Core.Sprites;

namespace Dopy.App.UI;

/// <summary>
/// Native desktop cat art for the tray: crops shared Dopy sprite frames
/// so only the cat shows (no grey/white canvas).
/// </summary>
public static class TrayCatAnimator
{
    // Crop of the cat, in coordinates of a 389x270 reference frame.
    private static readonly Rect CropRect = new(28, 32, 286, 207);

    /// <summary>
    /// Frames 37 through 49 of the "walk" action, 13 in all, make up the tray loop.
    /// </summary>
    private static readonly int[] LoopFrames = Enumerable.Range(37, 13).ToArray();

    /// <summary>
    /// Returns frozen frames scaled to the given height, in loop order.
    /// </summary>
    public static IReadOnlyList<System.Windows.Media.Imaging.BitmapSource> Frames(double pointHeight)
    {
        SpriteLibrary.LoadAll();
        var result = new List<System.Windows.Media.Imaging.BitmapSource>();
        foreach (int i in LoopFrames)
        {
            // Frames with no file or a failed decode are skipped, so the list can be shorter than
            // 13 or empty.
            string? path = SpriteLibrary.FramePath("walk", i);
            if (path is null)
            {
                continue;
            }
            System.Windows.Media.Imaging.BitmapSource? cropped = LoadCroppedFrame(path);
            if (cropped is null)
            {
                continue;
            }
            // Output width keeps the crop's aspect ratio, so a 16-point height gives 16 * 286 /
            // 207, about 22.1 points wide; sx and sy differ when a source frame is not 389x270 in
            // proportion.
            double size = pointHeight * (CropRect.Width / CropRect.Height);
            double sx = size / cropped.PixelWidth;
            double sy = pointHeight / cropped.PixelHeight;
            var transform = new System.Windows.Media.Imaging.TransformedBitmap(cropped, new ScaleTransform(sx, sy));
            transform.Freeze();
            result.Add(transform);
        }
        return result;
    }

    private static System.Windows.Media.Imaging.BitmapSource? LoadCroppedFrame(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            System.Windows.Media.Imaging.BitmapSource frame = decoder.Frames[0];
            if (frame.Format != System.Windows.Media.PixelFormats.Bgra32)
            {
                frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            }
            // The crop rectangle is scaled from the 389x270 reference to the actual pixel size, so
            // a 778x540 frame crops at 56,64 with size 572x414.
            double sx = frame.PixelWidth / 389.0;
            double sy = frame.PixelHeight / 270.0;
            int x = (int)System.Math.Round(CropRect.X * sx);
            int y = (int)System.Math.Round(CropRect.Y * sy);
            int w = (int)System.Math.Round(CropRect.Width * sx);
            int h = (int)System.Math.Round(CropRect.Height * sy);
            // Rounding can push the crop past the frame edge; clamping keeps CroppedBitmap inside
            // the source, and a non-positive size means nothing to show.
            w = System.Math.Min(w, frame.PixelWidth - x);
            h = System.Math.Min(h, frame.PixelHeight - y);
            if (w <= 0 || h <= 0)
            {
                return null;
            }
            var cropped = new System.Windows.Media.Imaging.CroppedBitmap(frame, new System.Windows.Int32Rect(x, y, w, h));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            // Any read or decode error drops this frame instead of failing the whole tray
            // animation.
            return null;
        }
    }
}
