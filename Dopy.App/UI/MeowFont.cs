using System.Windows;
using System.Windows.Media;

namespace Dopy.App.UI;

/// <summary>
/// Pixel font for the meow bubble: glyphs 7 pixels high ('#' = ink), one blank column between
/// glyphs, covering every letter and mark that CatElement's RandomMeow can produce.
/// </summary>
internal static class MeowFont
{
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['a'] = ["....", ".##.", "...#", ".###", "#..#", ".###", "...."],
        ['e'] = ["....", ".##.", "#..#", "####", "#...", ".###", "...."],
        ['m'] = [".....", "##.#.", "#.#.#", "#.#.#", "#.#.#", "#.#.#", "....."],
        ['n'] = ["....", "###.", "#..#", "#..#", "#..#", "#..#", "...."],
        ['o'] = ["....", ".##.", "#..#", "#..#", "#..#", ".##.", "...."],
        ['p'] = ["....", "###.", "#..#", "#..#", "###.", "#...", "#..."],
        ['r'] = ["....", "#.##", "##..", "#...", "#...", "#...", "...."],
        ['u'] = ["....", "#..#", "#..#", "#..#", "#..#", ".###", "...."],
        ['w'] = [".....", "#...#", "#...#", "#.#.#", "#.#.#", ".#.#.", "....."],
        ['y'] = ["....", "#..#", "#..#", "#..#", ".###", "...#", ".##."],
        ['~'] = [".....", ".....", ".##.#", "#..#.", ".....", ".....", "....."],
        ['!'] = ["#", "#", "#", "#", ".", "#", "."],
    };

    /// <summary>Width of an unknown character, drawn blank.</summary>
    private const int BlankWidth = 3;

    private static int GlyphWidth(char c) => Glyphs.TryGetValue(c, out var g) ? g[0].Length : BlankWidth;

    /// <summary>Width of the text in font pixels, spacing included.</summary>
    public static int WidthInPixels(string text)
        => text.Length == 0 ? 0 : text.Sum(GlyphWidth) + text.Length - 1;

    /// <summary>Draws the text with its top-left at (x, y), each font pixel a scale × scale square.</summary>
    public static void Draw(string text, double x, double y, double scale, Brush brush, DrawingContext dc)
    {
        foreach (var c in text)
        {
            if (Glyphs.TryGetValue(c, out var rows))
            {
                for (var row = 0; row < rows.Length; row++)
                    for (var col = 0; col < rows[row].Length; col++)
                        if (rows[row][col] == '#')
                            dc.DrawRectangle(brush, null, new Rect(x + col * scale, y + row * scale, scale, scale));
            }
            x += (GlyphWidth(c) + 1) * scale;
        }
    }
}
