using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dopy.App.UI;

/// <summary>	WPF element that renders the pixel cat plus bubble text and work spinner.	</summary>
/// <remarks>
/// <para>	The cat element (and the control bar row below it) stay hit-test invisible: the whole window region in
/// clickthrough is hit-testable while this overlay window is active, so if the cat stole hits, the system
/// would see no gap between the two windows — nothing would fall through and the cat's own controls would be
/// unreachable. Cat hits instead go through <see cref="CatHit"/>, which checks the window's
/// non-transparent pixels.	</para>
/// </remarks>
public sealed class CatElement : FrameworkElement
{
	/// <summary>	Gap between the sitting head and a bubble, room reserved for the bubble, and the margin above the bubble.	</summary>
	public const double BubbleHeadGap = 4, BubbleReserve = 64, BubbleTopMargin = 6;
	/// <summary>	Window space under the cat's stage that is now reserved for the control bar (an overlay window's top edge
	/// can only be moved together with its bottom edge, so the two windows are kept glued with a fixed height). The cat's
	/// feet ride this far above the window's bottom edge, and the bubble's clearance is measured from there instead.	</summary>
	public static double ControlBarReserve
		=> ControlBar.MeasuredHeight(Core.Behavior.BehaviorEngine.ActivityState.None) + ControlBarGap + ControlBarBottom;
	/// <summary>
	/// Gap between the control bar's top and the cat's feet; adds into ControlBarReserve, so
	/// changing it moves the feet and the whole bubble stack.
	/// </summary>
	public const double ControlBarGap = 4;
	/// <summary>
	/// Space left under the control bar down to the window's bottom edge; also part of
	/// ControlBarReserve.
	/// </summary>
	public const double ControlBarBottom = 4;

	public Core.PetController? Controller;
	public double SpinnerPhase;
	/// <summary>
	/// Text of the one-shot meow bubble; it shows only while the current time is before
	/// _meowHideAt.
	/// </summary>
	private string _meowText = "";
	private DateTime _meowHideAt = DateTime.MinValue;
	/// <summary>
	/// MinValue makes the first TickAutoMeow call eligible at once; the 25% roll still decides
	/// whether it pops.
	/// </summary>
	private DateTime _nextAutoMeowAt = DateTime.MinValue;
	public bool Resizing;
	private readonly Core.Sprites.CatAnimator _animator = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private static readonly FontFamily Font = new FontFamily("Microsoft YaHei UI, Segoe UI");

	public CatElement() {
		RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
		// Cat hits go through CatHit on the opaque pixels instead, so the element itself must
		// never take WPF hits.
		IsHitTestVisible = false;
	}

	/// <summary>	Window size that fits the stage, the bubble above the sitting head and the control bar below.	</summary>
	public static Size PreferredSize() {
		// Height is the larger of the stage and the head-plus-bubble room, so a short stage still
		// leaves space for a bubble above the head.
		var (stageW, stageH) = PetSizeSettings.StageSize;
		var headRoom = IdleHeadOffset() + BubbleHeadGap + BubbleReserve;
		var height = ControlBarReserve + Math.Max(stageH, headRoom) + BubbleTopMargin;
		// The 28 and 8 are side padding; the width fits whichever is wider, the stage or the idle
		// control bar.
		return new Size(Math.Max(stageW + 28, ControlBar.MeasuredWidth(Core.Behavior.BehaviorEngine.ActivityState.None) + 8), height);
	}

	/// <summary>	Distance from the feet up to the sitting cat's head top; the head top sits 35 source rows below the frame's top edge.	</summary>
	private static double IdleHeadOffset() {
		double scale = PetSizeSettings.SpriteScale;
		// Fallback source height used when the sit frame is missing or reports no height.
		double frameH = Core.Sprites.SpriteLibrary.RefCanvasH;
		var f = Core.Sprites.SpriteLibrary.FramePath("stand_sit", 0);
		if (f is not null) {
			var (_, ph) = Core.Sprites.SpriteLibrary.PixelSize(f);
			if (ph > 0) frameH = ph;
		}
		// Example: a 270-row frame at scale 0.5 gives (270 - 35) * 0.5 = 117.5 units from feet to
		// head top.
		return (frameH - 35) * scale;
	}

