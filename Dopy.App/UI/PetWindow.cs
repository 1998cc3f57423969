using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dopy.App.Platform;
using Dopy.App.Sprites;
using Dopy.Core;
using Dopy.Core.Context;
using Dopy.Core.Platform;
using Dopy.Core.Sprites;
using ActivityState = Dopy.Core.Behavior.BehaviorEngine.ActivityState;

namespace Dopy.App.UI;

/// <summary>
/// The always-on-top, transparent desktop-pet window. Owns the cursor polling loop,
/// synthetic click dispatch, drag/resize, control bar, and edge parking.
/// </summary>
public sealed class PetWindow : Window
{
    private readonly PetController _controller;
    private readonly CatElement _cat;          // strongly typed cat (visibility/size updates/hit-testing)
    private readonly Canvas _root = new();
    public Func<ContextMenu?>? ContextMenuProvider;
    private readonly ControlBar _bar = new();

    private IntPtr _hwnd;
    private readonly DispatcherTimer _frameTimer;


    // Spinner animation phase, advanced every frame.
    private double _spinnerPhase;

    // ---- Dragging state ----
    private bool _isDragging;
    private Point _dragCursorStart;
    private double _dragLeftStart, _dragTopStart;
    private bool _didDrag;

    // Click grace: a click is dispatched only after this long passes without
    // a second click, so a fast double-click is recognised as one.
    private int _pendingClicks;
    private DispatcherTimer? _clickTimer;

    // Control bar state.
    private bool _passthrough = true;          // click-through by default
    private bool _hovering, _barShown;
    private DateTime _barSuppressUntil = DateTime.MinValue; // hides the bar briefly after an action tap
    private const double BarSuppressAfterClick = 1.5;
    private const double HoverHideGrace = 0.7;

    // Anchor-to-default geometry.
    private const double MenuGapToCat = 24;    // gap between pet and default anchor

    // ---- Resize ----
    private SquareResizeHandle? _resizeHandle;
    private ResizeSquare _resizeStartSquare;
    private Point _resizeMouseStart;


    // Wall-hide slide runs in window DIPs; _cat child never moves.
    private DispatcherTimer? _slideTimer;
    private double _dpi = 1.0;

