/*
 * Stores a rectangular grid of color-role characters, padded from possibly ragged rows, to be
 * mapped to colors at render time. Writes outside the grid are dropped and reads outside it return
 * transparent.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dopy.Core.Sprites;

/// <summary>
/// 语义像素画布：每个格子是带颜色语义的字符（. 透明 / o 描边 / b 主体毛色 / e 瞳孔），
/// 渲染阶段再把语义映射成 RGB —— 这样外观切换只需换调色板。
/// </summary>
public sealed class PixelCanvas
{
    public int Width { get; }
    public int Height { get; }
    private readonly char[][] _rows;

    public PixelCanvas(IReadOnlyList<string> grid)
    {
        // An empty grid yields a 0x0 canvas. Rows shorter than the widest are padded with '.'.
        var w = grid.Count == 0 ? 0 : grid.Max(s => s.Length);
        Width = w;
        Height = grid.Count;
        _rows = new char[Height][];
        for (var y = 0; y < Height; y++)
        {
            var src = grid[y];
            var row = new char[w];
            for (var x = 0; x < w; x++) row[x] = x < src.Length ? src[x] : '.';
            _rows[y] = row;
        }
    }

    public void Set(char ch, int x, int y)
    {
        // Out-of-range writes are silently ignored.
        if (y < 0 || y >= Height || x < 0 || x >= Width) return;
        _rows[y][x] = ch;
    }

    public char CharAt(int x, int y)
        => (y >= 0 && y < Height && x >= 0 && x < Width) ? _rows[y][x] : '.';
}
