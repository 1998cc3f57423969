/*
 * Builds the tray icon's walk cycle. For walk frames 37 through 49, it looks up each file through
 * SpriteLibrary, decodes it, and crops the cat region after scaling it from the 389x270 reference
 * to the frame's real pixel size. Each crop is then rescaled to the requested height. Frames with
 * no path or a failed crop are skipped, so the list can have fewer than 13 entries or be empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
    /// Enumerable.Range(37, 13) yields the indices 37 to 49 inclusive.
    /// </summary>
    private static readonly int[] LoopFrames = Enumerable.Range(37, 13).ToArray();

    public static IReadOnlyList<BitmapSource> Frames(double pointHeight)
    {
        SpriteLibrary.LoadAll();
        var result = new List<BitmapSource>();
        foreach (int i in LoopFrames)
        {
            string? path = SpriteLibrary.FramePath("walk", i);
            if (path is null)
            {
                continue;
            }
            BitmapSource? cropped = LoadCroppedFrame(path);
            if (cropped is null)
            {
                continue;
            }
            // The width keeps the crop's aspect ratio: a pointHeight of 16 gives 16 × 286 / 207 ≈
            // 22.1. The scale factors use each crop's real pixels, so frames of different
            // resolutions end up the same size.
            double width = pointHeight * (CropRect.Width / CropRect.Height);
            double sx = width / cropped.PixelWidth;
            double sy = pointHeight / cropped.PixelHeight;
            var transform = new TransformedBitmap(cropped, new ScaleTransform(sx, sy));
            transform.Freeze();
            result.Add(transform);
        }
        return result;
    }

    private static BitmapSource? LoadCroppedFrame(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            var decoder = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapSource frame = decoder.Frames[0];
            if (frame.Format != PixelFormats.Bgra32)
            {
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            }
            // The reference rectangle scales separately on each axis. For a 778x540 frame, sx = sy
            // = 2, so the crop becomes (56, 64, 572, 414).
            double sx = frame.PixelWidth / 389.0;
            double sy = frame.PixelHeight / 270.0;
            int x = (int)Math.Round(CropRect.X * sx);
            int y = (int)Math.Round(CropRect.Y * sy);
            int w = (int)Math.Round(CropRect.Width * sx);
            int h = (int)Math.Round(CropRect.Height * sy);
            // Keeps the rectangle inside the frame when rounding or a smaller frame pushes it past
            // the right or bottom edge. If the origin itself lies outside the frame, the size
            // drops to zero or below and the frame is rejected.
            w = Math.Min(w, frame.PixelWidth - x);
            h = Math.Min(h, frame.PixelHeight - y);
            if (w <= 0 || h <= 0)
            {
                return null;
            }
            var cropped = new CroppedBitmap(frame, new Int32Rect(x, y, w, h));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            // Any file or decode error drops only this frame, so the rest of the cycle still
            // loads.
            return null;
        }
    }
}