    public PetWindow(PetController controller)
    {
        _controller = controller;
        _cat = new CatElement { Controller = controller };

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;

        var size = CatElement.PreferredSize();
        Width = size.Width;
        Height = size.Height;
        _cat.Width = size.Width;
        _cat.Height = size.Height;

        _root.Children.Add(_cat);
        _root.Children.Add(_bar);
        Content = _root;

        _bar.OnCommand = HandleControlCommand;

        WireController();

        SourceInitialized += OnSourceInitialized;
        DpiChanged += (_, e) => _dpi = e.NewDpi.DpiScaleX;

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        MouseRightButtonDown += OnRightDown;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _cat.Resizing)
            {
                SetResizing(false);           // Escape finishes resizing
                e.Handled = true;
            }
        };

        // The frame loop runs at about 30 Hz at render priority, driving hover, bar, visibility
        // and topmost.
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 30) };
        _frameTimer.Tick += OnFrameTick;
        _frameTimer.Start();
    }

    private void WireController()
    {
        _controller.MoveHandler = (x, y) => MoveTo(x, y);
        _controller.RecenterHandler = () => AnchorToDefault();
        _controller.WallSlideHandler = (side, walk) => SlideToWall(side, walk);
        _controller.WallRestoreHandler = () => RestoreFromWall();
        _controller.NearestWallSideProvider = () => NearestWallSide();
    }

    /// <summary>Stops timers so the dispatcher exits after the last window closes.</summary>
    public void ShutdownCleanup()
    {
        _frameTimer.Stop();
        _slideTimer?.Stop();
        _clickTimer?.Stop();
        _hoverHideTimer?.Stop();
        // Errors from a window that is already closing are swallowed, so shutdown continues.
        try { Hide(); Close(); } catch { }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        _hwnd = helper.Handle;
        _dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

        // Tool-window + layered + no-activate so we can toggle click-through.
        long ex = Win32Interop.GetExStyle(_hwnd);
        ex |= Win32Interop.WS_EX_TOOLWINDOW | Win32Interop.WS_EX_LAYERED | Win32Interop.WS_EX_NOACTIVATE;
        Win32Interop.SetExStyle(_hwnd, ex);
        SetPassthrough(true);

        // Start at the neutral spot: bottom-right — the natural drag handle.
        AnchorToDefault();
    }

    private double DpiScale => _dpi > 0 ? _dpi : 1.0;

    private Point CursorDip()
    {
        Win32Interop.GetCursorPos(out var p);
        // GetCursorPos returns physical pixels, so dividing by the scale gives DIPs. At 150%,
        // pixel 1500 becomes 1000 DIP.
        return new Point(p.X / DpiScale, p.Y / DpiScale);
    }

    /// <summary>Maps screen DIPs to engine coordinates (y up).</summary>
    private PointD ToEngine(double dipX, double dipY)
        => new(dipX, -dipY); // relative values are what matter for distances & flip

    // ------------------------------------------------------------------ frame loop

    private void OnFrameTick(object? sender, EventArgs e)
    {
        // The spinner advances by a fixed 0.16 per tick, so its speed follows the tick rate.
        _spinnerPhase += 0.16;
        _cat.SpinnerPhase = _spinnerPhase;

        bool visible = _controller.Snapshot.Visible;
        UpdatePassthroughAndHover(visible);
        UpdateControlBar();

        if (visible)
        {
            if (Visibility != Visibility.Visible)
                Show();
            _cat.TickAutoMeow();
            _cat.InvalidateVisual();
        }
        else if (Visibility == Visibility.Visible)
        {
            Hide();
        }

        // Reasserting HWND_TOPMOST on every frame keeps the pet above windows that became topmost
        // after it. NOACTIVATE makes sure this never takes focus from the user's app.
        if (_hwnd != IntPtr.Zero)
            Win32Interop.SetWindowPos(_hwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0,
                Win32Interop.SWP_NOMOVE | Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOACTIVATE);
    }

    // ------------------------------------------------------------------ pass-through + hover

    private void UpdatePassthroughAndHover(bool visible)
    {
        if (!visible)
        {
            SetPassthrough(true);
            CancelHoverHide();
            if (_hovering) { _hovering = false; UpdateControlBar(); }
            return;
        }

        Point cursorScreen = CursorDip();
        Point cursorWin = new(cursorScreen.X - Left, cursorScreen.Y - Top);

        // Hover uses a 12 DIP tolerance, looser than the 4 DIP used for presses. The bar then
        // appears slightly before the pointer reaches the sprite.
        bool overCat = _cat.CatHit(cursorWin, CatElement.HoverSlack);
        bool overBar = _barShown
            && _bar.Visibility == Visibility.Visible
            && new Rect(Canvas.GetLeft(_bar), Canvas.GetTop(_bar), _bar.PreferredWidth, _bar.PreferredHeight).Contains(cursorWin);
        SquareResizeHandle? hoveredHandle = _cat.ResizeHit(cursorWin);
        bool overResize = hoveredHandle != null;
        bool captured = overCat || overBar || overResize;

        // Resize-square cursor.
        if (_cat.Resizing && _resizeHandle == null)
        {
            // The handle's X/Y pick the arrow. X of 0 gives a vertical arrow and Y of 0 a
            // horizontal one. Equal non-zero X and Y use the NW–SE diagonal, and any other handle
            // uses NE–SW.
            Cursor = hoveredHandle switch
            {
                null => Cursors.Arrow,
                { X: 0 } => Cursors.SizeNS,
                { Y: 0 } => Cursors.SizeWE,
                { X: var x, Y: var y } when x == y => Cursors.SizeNWSE,
                _ => Cursors.SizeNESW,
            };
        }
        
        // Pass-through: outside the cat, the bar and the resize handles
        // we let clicks through to what's behind.
        SetPassthrough(!captured && !_isDragging && _resizeHandle == null);
        SetHovering(captured);
    }

    private void SetPassthrough(bool on)
    {
        // Before the handle exists, only the flag is recorded. OnSourceInitialized applies the
        // real style once the handle is known.
        if (_hwnd == IntPtr.Zero) { _passthrough = on; return; }
        long ex = Win32Interop.GetExStyle(_hwnd);
        bool cur = (ex & Win32Interop.WS_EX_TRANSPARENT) != 0;
        if (on && !cur) Win32Interop.SetExStyle(_hwnd, ex | Win32Interop.WS_EX_TRANSPARENT);
        else if (!on && cur) Win32Interop.SetExStyle(_hwnd, ex & ~Win32Interop.WS_EX_TRANSPARENT);
        _passthrough = on;
    }

    private DispatcherTimer? _hoverHideTimer;

    private void SetHovering(bool h)
    {
        if (h)
        {
            CancelHoverHide();
            if (!_hovering) { _hovering = true; UpdateControlBar(); }
        }
        else
        {
            // If a hide is already pending, the timer is not restarted. The 0.7 s grace counts
            // from the first moment the pointer left.
            if (!_hovering || _hoverHideTimer != null) return;
            _hoverHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HoverHideGrace) };
            _hoverHideTimer.Tick += (_, _) =>
            {
                _hoverHideTimer?.Stop();
                _hoverHideTimer = null;
                _hovering = false;
                UpdateControlBar();
            };
            _hoverHideTimer.Start();
        }
    }

    private void CancelHoverHide()
    {
        _hoverHideTimer?.Stop();
        _hoverHideTimer = null;
    }

    private void PositionControlBar()
    {
        double bw = _bar.PreferredWidth, bh = _bar.PreferredHeight;
        Rect stage = _cat.StageRectInWindow();

        double x, y;
        Rect contentRect = _cat.CatContentRect();
        if (_controller.IsWallHidden && contentRect.Width > 0)
        {
            // Sit the bar beside the cat's wall face, below its visible content.
            bool right = _controller.Snapshot.Mirrored;
            const double faceGap = 6;
            // On the right wall the bar starts just outside the content's left face. On the left
            // wall it ends just outside the right face, each 6 DIP away.
            x = right ? contentRect.X - faceGap : contentRect.X + contentRect.Width + faceGap - bw;
            y = contentRect.Y + contentRect.Height + CatElement.ControlBarGap;
        }
        else
        {
            x = stage.X + stage.Width / 2 - bw / 2;
            y = stage.Y + stage.Height + CatElement.ControlBarGap; // just below the cat
        }

        // Both bounds keep a 2 DIP margin. The left bound is applied again on the next lines, so
        // if the window is narrower than the bar, the left edge wins.
        x = Math.Min(Math.Max(2, x), ActualWidth - bw - 2);
        // Only the bottom is clamped here. The top is limited to 2 DIP when it is set below.
        double yClamped = Math.Min(y, ActualHeight - bh - 2);

        Canvas.SetLeft(_bar, Math.Max(2, x));
        Canvas.SetTop(_bar, Math.Max(2, yClamped));
    }
    
    private void UpdateControlBar()
    {
        var ctrl = _controller;

        // After an action tap, the bar stays down for 1.5 s even while hovered, and it stays down
        // for good while exiting. Resize mode overrides both.
        bool suppressed = _barSuppressUntil > DateTime.UtcNow || ctrl.IsExiting;
        bool shouldShow = (_hovering && !suppressed) || _cat.Resizing;
        if (shouldShow)
        {
            // Rebuild the action buttons when the state's relevant set changes.
            if (_bar.ConfiguredState != ctrl.ActivityState)
            {
                _bar.Configure(ctrl.ActivityState);
                PositionControlBar();
            }
            _bar.ResizeActive = _cat.Resizing;
            _bar.KeepAwakeActive = ctrl.KeepAwakeActive;
            if (!_barShown)
            {
                _barShown = true;
                PositionControlBar();
                _bar.Visibility = Visibility.Visible;
                FadeBar(1);
            }
        }
        else if (_barShown)
        {
            _barShown = false;
            // The completion callback re-checks _barShown because a hover can show the bar again
            // before the 0.28 s fade ends. Collapsing it then would hide a bar that is meant to be
            // visible.
            FadeBar(0, () => { if (!_barShown) _bar.Visibility = Visibility.Collapsed; });
        }
    }

    private void FadeBar(double to, Action? done = null)
    {
        var anim = new DoubleAnimation(to, TimeSpan.FromSeconds(0.28));
        if (done != null) anim.Completed += (_, _) => done();
        _bar.BeginAnimation(OpacityProperty, anim);
    }

    private void HandleControlCommand(string cmd)
    {
        var ctrl = _controller;
        switch (cmd)
        {
            // Returns early. SetResizing manages the bar itself and clears any suppression.
            case "resize": SetResizing(!_cat.Resizing); return;

            case "write": ctrl.Work("write"); break;
            case "phone": ctrl.Work("phone"); break;
            case "knit": ctrl.Work("knit"); break;
            case "fish": ctrl.Fish(); break;
            case "sleep": ctrl.Rest("sleep"); break;
            case "play": ctrl.Play(); break;
            case "hide": ctrl.HideToWall(null, true); break;
            case "comeout": ctrl.ComeOutFromWall(); break;

            case "ctxmusic": ctrl.StartSystemActivity(SystemActivity.Music, true); break;
            case "ctxvideo": ctrl.StartSystemActivity(SystemActivity.Video, true); break;
            case "ctxcoding": ctrl.StartSystemActivity(SystemActivity.Coding, true); break;
            case "ctxoffice": ctrl.StartSystemActivity(SystemActivity.Office, true); break;
            case "ctxaircon": ctrl.StartSystemActivity(SystemActivity.Aircon, true); break;
            // This returns early, so it skips the suppression below and the bar stays up to show
            // the toggled state.
            case "keepawake": ctrl.ToggleKeepAwake(); _bar.ResizeActive = _cat.Resizing; _bar.KeepAwakeActive = ctrl.KeepAwakeActive; return; // toggle, no suppression

            case "stop": // "Stopped" always returns the pet to the stand sprite
                switch (ctrl.ActivityState)
                {
                    case ActivityState.Sleep:
                        ctrl.WakeUp();
                        break;
                    case ActivityState.Play:
                        ctrl.StopPlay();
                        break;
                    case ActivityState.Write:
                    case ActivityState.Phone:
                    case ActivityState.Knit:
                    case ActivityState.Fish:
                        ctrl.StopWork();
                        break;
                    case ActivityState.Peek:
                        ctrl.ComeOutFromWall();
                        break;
                    case ActivityState.Activity:
                        ctrl.StopSystemActivity();
                        break;
                }
                break;
        }
        // Hide the bar immediately after an action; it returns on the next hover.
        _barSuppressUntil = DateTime.UtcNow.AddSeconds(BarSuppressAfterClick);
        UpdateControlBar();
    }

    // ------------------------------------------------------------------ resize

    /// <summary>Enters or leaves resize mode; leaving it persists the current size.</summary>
    private void SetResizing(bool active)
    {
        _cat.Resizing = active;
        // Capture is released only if a handle drag was in progress when the mode changed.
        if (_resizeHandle != null) ReleaseMouseCapture();

        if (!active) PetSizeSettings.Save(PetSizeSettings.Size); // persist on resize-mode exit

        if (!active)
        {
            Cursor = Cursors.Arrow;
        }
        _resizeHandle = null;
        // Any pending click is dropped, so a tap that toggled resize can't later fire a click
        // reaction.
        _clickTimer?.Stop(); _pendingClicks = 0;

        // Resize mode implicitly takes the cat out of hiding, and forces the
        // control bar out by dropping any suppression grace window left by an action tap.
        if (active)
        {
            // The suppression is cleared so the bar appears at once with its resize button active.
            _barSuppressUntil = DateTime.MinValue;
            if (_controller.IsWallHidden) _controller.ComeOutFromWall();
        }

        _bar.ResizeActive = active;
        UpdateControlBar();
        _cat.InvalidateVisual();
    }

    public void ResizePet(double size, ResizeSquare? squareInScreen = null, bool persist = true)
    {
        // A running wall slide is stopped so it can't overwrite the position computed here.
        _slideTimer?.Stop();
        // Keep the cat's feet planted: anchor the resize to its grounded spot.
        Rect oldStage = _cat.StageRectInWindow();
        // The feet position is captured before the size changes, because the stage rect is
        // recomputed from the new size below.
        var groundAnchor = new Point(Left + oldStage.X + oldStage.Width / 2, Top + oldStage.Bottom); // cat feet in screen DIPs
        Rect display = CurrentScreenRect(workArea: true); // keep the window inside the work area
        // The stored size is clamped, but the save receives the raw value.
        PetSizeSettings.Size = PetSizeSettings.Clamp(size);
        if (persist) PetSizeSettings.Save(size);
        var newSize = CatElement.PreferredSize();
        Width = newSize.Width; Height = newSize.Height;
        _cat.Width = newSize.Width; _cat.Height = newSize.Height;
        // Layout is forced here so that StageRectInWindow and ResizeSquare reflect the new
        // dimensions, not the old ones.
        UpdateLayout();
        Rect newStage = _cat.StageRectInWindow();
        if (squareInScreen is { } square)
        {
            Rect sourceSquare = _cat.ResizeSquare();
            // During a handle drag, the window is positioned so the cat's resize square lands
            // where the drag geometry put it on screen.
            Left = square.X - sourceSquare.X;
            Top = square.Y - sourceSquare.Y;
        }
        else
        {
            // Math.Clamp throws when min exceeds max. The Math.Max keeps max ≥ min when the window
            // is wider or taller than the work area, which pins it to the left or top edge.
            Left = Math.Clamp(groundAnchor.X - newStage.X - newStage.Width / 2, display.Left, Math.Max(display.Left, display.Right - Width));
            Top = Math.Clamp(groundAnchor.Y - newStage.Bottom, display.Top, Math.Max(display.Top, display.Bottom - Height));
        }

        // Wall-hidden: snap back to that wall's computed origin.
        if (_controller.IsWallHidden)
        {
            // A mirrored sprite means the pet is parked on the left wall, otherwise the right.
            WallSide side = _controller.Snapshot.Mirrored ? WallSide.Left : WallSide.Right;
            if (WallOrigin(side) is { } o)
            {
                Left = o.X;
                Top = o.Y;
            }
        }

        _cat.RefreshSize();
        PositionControlBar();
        ReportCenter();
    }

    // ------------------------------------------------------------------ drag

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Point p = e.GetPosition(_cat);
        if (_cat.ResizeHit(p) is { } resizeHandle)
        {
            _resizeHandle = resizeHandle;
            Rect square = _cat.ResizeSquare();
            _resizeStartSquare = new ResizeSquare(Left + square.X, Top + square.Y, square.Width);
            _resizeMouseStart = CursorDip();
            CaptureMouse();
            e.Handled = true;
            return;
        }
        if (!_cat.CatHit(p, CatElement.ClickSlack)) return;

        // WPF counts clicks on the press only, so the count is taken here. Taking the max keeps
        // the highest count seen in the grace window: a quick second press brings 2, and one
        // DispatchClicks(2) fires instead of two single clicks.
        _pendingClicks = Math.Max(_pendingClicks, e.ClickCount);
        // Capture raises a MouseMove of its own; taken before the drag starts, that move is not
        // counted as a drag.
        CaptureMouse();
        _didDrag = false;
        _isDragging = true;
        _dragCursorStart = CursorDip();
        _dragLeftStart = Left;
        _dragTopStart = Top;
        // When wall-hidden, BeginDragging is skipped. OnMouseUp likewise returns before
        // EndDragging, so the two calls stay paired.
        if (!_controller.IsWallHidden) _controller.BeginDragging();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_resizeHandle is { } handle)
        {
            Point c = CursorDip();
            var square = SquareResizeGeometry.Drag(_resizeStartSquare, handle, c.X - _resizeMouseStart.X,
                c.Y - _resizeMouseStart.Y, PetSizeSettings.Minimum, PetSizeSettings.Maximum);
            // Size is not persisted on every move. OnMouseUp saves once when the handle is
            // released.
            ResizePet(square.Size, square, persist: false);
            e.Handled = true;
            return;
        }
        if (!_isDragging) return;
        _didDrag = true;
        Point cur = CursorDip();
        double dx = cur.X - _dragCursorStart.X;
        double dy = cur.Y - _dragCursorStart.Y;

        if (_controller.IsWallHidden)
            Top = _dragTopStart + dy;   // wall-hidden: drag slides along the wall only
        else
        {
            Left = _dragLeftStart + dx;
            Top = _dragTopStart + dy;
        }
        ReportCenter();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_resizeHandle != null)
        {
            _resizeHandle = null;
            ReleaseMouseCapture();
            PetSizeSettings.Save(PetSizeSettings.Size);
            e.Handled = true;
            return;
        }

        if (!_isDragging) return;
        _isDragging = false;
        ReleaseMouseCapture();

        // A drag while hidden only reports its new position. It never counts as a click and never
        // re-checks the edges.
        if (_controller.IsWallHidden)
        {
            ReportCenter();
            return;
        }

        _controller.EndDragging();

        // Only a real move can drop the pet onto a wall. A plain press never hides it.
        if (_didDrag)
            CheckEdgeOcclusionAfterDrag();

        // A press that wasn't a drag and isn't Resize is a grace-timed click (the wait
        // lets a fast double-click register as one).
        if (!_didDrag && !_cat.Resizing)
        {
            _clickTimer?.Stop();
            // Each release restarts the wait, so the click is dispatched 320 ms after the last
            // release, not the first.
            _clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            _clickTimer.Tick += (_, _) =>
            {
                _clickTimer?.Stop();
                _clickTimer = null;
                int clicks = _pendingClicks;
                _pendingClicks = 0;
                DispatchClicks(clicks);
            };
            _clickTimer.Start();
        }
        ReportCenter();
    }

    // ------------------------------------------------------------------ clicks (synthetic)

    private void DispatchClicks(int n)
    {
        var ctrl = _controller;
        if (ctrl.IsWallHidden) return;

        // The meow plays before the exiting and sleeping checks, so those clicks still meow.
        _cat.PopMeow(false); // every click can meow (random pool)
        if (ctrl.IsExiting) return;

        if (ctrl.Posture == Posture.Sleeping)
        {
            ctrl.WakeUp();
            return;
        }

        // While playing, a tap gets the play reaction instead of the usual click handling.
        if (ctrl.ActivityState == ActivityState.Play)
        {
            ctrl.ReactToClick();
            return;
        }

        if (n == 2) // double-click
        {
            if (ctrl.Posture == Posture.Standing)
                ctrl.LieRest();
            else
                ctrl.SwapToStand();
            return;
        }

        // single click: play a random click reaction.
        if (SpriteLibrary.RandomClick.Count > 0)
            ctrl.PlayAnimation(SpriteLibrary.RandomClick[Random.Shared.Next(SpriteLibrary.RandomClick.Count)], false, false);
    }

    // ------------------------------------------------------------------ right-click menu

    /// <summary>Right-click on the cat opens the settings/actions menu beside it.</summary>
    private void OnRightDown(object sender, MouseButtonEventArgs e)
    {
        if (!_cat.CatHit(e.GetPosition(_cat), CatElement.ClickSlack)) return;
        ContextMenu? menu = ContextMenuProvider?.Invoke();
        if (menu == null) return;

        Rect stage = _cat.StageRectInWindow();
        const double menuWidth = 248;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
        menu.PlacementTarget = this;
        // Place the menu to the left of the cat's visible edge, with a gap.
        menu.HorizontalOffset = _cat.CatVisibleLeftX() - MenuGapToCat - menuWidth;
        menu.VerticalOffset = stage.Y; // top of the cat sprite's stage box
        menu.IsOpen = true;
    }

    // ------------------------------------------------------------------ position / anchor

    public void AnchorToDefault()
    {
        var work = SystemParameters.WorkArea;
        double right = work.Right;   // DIPs
        double bottom = work.Bottom; // DIPs
        double gap = MenuGapToCat;
        // The menu gap is reused here as the margin from the work area's bottom-right corner.
        Left = right - Width - gap;
        Top = bottom - Height - gap;
        ReportCenter();
    }

    public void MoveTo(double x, double y)
    {
        Left = x;
        Top = y;
        ReportCenter();
    }

    /// <summary>Push the pet's screen-space center into the engine (y-up engine coords).</summary>
    public void ReportCenter()
    {
        Point stage = _cat.StageCenter();
        double cx = Left + stage.X;
        double cy = Top + stage.Y;
        _controller.CatCenter = ToEngine(cx, cy);
        _controller.UpdatePosition(Left, Top);
    }

    /// <summary>Push the cursor position (engine coords) for near/approach detection.</summary>
    public void UpdateMouseFromCursor()
    {
        Point cur = CursorDip();
        _controller.UpdateMouse(ToEngine(cur.X, cur.Y));
    }

    public void SetVisible(bool visible)
    {
        if (visible) Show(); else Hide();
    }

    // ------------------------------------------------------------------ screen + wall hide

    /// <summary>Bounds of the monitor containing the pet, in window DIPs.</summary>
    private Rect CurrentScreenRect(bool workArea = false)
    {
        if (_hwnd != IntPtr.Zero)
        {
            nint monitor = Win32Interop.MonitorFromWindow(_hwnd, Win32Interop.MONITOR_DEFAULTTONEAREST);
            var info = new Win32Interop.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32Interop.MONITORINFO>() };
            if (Win32Interop.GetMonitorInfo(monitor, ref info))
            {
                Win32Interop.RECT r = workArea ? info.rcWork : info.rcMonitor;
                // The monitor rect is in physical pixels and is scaled with this window's DPI, to
                // match Left and Top.
                return new Rect(r.Left / DpiScale, r.Top / DpiScale,
                    (r.Right - r.Left) / DpiScale, (r.Bottom - r.Top) / DpiScale);
            }
        }
        // Without a handle or monitor info, this falls back to the primary screen's metrics.
        return workArea
            ? SystemParameters.WorkArea
            : new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }

    /// <summary>Window origin where this wall's sprite renders flush against the screen edge.</summary>
    private Point? WallOrigin(WallSide side)
    {
        Rect s = CurrentScreenRect();
        Rect stage = _cat.StageRectInWindow();
        // The inset is the peek sprite's border scaled to the current display size, plus 1 DIP. It
        // pushes the stage that far past the screen edge, so the sprite's visible pixels meet the
        // edge.
        double wallInset = SpriteImageCache.PeekWallInset("peekright") * PetSizeSettings.ScaleRatio + 1; // border-width + 1 at current displayed size
        return side switch
        {
            WallSide.Left => new Point(s.Left - stage.X - wallInset, Top),
            WallSide.Right => new Point(s.Right - (stage.X + stage.Width) + wallInset, Top),
            _ => null,
        };
    }

    /// <summary>Which side of the screen the cat's center is nearer to.</summary>
    public WallSide NearestWallSide()
    {
        Rect s = CurrentScreenRect();
        Rect stage = _cat.StageRectInWindow();
        double catCenterScreenX = Left + stage.X + stage.Width / 2;
        // Exact ties resolve to the right wall.
        return s.Right - catCenterScreenX <= catCenterScreenX - s.Left ? WallSide.Right : WallSide.Left;
    }

    private void SlideWindow(Point target, double duration)
    {
        _slideTimer?.Stop();
        double startX = Left, startY = Top;
        // The 0.05 s floor keeps the progress division away from zero and from an instant jump.
        double dur = Math.Max(0.05, duration);
        var t0 = DateTime.UtcNow;
        _slideTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _slideTimer.Tick += (_, _) =>
        {
            double p = Math.Min(1, (DateTime.UtcNow - t0).TotalSeconds / dur);
            // Quadratic ease in-out. At p = 0.25 the value is 2·0.25² = 0.125. At p = 0.75 it is 1
            // − 0.5²/2 = 0.875. At p = 1 it reaches exactly 1.
            double eased = p < 0.5 ? 2 * p * p : 1 - Math.Pow(-2 * p + 2, 2) / 2; // ease in-out
            Left = startX + (target.X - startX) * eased;
            Top = startY + (target.Y - startY) * eased;
            ReportCenter();
            // The final tick snaps exactly to the target, so rounding in the eased value can't
            // leave the window a fraction off the wall.
            if (p >= 1)
            {
                _slideTimer?.Stop();
                _slideTimer = null;
                Left = target.X;
                Top = target.Y;
                ReportCenter();
            }
        };
        _slideTimer.Start();
    }

    /// <summary>Slides the window to the wall origin, so this wall's sprite renders flush at the screen edge.</summary>
    public void SlideToWall(WallSide side, bool walk)
    {
        if (WallOrigin(side) is not { } target) return;
        // A walk slide takes the walk-out animation's length times 0.7, with a floor of 0.3 s. A
        // 1.0 s animation gives 0.7 s, and a 0.2 s one gives 0.3 s.
        double duration = walk ? Math.Max(0.3, SpriteLibrary.Duration("walkoutright") * 0.7) : 0.3;
        SlideWindow(target, duration);
    }

    public void RestoreFromWall() => _slideTimer?.Stop();

    /// <summary>Detect a drop past a screen edge and hide to that wall.</summary>
    public void CheckEdgeOcclusionAfterDrag()
    {
        // When already home, a drop near an edge does not start a second hide.
        if (_controller.ActivityState == ActivityState.Peek) return;
        Rect s = CurrentScreenRect();
        Rect r = _cat.CatContentRect();
        double left = Left + r.X, right = Left + r.X + r.Width;
        double leftShift = s.Left - left;
        double rightShift = right - s.Right;
        // The cat's content must be at least 8 DIP past an edge. For example, content ending at
        // 1928 on a screen whose right edge is 1920 gives a rightShift of 8, which hides it to the
        // right. The right edge is checked first.
        double needed = 8; // how far past the edge counts as a drop onto the wall
        if (rightShift >= needed)
            _controller.HideToWall(WallSide.Right, false);
        else if (leftShift >= needed)
            _controller.HideToWall(WallSide.Left, false);
    }
}
