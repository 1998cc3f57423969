/*
 * Resizes a square frame. Hit maps a point to an edge or corner handle within a slack band, and
 * Drag turns a pointer offset on that handle into a new clamped size and position. Signs are -1
 * for the left/top edge, 1 for the right/bottom edge and 0 for neither.
 */
using System;

namespace Dopy.Core;

/// <summary>
/// 正方形外框缩放的纯数学：命中、最小/最大尺寸和位置重算都在这里统一执行。
/// </summary>
public readonly record struct SquareResizeHandle(int X, int Y);

public readonly record struct ResizeSquare(double X, double Y, double Size);

public static class SquareResizeGeometry
{
    /// <summary>返回非零 X/Y 符号的拖拽手柄；边框内部与外部都返回 null。</summary>
    public static SquareResizeHandle? Hit(
        double x, double y, ResizeSquare square, double slack = 7)
    {
        if (x < square.X - slack || x > square.X + square.Size + slack ||
            y < square.Y - slack || y > square.Y + square.Size + slack)
            return null;
        // The near edge is checked first, so when Size ≤ 2 * slack both edges match and -1 wins.
        // Example: square (100,100,50) and point (148,102) give h = 1 and v = -1, the top-right
        // handle.
        var h = Math.Abs(x - square.X) <= slack ? -1
            : Math.Abs(x - square.X - square.Size) <= slack ? 1 : 0;
        var v = Math.Abs(y - square.Y) <= slack ? -1
            : Math.Abs(y - square.Y - square.Size) <= slack ? 1 : 0;
        // Points inside the band but clear of every edge get no handle.
        return h != 0 || v != 0 ? new SquareResizeHandle(h, v) : null;
    }

    /// <summary>双轴拖拽采用更大的有符号位移，先夹边再按被拖轴重定位。</summary>
    public static ResizeSquare Drag(
        ResizeSquare start, SquareResizeHandle handle,
        double dx, double dy, double minimum, double maximum)
    {
        // Multiplying by the sign makes outward drags positive: on a left handle, dx = -10 gives
        // rx = 10, so the square grows.
        var rx = dx * handle.X;
        var ry = dy * handle.Y;
        // On a corner, the axis with the larger magnitude wins.
        var delta = handle.X == 0 ? ry : handle.Y == 0 ? rx
            : Math.Abs(rx) >= Math.Abs(ry) ? rx : ry;
        // The new size is rounded away from zero, then clamped to [minimum, maximum].
        var size = Math.Clamp(Math.Round(
            start.Size + delta, MidpointRounding.AwayFromZero), minimum, maximum);
        // The edge opposite the dragged one stays fixed, and an undragged axis stays centered.
        // Example: start (100,100,50), handle (1,0), dx = 12 gives size 62, x = 100 and y = 94.
        var x = handle.X < 0 ? start.X + start.Size - size
            : handle.X > 0 ? start.X : start.X + (start.Size - size) / 2;
        var y = handle.Y < 0 ? start.Y + start.Size - size
            : handle.Y > 0 ? start.Y : start.Y + (start.Size - size) / 2;
        return new(x, y, size);
    }
}
