using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dopy.App.UI;

/// <summary>	Cat-face tray icon on a 36×36 grid.	</summary>
/// <remarks>	A near-black head silhouette with two ears (notched), with the eyes and nose cut out as holes; the background stays transparent.	</remarks>
public static class CatHeadIcon
{
	/// <summary>
	/// Design grid size; all coordinates below are in grid units, scaled by k = px / 36.
	/// </summary>
	private const double GridSize = 36.0;

	/// <summary>	Returns a pixel-aligned, pre-multiplied BGRA icon rendered at ~3× supersampling for crisp scaling.	</summary>
	public static BitmapSource Image(bool blink, double pointSize = 18) =>
		Render((int)Math.Round(pointSize * 3), blink);

	private static BitmapSource? Render(int px, bool blink) {
		var k = px / GridSize;
		var black = new SolidColorBrush(Color.FromRgb(20, 20, 20));
		black.Freeze();
		Geometry? body = null;
		void Add(Geometry g) {
			g.Freeze();
			// Shapes are unioned in call order, so ears and head are added before any cut-outs.
			body = body is null ? g : Geometry.Combine(body, g, GeometryCombineMode.Union, null);
		}
		void Sub(Geometry g) {
			g.Freeze();
			// Subtractions need an existing body; a cut made before any Add is dropped.
			if (body is not null) body = Geometry.Combine(body, g, GeometryCombineMode.Exclude, null);
		}
		Add(Triangle(P(5, 13, k), P(8, 1, k), P(17, 10, k)));	// left ear
		Add(Triangle(P(31, 13, k), P(28, 1, k), P(19, 10, k)));	// right ear
		Add(new EllipseGeometry(EllipseRect(5, 7, 31, 32, k)));	// head
		Sub(Triangle(P(8, 11, k), P(9, 4, k), P(14, 9, k)));	// left ear notch
		Sub(Triangle(P(28, 11, k), P(27, 4, k), P(22, 9, k)));	// right ear notch
		if (blink) {
			// Closed eyes are thin rounded bars, 6×2 grid units, at the open eyes' height.
			Sub(new RectangleGeometry(new Rect(11 * k, 18 * k, 6 * k, 2 * k), k, k));	// left eye closed
			Sub(new RectangleGeometry(new Rect(19 * k, 18 * k, 6 * k, 2 * k), k, k));	// right eye closed
		} else {
			Sub(new EllipseGeometry(EllipseRect(12, 16, 16, 22, k)));	// left eye
			Sub(new EllipseGeometry(EllipseRect(20, 16, 24, 22, k)));	// right eye
		}
		// The nose is cut after the eyes, so it is a hole for both blink states.
		Sub(Triangle(P(16, 24, k), P(20, 24, k), P(18, 27, k)));	// nose
		if (body is null) return null;
		body.Freeze();
		var dv = new DrawingVisual();
		using (var dc = dv.RenderOpen()) dc.DrawGeometry(black, null, body);
		// Rendered at 96 DPI, so one unit is one pixel and the px size is the exact bitmap size.
		var rtb = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
		rtb.Render(dv);
		// Frozen so the bitmap can be shared across threads and cached.
		rtb.Freeze();
		return rtb;
	}

	private static Point P(double x, double y, double f) => new Point(x * f, y * f);
	private static Rect EllipseRect(double x0, double y0, double x1, double y1, double f)
		=> new Rect(x0 * f, y0 * f, (x1 - x0) * f, (y1 - y0) * f);
	private static StreamGeometry Triangle(Point a, Point b, Point c) {
		var g = new StreamGeometry();
		using (var ctx = g.Open()) {
			ctx.BeginFigure(a, isFilled: true, isClosed: true);
			ctx.LineTo(b, isStroked: true, isSmoothJoin: false);
			ctx.LineTo(c, isStroked: true, isSmoothJoin: false);
		}
		return g;
	}
}