	private Rect StageRect() {
		var (stageW, stageH) = PetSizeSettings.StageSize;
		var x = (ActualWidth - stageW) / 2;
		// The feet rest on the control bar reserve, not on the window bottom.
		var bottom = ActualHeight - ControlBarReserve;
		return new Rect(x, bottom - stageH, stageW, stageH);
	}

	/// <summary>	Drops the cached hit mask after a size change and redraws.	</summary>
	public void RefreshSize() {
		// Clearing the mask makes CatHit miss until the next render rebuilds it at the new scale.
		_hitAlpha = [];
		_hitContentRect = Rect.Empty;
		InvalidateVisual();
	}

	/// <summary>	The resize square in window coordinates (same geometry as the draw: the cat's own area, horizontally centered).	</summary>
	public Rect ResizeSquare() => PetSizeSettings.Square(StageRect());

	/// <summary>	Which square edge/corner `point` grabs in resize mode (edge band + corner brackets), or null for a miss.	</summary>
	public Core.SquareResizeHandle? ResizeHit(Point point) {
		var s = ResizeSquare();
		// The square is computed before this check, but only resize mode returns a handle; 7 is
		// the grab band width.
		if (!Resizing) return null;
		return Core.SquareResizeGeometry.Hit(point.X, point.Y,
			new Core.ResizeSquare(s.X, s.Y, s.Width), 7);
	}
	private const double MeowShowDuration = 1.8;

	private static readonly string[] MeowWords =
	[
		"meow", "mew", "mrow", "mraow", "mrrp", "nya", "purr", "prrr", "meww", "meeow", "mrrow",
	];

	/// <summary>	One-shot meow bubble with a random word; also schedules the next spontaneous meow.	</summary>
	public void PopMeow(bool auto) {
		_meowText = RandomMeow();
		var now = DateTime.UtcNow;
		_meowHideAt = now.AddSeconds(MeowShowDuration);
		// The next spontaneous meow comes 14–30 s later, whether this pop was automatic or a
		// click.
		_nextAutoMeowAt = now.AddSeconds(14 + Random.Shared.NextDouble() * 16);
		InvalidateVisual();
	}

	/// <summary>	Occasional spontaneous meow; skipped while wall-hidden, in a dragging or walking posture, or if one is already showing.	</summary>
	public void TickAutoMeow() {
		if (Controller is null) return;
		if (Controller.IsWallHidden) return;
		// No automatic meow while dragged or walking.
		if (Controller.Snapshot.State is Core.PetState.Dragging or Core.PetState.Walking) return;
		var now = DateTime.UtcNow;
		if (now < _nextAutoMeowAt) return;
		// Never stacks a new meow over one still showing.
		if (now < _meowHideAt) return;
		// Only one roll in four pops; a failed roll retries in 4–8 s instead of waiting the full
		// 14–30 s.
		if (Random.Shared.NextDouble() < 0.25) PopMeow(auto: true);
		else _nextAutoMeowAt = now.AddSeconds(4 + Random.Shared.NextDouble() * 4);
	}

	private static string RandomMeow() {
		var r = Random.Shared;
		// Half the words are built as m + 1–3 e + 1–3 o + 0–2 w, for example "meeoow"; the other
		// half come from the fixed list.
		var word = r.Next(2) == 0
			? "m" + new string('e', r.Next(1, 4)) + new string('o', r.Next(1, 4)) + new string('w', r.Next(0, 3))
			: MeowWords[r.Next(MeowWords.Length)];
		// The length guards together with the final slice keep the word at 20 characters or fewer.
		if (r.Next(2) == 0 && word.Length < 18) word += new string('~', r.Next(1, 3));
		if (r.Next(5) == 0 && word.Length < 20) word += "!";
		return word.Length <= 20 ? word : word[..20];
	}

