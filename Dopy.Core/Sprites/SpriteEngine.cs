namespace Dopy.Core.Sprites;

/// Renders the posed model into pixel rows (full-bleed; no glyphs, no mask).
public static class SpriteEngine
{
    /// Renders the model's charmap into top-down BGRA8 bytes
    /// (premultiplied), bottom-left anchored on a `width*height` canvas.
    public static (int width, int height, byte[] bgra)? RenderBgra(PixelCanvas canvas, Palette palette)
    {
        int w = canvas.Width, h = canvas.Height;
        // A zero or negative dimension yields null instead of an empty buffer.
        if (w <= 0 || h <= 0) return null;
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var c = palette.ColorFor(canvas.CharAt(x, y));
                // Rows are written top-down with four bytes per pixel, so pixel (x,y) starts at
                // (y*w+x)*4.
                int o = (y * w + x) * 4;
                int a = c.A;
                // Premultiply each channel by alpha; e.g. B=200 with A=128 stores 200*128/255 =
                // 100.
                bgra[o] = (byte)(c.B * a / 255);
                bgra[o + 1] = (byte)(c.G * a / 255);
                bgra[o + 2] = (byte)(c.R * a / 255);
                bgra[o + 3] = c.A;
            }
        }
        return (w, h, bgra);
    }
}
