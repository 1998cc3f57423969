/*
 * Builds a pixel canvas of color-role characters for one pet state. It copies the base grid, marks
 * both cheeks, then draws the eyes as happy arcs, closed lines or pupils shifted toward the facing
 * direction. Each call returns a fresh canvas, so the shared Base rows are never changed.
 */
using System.Linq;

namespace Dopy.Core.Sprites;

/// <summary>底图定义：每字符 = 一种颜色语义（. 透明 / o 描边 / b 主体毛色 / e 瞳孔 / c 双颊）。</summary>
public static class CatModel
{
    /// <summary>
    /// Row strings may differ in length; PixelCanvas pads short rows with transparent cells.
    /// </summary>
    public static readonly string[] Base =
    [
        ".........bbb.....bb.............",
        ".........bbo....obb.............",
        "........obboooooobbo............",
        "........obbbbbbbbbbo............",
        ".......obbbbbbbbbbbbo...........",
        ".......bbbbbbbbbbbbbb...........",
        ".......bbbbbbbbbbbbbb...........",
        ".......bbbbbobbobbbbb...........",
        "......obbbbbboobbbbbbo..........",
        "......obbbbbbbbbbbbbbo..........",
        ".....obbbbbbbbbbbbbbbo..........",
        ".....obbbbbbbbbbbbbbbo..........",
        ".....obbbbbbbbbbbbbbbo.obo......",
        ".....obbbbbbbbbbbbbbbo.obb......",
        ".....obbbbbbbbbbbbbbbo..bb......",
        ".....obbbbbbbbbbbobbbo..bb......",
        ".....obbbbbbbbobbobbbooobb......",
        ".......bbbbobbobbobbobbbo.......",
        ".......ooobboooboooooooo........",
    ];

    // 双眼瞳孔左上角坐标
    private static readonly (int X, int Y) LeftEye = (10, 6);
    private static readonly (int X, int Y) RightEye = (17, 6);

    /// <summary>
    /// Cheeks sit one row below the eye row.
    /// </summary>
    private const int CheekY = 7;
    // 双颊坐标：左 = LeftEye.X - 1，右 = RightEye.X + 1
    private const int LeftCheekX = 9;
    private const int RightCheekX = 18;

    /// <summary>
    /// Recomputed on every access as the longest row.
    /// </summary>
    public static int Width => Base.Max(s => s.Length);
    public static int Height => Base.Length;

    public static PixelCanvas Canvas(PetState state, Facing facing, bool blink)
    {
        var c = new PixelCanvas(Base);
        c.Set('c', LeftCheekX, CheekY);
        c.Set('c', RightCheekX, CheekY);

        // Emoting 覆盖 blink/sleeping：开心眼表情优先于待机眨眼
        var closed = state == PetState.Sleeping || blink;
        // Example of the emoting eyes: the left eye marks (9,7), (10,6) and (11,7), and the right
        // eye marks (16,7), (17,6) and (18,7). Both cheek cells therefore become outline.
        if (state == PetState.Emoting)
        {
            DrawHappyEye(c, LeftEye.X, LeftEye.Y);
            DrawHappyEye(c, RightEye.X, RightEye.Y);
        }
        else if (closed)
        {
            c.Set('o', LeftEye.X, LeftEye.Y);
            c.Set('o', RightEye.X, RightEye.Y);
        }
        else
        {
            // Example: facing Right puts the pupils at (11,6) and (18,6).
            var (ox, oy) = PupilOffset(facing);
            c.Set('e', LeftEye.X + ox, LeftEye.Y + oy);
            c.Set('e', RightEye.X + ox, RightEye.Y + oy);
        }
        return c;
    }

    private static (int, int) PupilOffset(Facing facing) => facing switch
    {
        Facing.Center => (0, 0),
        Facing.Left => (-1, 0),
        Facing.Right => (1, 0),
        Facing.Up => (0, -1),
        Facing.Down => (0, 1),
        _ => (0, 0),
    };

    private static void DrawHappyEye(PixelCanvas c, int x, int y)
    {
        c.Set('o', x - 1, y + 1);
        c.Set('o', x, y);
        c.Set('o', x + 1, y + 1);
    }
}