	/// <summary>	Pixel-drawn one-shot bubble (pixel fill: keep geometry on whole-pixel boundaries so the edges don't smear after scaling).	</summary>
	private void DrawMeowBubble(DrawingContext dc, string text, Rect stage) {
		if (string.IsNullOrEmpty(text)) return;
		var fill = new SolidColorBrush(Color.FromRgb(252, 247, 230));
		var edge = new SolidColorBrush(Color.FromRgb(41, 33, 28));
		var shadow = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0));
		const double padX = 3, glyphH = 7, outline = 1, tail = 4;
		var textWidth = MeowFont.WidthInPixels(text);
		var contentW = textWidth + 2 * padX + 2 * outline;
		var availW = ActualWidth - 2 * tail;
		// Scale is a whole number, 1 or 2, so every bubble pixel maps to whole device units; it
		// drops to 1 when a 2× bubble would not fit the window width.
		var scale = Math.Floor(Math.Min(2, availW / Math.Max(1, contentW)));
		if (scale < 1) scale = 1;
		var o = outline * scale;
		var px = padX * scale;
		// Vertical padding is one source pixel less than the horizontal padding.
		var py = (padX - 1) * scale;
		var boxW = textWidth * scale;
		var boxH = glyphH * scale;
		var bubbleW = Math.Round(boxW + 2 * px + 2 * o);
		var bubbleH = Math.Round(boxH + 2 * py + 2 * o);
		var tailH = 2 * scale;
		var left = Math.Round(stage.X + stage.Width / 2 - bubbleW / 2);
		// Clamps the bubble so it stays at least the tail width inside both window edges.
		left = Math.Min(Math.Max(tail, left), ActualWidth - bubbleW - tail);
		var bodyTop = IdleHeadTopY() - BubbleHeadGap - tailH;
		// When the head sits too close to the top, the bubble is pinned at the top margin. bodyTop
		// is then recomputed so the tail still hangs from the bubble's actual bottom.
		var top = Math.Max(tail, Math.Round(bodyTop - bubbleH));
		bodyTop = top + bubbleH;
		var stageCenter = Math.Round(stage.X + stage.Width / 2);
		// The tail tip follows the stage center but is kept inside the bubble's outline corners.
		var tipX = Math.Min(Math.Max(left + o + scale, stageCenter),
			left + bubbleW - o - scale);
		var tailLeftX = Math.Round(tipX - 1.5 * scale);
		var tailRightX = Math.Round(tipX - 0.5 * scale);
		var shadowOffset = scale;
		// The shadow is drawn first, offset one scale unit down and right, so the body paints over
		// all but its edge.
		Fill(left + shadowOffset, top + shadowOffset, bubbleW, bubbleH, shadow);
		Fill(tailLeftX + shadowOffset, bodyTop + shadowOffset, 3 * scale, scale, shadow);
		Fill(tailRightX + shadowOffset, bodyTop + scale + shadowOffset, scale, scale, shadow);
		Fill(left, top, bubbleW, bubbleH, edge);
		Fill(left + o, top + o, bubbleW - 2 * o, bubbleH - 2 * o, fill);
		Fill(tailLeftX, bodyTop, 3 * scale, scale, edge);
		Fill(tailRightX, bodyTop + scale, scale, scale, edge);
		// Paints over the outline just above the tail so the tail opens into the bubble without a
		// border line.
		Fill(tailRightX, bodyTop - o, scale, o, fill);
		var textLeft = Math.Round(left + (bubbleW - textWidth * scale) / 2);
		var textTop = Math.Round(top + (bubbleH - boxH) / 2);
		MeowFont.Draw(text, textLeft, textTop, scale, edge, dc);
		void Fill(double x, double y, double w, double h, Brush brush)
			=> dc.DrawRectangle(brush, null, new Rect(x, y, w, h));
	}

	protected override void OnRender(DrawingContext dc) {
		var snapshot = Controller?.Snapshot;
		if (snapshot is null) return;
		var stage = StageRect();
		var now = _clock.Elapsed.TotalSeconds;
		// Uses the element's own stopwatch rather than wall time, so animation timing ignores
		// system clock changes.
		_animator.Update(
			snapshot.State, snapshot.Facing, snapshot.ActiveAnimation, snapshot.Mirrored, now);
		var frame = _animator.GetOutput(now);

		// The hit mask is rebuilt from the same frame and mirror that are drawn, so hits match
		// what is on screen.
		UpdateHitMask(frame.Action, frame.Index, frame.Mirror, stage);
		double breathe = Core.Sprites.SpriteLibrary.IsQuietIdle(frame.Action)
			? 1.0 + 0.012 * Math.Sin(now * 1.6) : 1.0;
		var feetY = stage.Y + stage.Height;
		if (breathe != 1) dc.PushTransform(new ScaleTransform(1, breathe, stage.X + stage.Width / 2, feetY));
		DrawAction(dc, frame.Action, frame.Index, stage, frame.Mirror);
		if (breathe != 1) dc.Pop();

		// Zs appear only when no explicit animation overrides the sleep state.
		if (snapshot.State == Core.PetState.Sleeping && string.IsNullOrEmpty(snapshot.ActiveAnimation))
			DrawSleep(dc, stage);
		if (snapshot is { State: Core.PetState.Busy, Task: { } task })
			DrawBusy(dc, task, stage);
		var wallHidden = Controller?.IsWallHidden == true;
		// The meow bubble takes priority over the controller's bubble text. Both are hidden during
		// resize, and the meow is also hidden while wall-hidden.
		if (!Resizing && !wallHidden && DateTime.UtcNow < _meowHideAt && !string.IsNullOrEmpty(_meowText))
			DrawMeowBubble(dc, _meowText, stage);
		else if (!Resizing && !string.IsNullOrEmpty(snapshot.BubbleText))
			DrawBubble(dc, snapshot.BubbleText, stage);
		if (Resizing) DrawResizeFrame(dc);
	}

	private void DrawResizeFrame(DrawingContext dc) {
		var sq = ResizeSquare();
		var accent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xd4));
		var pen = new Pen(accent, 1.0);
		dc.DrawRectangle(null, pen, sq);
		var cx = sq.X + sq.Width / 2;
		var cy = sq.Y + sq.Height / 2;
		const double d = 3.0;
		foreach (var hx in new[] { sq.Left, cx, sq.Right }) {
			foreach (var hy in new[] { sq.Top, cy, sq.Bottom }) {
				// Eight handles: corners and edge midpoints, with the center skipped.
				if (hx == cx && hy == cy) continue;
				dc.DrawRectangle(Brushes.White, pen, new Rect(hx - d, hy - d, d * 2, d * 2));
			}
		}
		var label = new FormattedText($"{PetSizeSettings.Size:0} × {PetSizeSettings.Size:0} px",
			CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
			new Typeface(Font, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal),
			10.5, accent, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		dc.DrawText(label, new Point(sq.X + (sq.Width - label.Width) / 2, sq.Top - label.Height - 7));
	}

	private void DrawAction(DrawingContext dc, string action, int index, Rect stage, bool mirror) {
		var image = Sprites.SpriteImageCache.Image(action, index);
		if (image is null) return;
		double scale = PetSizeSettings.SpriteScale;
		var w = image.PixelWidth * scale;
		var h = image.PixelHeight * scale;
		var x = stage.X + (stage.Width - w) / 2;
		var y = stage.Y + stage.Height - h;
		if (mirror) {
			// Mirrors around the image's own vertical center so it stays in place.
			dc.PushTransform(new ScaleTransform(-1, 1, x + w / 2, 0));
			dc.DrawImage(image, new Rect(x, y, w, h));
			dc.Pop();
		} else {
			dc.DrawImage(image, new Rect(x, y, w, h));
		}
	}

	private string _hitKey = "";
	private byte[] _hitAlpha = [];
	private int _hitW, _hitH;
	private Rect _hitDrawRect;
	private bool _hitMirror;
	private Rect _hitContentRect;

	private void UpdateHitMask(string action, int index, bool mirror, Rect stage) {
		var image = Sprites.SpriteImageCache.Image(action, index);
		if (image is null) { _hitAlpha = []; _hitContentRect = Rect.Empty; return; }
		double scale = PetSizeSettings.SpriteScale;
		var w = image.PixelWidth * scale;
		var h = image.PixelHeight * scale;
		var x = stage.X + (stage.Width - w) / 2;
		var y = stage.Y + stage.Height - h;
		_hitDrawRect = new Rect(x, y, w, h);
		_hitMirror = mirror;
		var key = $"{action}#{index}";
		// Alpha is reloaded only when the frame changes or the mask was cleared. The draw rect and
		// mirror are updated every frame because the scale and stage can change.
		if (key != _hitKey || _hitAlpha.Length == 0) {
			_hitKey = key;
			(_hitAlpha, _hitW, _hitH) = Sprites.SpriteImageCache.Alpha(action, index);
		}
		var bounds = Sprites.SpriteImageCache.Bounds(action, index);
		if (!bounds.HasContent) { _hitContentRect = Rect.Empty; return; }
		// When mirrored, the columns flip: col c becomes W-1-c, so the min and max columns swap
		// roles.
		var left = _hitMirror ? _hitW - 1 - bounds.MaxCol : bounds.MinCol;
		var right = _hitMirror ? _hitW - 1 - bounds.MinCol : bounds.MaxCol;
		var x0 = _hitDrawRect.X + left * scale;
		// Adds +1 because MaxCol and MaxRow are inclusive pixel indices.
		var x1 = _hitDrawRect.X + (right + 1) * scale;
		var y0 = _hitDrawRect.Y + bounds.MinRow * scale;
		var y1 = _hitDrawRect.Y + (bounds.MaxRow + 1) * scale;
		_hitContentRect = new Rect(x0, y0, x1 - x0, y1 - y0);
	}

	public Point StageCenter() {
		var stage = StageRect();
		return new Point(stage.X + stage.Width / 2, stage.Y + stage.Height / 2);
	}

	public Rect StageRectInWindow() => StageRect();

	/// <summary>	The cat's own visible area, in window coordinates — for a tight boundary/hit-test around the cat (the stage is padded taller than the cat by the bubble/border reserve, and would push the sitting cat far up off-screen).	</summary>
	public Rect CatContentRect() => _hitContentRect.Width > 0 ? _hitContentRect : StageRect();

	/// <summary>	The sitting cat's perceived head top in window coordinates (fixed while the feet stay put; matches what the bubble should butt against).	</summary>
	public double IdleHeadTopY() => ActualHeight - ControlBarReserve - IdleHeadOffset();

	/// <summary>	The x of the cat's visible (non-transparent) content's left edge in window coordinates. This window fits the longest (running) animation, so the cat draws sitting mid-window — a drop zone at the window's left edge is not near the cat when it sits idle.	</summary>
	public double CatVisibleLeftX() {
		var stage = StageRect();
		var f = Core.Sprites.SpriteLibrary.FramePath("stand_sit", 0);
		if (f is not null) {
			var (pw, _) = Core.Sprites.SpriteLibrary.PixelSize(f);
			var w = pw * PetSizeSettings.SpriteScale;
			// Uses the sit frame's width centered in the stage, the same placement as DrawAction,
			// rather than the current frame.
			return stage.X + (stage.Width - w) / 2;
		}
		return stage.X;
	}

	/// <summary>	Hit slack for clicks and for hover.	</summary>
	public const double ClickSlack = 4, HoverSlack = 12;
	/// <summary>
	/// Pixels with alpha at or below this count as transparent, so faint antialiased fringes don't
	/// catch clicks.
	/// </summary>
	private const byte AlphaHitThreshold = 24;

	/// <summary>	Hit by non-transparent pixels only (no bounding box), probing the point and its eight neighbours at `slack` distance. Misses while no mask is set yet.	</summary>
	public bool CatHit(Point p, double slack) {
		if (_hitAlpha.Length == 0 || _hitDrawRect.Width <= 0) return false;
		double s = PetSizeSettings.SpriteScale;
		foreach (var (dx, dy) in new[] { (0, 0), (slack, 0), (-slack, 0), (0, slack), (0, -slack),
			(slack, slack), (slack, -slack), (-slack, slack), (-slack, -slack) }) {
			var lx = p.X + dx - _hitDrawRect.X;
			var ly = p.Y + dy - _hitDrawRect.Y;
			if (lx < 0 || ly < 0 || lx >= _hitDrawRect.Width || ly >= _hitDrawRect.Height) continue;
			// Converts window units to source pixels; truncation toward zero is fine because
			// negative offsets were skipped above.
			var col = (int)(lx / s);
			var row = (int)(ly / s);
			// Undoes the mirrored draw so the lookup reads the unflipped alpha.
			if (_hitMirror) col = _hitW - 1 - col;
			if (col < 0 || col >= _hitW || row < 0 || row >= _hitH) continue;
			if (_hitAlpha[row * _hitW + col] > AlphaHitThreshold) return true;
		}
		return false;
	}

	private void DrawSleep(DrawingContext dc, Rect stage) {
		var motes = new[] { ("z", 12.0), ("z", 16.0), ("Z", 22.0) };
		double x = stage.X + stage.Width - 18;
		double y = stage.Y + 2;
		foreach (var (text, size) in motes) {
			var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
				new Typeface(Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size,
				new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)), 1.0);
			dc.DrawText(ft, new Point(x, y));
			x += 10;
			// Each Z rises by 12 units.
			y -= 12;
		}
	}

	private void DrawBusy(DrawingContext dc, Core.PetTask task, Rect stage) {
		const double r = 9;
		var center = new Point(stage.X + stage.Width - 6, stage.Y + 6);
		var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF)), 3)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
		};
		double start = SpinnerPhase;
		double sweep = 4.2;
		var figure = new PathFigure { StartPoint = new Point(
			center.X + r * Math.Cos(start), center.Y + r * Math.Sin(start)) };
		figure.Segments.Add(new ArcSegment(
			new Point(center.X + r * Math.Cos(start + sweep), center.Y + r * Math.Sin(start + sweep)),
			new Size(r, r), 0, sweep > Math.PI, SweepDirection.Clockwise, true));
		var geo = new PathGeometry();
		geo.Figures.Add(figure);
		dc.DrawGeometry(null, pen, geo);
		// A negative progress shows only the spinner, without a percentage.
		if (task.Progress >= 0) {
			int pct = (int)Math.Round(task.Progress * 100);
			var ft = new FormattedText($"{pct}%", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
				new Typeface(Font, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 9,
				Brushes.White, 1.0);
			dc.DrawText(ft, new Point(center.X - 10, center.Y + 12));
		}
	}

	private void DrawBubble(DrawingContext dc, string text, Rect stage) {
		var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
			new Typeface(Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 12,
			new SolidColorBrush(Color.FromRgb(26, 26, 26)), 1.0);
		double padX = 8, padY = 5;
		// The width is capped at the stage width plus 24, but the text is not wrapped, so long
		// text can overrun.
		double w = Math.Min(ft.Width + padX * 2, stage.Width + 24);
		double h = ft.Height + padY * 2;
		double x = stage.X + stage.Width / 2 - w / 2;
		// Keep the bubble just above the sitting cat's head (fixed while the feet stay put), not the window top (the window is sized for WALK).
		double y = Math.Max(2, IdleHeadTopY() - 6 - h);
		var rect = new Rect(x, y, w, h);
		var fill = new SolidColorBrush(Color.FromArgb(0xF5, 245, 245, 247));
		var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x66, 0x88, 0x88, 0x88)), 1);
		dc.DrawRoundedRectangle(fill, pen, rect, 7, 7);
		double tailX = stage.X + stage.Width / 2;
		// The tail starts one unit inside the bubble so it overlaps the outline and hides it
		// there.
		var tail = new PathFigure { StartPoint = new Point(tailX - 5, y + h - 1), IsClosed = true };
		tail.Segments.Add(new LineSegment(new Point(tailX + 5, y + h - 1), false));
		tail.Segments.Add(new LineSegment(new Point(tailX, y + h + 6), false));
		var tailGeo = new PathGeometry();
		tailGeo.Figures.Add(tail);
		dc.DrawGeometry(fill, null, tailGeo);
		dc.DrawText(ft, new Point(x + padX, y + padY));
	}
}
