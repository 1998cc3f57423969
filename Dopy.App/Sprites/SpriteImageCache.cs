using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dopy.Core;
using Dopy.Core.Sprites;

namespace Dopy.App.Sprites;

/// <summary>Decodes sprite PNGs once and reuses Freeze()-d images for GPU animation.</summary>
public static class SpriteImageCache
{
    /// <summary>Pixels at or below this alpha count as background and are left out of
    /// the content bounds.</summary>
    public const byte AlphaThreshold = 24;

    /// <summary>
    /// Keyed by file path and also holds null for failed decodes; it is a plain Dictionary with no
    /// locking, so it is meant for one thread.
    /// </summary>
    private static readonly Dictionary<string, Frame> Cache = new();

    private sealed class Frame
    {
        public BitmapSource? Image;
        public byte[] Alpha = Array.Empty<byte>();
        public int W;
        public int H;

        /// <summary>True when any pixel's alpha > <see cref="AlphaThreshold"/>, i.e. the frame
        /// actually contains a subject.</summary>
        public bool HasContent;

        /// <summary>Content-pixel left edge (inclusive) at AlphaThreshold.</summary>
        public int MinCol;

        /// <summary>Content-pixel right edge (inclusive) at AlphaThreshold.</summary>
        public int MaxCol;

        /// <summary>Content-pixel top edge (inclusive) at AlphaThreshold.</summary>
        public int MinRow;

        /// <summary>Content-pixel bottom edge (inclusive) at AlphaThreshold.</summary>
        public int MaxRow;
    }

    private static Frame? LoadFrame(string path)
    {
        // A cached null is returned as a hit too, so a bad file is decoded only once until
        // ClearCache.
        if (Cache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        Frame? frame = null;
        try
        {
            using FileStream stream = File.OpenRead(path);
            var decoder = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapFrame raw = decoder.Frames[0];
            // Frames are converted to Bgra32 so the alpha is always at byte offset 3 of each
            // 4-byte pixel.
            BitmapSource src = raw.Format == PixelFormats.Bgra32
                ? raw
                : new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);

            int w = src.PixelWidth;
            int h = src.PixelHeight;
            int stride = w * 4;
            var bytes = new byte[stride * h];
            src.CopyPixels(bytes, stride, 0);

            var alpha = new byte[w * h];
            // Sentinels start outside the image, so maxX stays -1 when no pixel passes the
            // threshold.
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int rowBase = y * w;
                for (int x = 0; x < w; x++)
                {
                    // BGRA: alpha is the 4th byte of each pixel.
                    byte a = bytes[(rowBase + x) * 4 + 3];
                    alpha[rowBase + x] = a;
                    // A strict greater-than, so an alpha of exactly 24 still counts as background.
                    if (a > AlphaThreshold)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // Keep the full stage so the subject's offset within the frame is preserved
            // (zero alpha => transparent).
            var writable = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            writable.WritePixels(new Int32Rect(0, 0, w, h), bytes, stride, 0);
            writable.Freeze();

            frame = new Frame
            {
                Image = writable,
                Alpha = alpha,
                W = w,
                H = h,
                HasContent = maxX >= 0,
                // Clamp the sentinels when the frame has no content (HasContent == false).
                MinCol = Math.Min(minX, w - 1),
                MaxCol = Math.Max(maxX, 0),
                MinRow = Math.Min(minY, h - 1),
                MaxRow = Math.Max(maxY, 0),
            };
        }
        catch (Exception ex)
        {
            // Treat an unexpected file/decode error as a missing frame; the null
            // entry is cached so the file is not retried.
            Log.Error("frame decode failed (" + path + "): " + ex.Message);
        }

        Cache[path] = frame;
        return frame;
    }

    /// <summary>The decoded frame (full-stage sized). Null means the frame is missing or unreadable.</summary>
    public static BitmapSource? Image(string action, int index)
    {
        string? path = SpriteLibrary.FramePath(action, index);
        return path is null ? null : LoadFrame(path)?.Image;
    }

    /// <summary>The alpha channel and stage dims (W/H) of the frame. Empty array and 0,0 when unavailable.</summary>
    public static (byte[] Alpha, int W, int H) Alpha(string action, int index)
    {
        string? path = SpriteLibrary.FramePath(action, index);
        if (path is null)
        {
            return (Array.Empty<byte>(), 0, 0);
        }
        Frame? frame = LoadFrame(path);
        return frame is null
            ? (Array.Empty<byte>(), 0, 0)
            : (frame.Alpha, frame.W, frame.H);
    }

    /// <summary>Content bbox and stage dims of the decoded frame (all zero when missing).</summary>
    public static (bool HasContent, int MinCol, int MaxCol, int MinRow, int MaxRow, int W, int H) Bounds(
        string action, int index)
    {
        string? path = SpriteLibrary.FramePath(action, index);
        if (path is null)
        {
            return (false, 0, 0, 0, 0, 0, 0);
        }

        Frame? frame = LoadFrame(path);
        if (frame is null)
        {
            return (false, 0, 0, 0, 0, 0, 0);
        }

        return (frame.HasContent, frame.MinCol, frame.MaxCol, frame.MinRow, frame.MaxRow, frame.W, frame.H);
    }

    /// <summary>
    /// How far, in DIPs, the cat's pixels are from the window's right edge in the
    /// last frame of the given action (default "peekright"). Returns 0 when the
    /// pose cannot be sized.
    /// </summary>
    public static double PeekWallInset(string action = "peekright")
    {
        int count = SpriteLibrary.FrameCount(action);
        if (count <= 0)
        {
            return 0;
        }

        // The wall pose is the action's last frame.
        (bool hasContent, _, int maxCol, _, _, int w, _) = Bounds(action, count - 1);
        if (!hasContent || w <= 0)
        {
            return 0;
        }

        // Subject's rightmost column -> distance from the window's right edge in DIPs,
        // with the scaled frame centered on the stage.
        double scale = SpriteLibrary.GlobalScale;
        double stageW = SpriteLibrary.StageSize.w;
        double subjectW = w * scale;
        // Columns to the right of the last content column, scaled: w=100, maxCol=79 and scale 2
        // give 40 DIPs.
        double offsetRight = (w - 1 - maxCol) * scale;
        // Half the gap between the stage and the scaled frame, since the frame is centered; with
        // stageW=220 and w=100 at scale 2 that is 10, for a total of 50.
        double inset = (stageW - subjectW) / 2.0;
        // Clamped at 0 for when the scaled frame is wider than the stage.
        return Math.Max(0, offsetRight + inset);
    }

    /// <summary>
    /// Renders a palette-coded canvas to a WPF image via the shared SpriteEngine.
    /// Returns null for an empty canvas.
    /// </summary>
    public static BitmapSource? Render(PixelCanvas canvas, Palette palette, int scale = 2)
    {
        (int w, int h, byte[] bytes)? rendered = SpriteEngine.RenderBgra(canvas, palette);
        if (!rendered.HasValue)
        {
            return null;
        }
        var (w, h, bytes) = rendered.Value;

        var writable = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        writable.WritePixels(new Int32Rect(0, 0, w, h), bytes, w * 4, 0);

        // A scale of 1 or less returns the unscaled bitmap, so zero or negative values never reach
        // ScaleTransform.
        if (scale <= 1)
        {
            writable.Freeze();
            return writable;
        }

        var scaled = new TransformedBitmap(writable, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// Drops both decoded frames and cached failures, so missing files are retried on the next
    /// request.
    /// </summary>
    public static void ClearCache() => Cache.Clear();
}
