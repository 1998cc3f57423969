/*
 * Builds a compact command panel whose buttons depend on an activity state: with no activity it
 * offers the full command list, and in an activity it offers that activity's exit button plus
 * resize. Configure gives every button the same width, taken from the widest measured label, and
 * places the buttons on a canvas row by row with each row centered. It then sizes itself to the
 * same figures that MeasuredWidth and MeasuredHeight report. Clicks are passed on as command
 * strings through OnCommand. Configure keeps the keep-awake and resize buttons it creates, so the
 * KeepAwakeActive and ResizeActive setters can restyle or relabel them in place.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Dopy.Core.Behavior.BehaviorEngine;

namespace Dopy.App.UI;

/// <summary>
/// Small glass-morphism control bar. All buttons live on a
/// single <see cref="Canvas"/> with widths derived from measured text, not Grid
/// column math, so cells cannot overlap.
/// </summary>
public sealed class ControlBar : Border
{
    /// <summary>
    /// Receives the Cmd string of the clicked button; while it is null, clicks do nothing.
    /// </summary>
    public Action<string>? OnCommand;
    private readonly Canvas _canvas = new();

    public ActivityState? ConfiguredState { get; private set; }
    public double PreferredWidth { get; private set; }
    public double PreferredHeight { get; private set; }

    private const int Cols = 3;
    private const double BtnH = 20, ColGap = 4, RowGap = 4, PadX = 6, PadY = 6, FontSizePt = 10.5;
    private static readonly FontFamily Font = new("Microsoft YaHei UI, Segoe UI");
    private static readonly (string Title, string Cmd)[] StateItems =
    [
        ("写字", "write"), ("织毛衣", "knit"), ("玩手机", "phone"), ("睡觉", "sleep"),
        ("玩耍", "play"), ("摸鱼", "fish"), ("听音乐", "ctxmusic"), ("看视频", "ctxvideo"),
        ("编程", "ctxcoding"), ("办公", "ctxoffice"), ("吹空调", "ctxaircon"), ("贴墙藏起", "hide"),
        ("别关机", "keepawake"), ("调整大小", "resize"),
    ];
    private static readonly Brush NormalBg = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    private static readonly Brush HoverBg = new SolidColorBrush(Color.FromArgb(0x61, 0xFF, 0xFF, 0xFF));

    public ControlBar()
    {
        CornerRadius = new CornerRadius(10);
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x2B, 0x2B, 0x2E));
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x47, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
        Child = _canvas;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Maps each listed activity to its single exit button; states that are not listed fall back to
    /// the full StateItems list.
    /// </summary>
    private static (string Title, string Cmd)[] ActivityItems(ActivityState state) => state switch
    {
        ActivityState.Write => [("不写辣", "stop")],
        ActivityState.Knit => [("不织辣", "stop")],
        ActivityState.Play => [("不玩辣", "stop")],
        ActivityState.Phone => [("玩够辣", "stop")],
        ActivityState.Fish => [("不摸辣", "stop")],
        ActivityState.Sleep => [("睡醒啦!", "stop")],
        ActivityState.Peek => [("出来吧!", "comeout")],
        ActivityState.Activity => [("歇会儿", "stop")],
        _ => StateItems,
    };

    /// <summary>
    /// None yields the 14 StateItems; any other state gets its activity items followed by a resize
    /// entry, so Sleep yields two buttons.
    /// </summary>
    private static (string Title, string Cmd)[] Items(ActivityState state) => state == ActivityState.None
        ? StateItems
        : [.. ActivityItems(state), ("调整大小", "resize")];

    /// <summary>
    /// Measures with Medium weight at FontSizePt and pixelsPerDip 1.0, so the width is in DIPs, on
    /// the same scale as the layout constants.
    /// </summary>
    private static double TextWidth(string s)
    {
        var ft = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(Font, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal),
            FontSizePt, Brushes.White, 1.0);
        return ft.Width;
    }

    /// <summary>
    /// Clamps the column count to 1..3: two items give 2 columns, and 14 items give 3.
    /// </summary>
    private static int Columns(int count) => Math.Min(Cols, Math.Max(1, count));

    /// <summary>
    /// Every cell uses the widest label rounded up, plus 14 for inner padding, so all columns line
    /// up; Items never returns an empty array, which Max needs.
    /// </summary>
    private static double CellWidth((string Title, string Cmd)[] items)
        => items.Max(i => Math.Ceiling(TextWidth(i.Title)) + 14);

    public static double MeasuredWidth(ActivityState state)
    {
        var items = Items(state);
        var cols = Columns(items.Length);
        var cw = CellWidth(items);
        // Example: 14 items, 3 columns and a 60-wide cell give 12 + 180 + 8 = 200.
        return PadX * 2 + cols * cw + ColGap * (cols - 1);
    }

    public static double MeasuredHeight(ActivityState state)
    {
        var items = Items(state);
        var cols = Columns(items.Length);
        // Example: 14 items over 3 columns need 5 rows, giving 12 + 100 + 16 = 128 in height.
        var rows = (int)Math.Ceiling(items.Length / (double)cols);
        return PadY * 2 + rows * BtnH + RowGap * Math.Max(0, rows - 1);
    }

    public void Configure(ActivityState state)
    {
        // Skips the rebuild when the state is unchanged, so repeated calls keep the existing
        // buttons and their hover backgrounds; the first call always builds, because
        // ConfiguredState starts null.
        if (ConfiguredState == state) return;
        ConfiguredState = state;
        _canvas.Children.Clear();
        // Drops the old references so the refresh methods never touch buttons that were removed
        // from the canvas.
        _keepAwakeButton = null;
        _resizeButton = null;

        var items = Items(state);
        var cols = Columns(items.Length);
        var cw = CellWidth(items);
        var width = MeasuredWidth(state);

        for (int i = 0; i < items.Length; i++)
        {
            var (title, cmd) = items[i];
            int row = i / cols, col = i % cols;
            // The last row may be partial: with 14 items in 3 columns, row 4 holds 2 cells, so its
            // width is 2·cw + 4 and it is centered on its own.
            int rowCount = Math.Min(cols, items.Length - row * cols);
            double rowW = rowCount * cw + ColGap * (rowCount - 1);
            double rowX = (width - rowW) / 2 + col * (cw + ColGap);
            double y = PadY + row * (BtnH + RowGap);

            var btn = MakeButton(title, cmd, cw);
            Canvas.SetLeft(btn, rowX);
            Canvas.SetTop(btn, y);
            if (cmd == "keepawake") _keepAwakeButton = btn;
            if (cmd == "resize") _resizeButton = btn;
            _canvas.Children.Add(btn);
        }

        PreferredWidth = width;
        PreferredHeight = MeasuredHeight(state);
        Width = PreferredWidth;
        Height = PreferredHeight;
        _canvas.Width = PreferredWidth;
        _canvas.Height = PreferredHeight;
        // The toggle flags outlive Configure, so the newly created buttons must have the current
        // label and colour applied to them.
        RefreshKeepAwake();
        RefreshResize();
    }

    private Button MakeButton(string title, string cmd, double cw)
    {
        var btn = new Button
        {
            Content = title,
            ToolTip = cmd == "resize" ? "拖动方框的边缘或四角调整大小，最小 80×80 px" : title,
            Width = cw,
            Height = BtnH,
            FontFamily = Font,
            FontSize = FontSizePt,
            Foreground = Brushes.White,
            Background = NormalBg,
            Cursor = Cursors.Hand,
            Tag = cmd,
            Focusable = false,
            Template = GlassButtonTemplate(),
        };
        bool isKeepAwake = cmd == "keepawake";
        btn.MouseEnter += (_, _) => btn.Background = HoverBg;
        // On leave, restores the green active background for an active keep-awake button, matching
        // RefreshKeepAwake, and the normal background otherwise.
        btn.MouseLeave += (_, _) => btn.Background =
            (isKeepAwake && _keepAwakeActive)
            ? new SolidColorBrush(Color.FromArgb(140, 52, 199, 89)) : NormalBg;
        btn.Click += (_, _) => OnCommand?.Invoke(cmd);
        return btn;
    }

    private static ControlTemplate GlassButtonTemplate()
    {
        // Replaces the default button chrome; the border's background is template-bound, so
        // setting Background on hover shows up visually.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0x42, 0xFF, 0xFF, 0xFF)));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    private void RefreshKeepAwake()
    {
        if (_keepAwakeButton == null) return;
        _keepAwakeButton.Content = _keepAwakeActive ? "可关机" : "别关机";
        _keepAwakeButton.Tag = "keepawake";
        _keepAwakeButton.Background = _keepAwakeActive
            ? new SolidColorBrush(Color.FromArgb(140, 52, 199, 89))
            : NormalBg;
    }

    private Button? _keepAwakeButton;
    private Button? _resizeButton;
    private bool _resizeActive;

    public bool ResizeActive
    {
        get => _resizeActive;
        // Refreshes only on a real change; the new value is also applied by the next Configure.
        set { if (_resizeActive != value) { _resizeActive = value; RefreshResize(); } }
    }

    private void RefreshResize()
    {
        if (_resizeButton != null)
            _resizeButton.Content = _resizeActive ? "完成调整" : "调整大小";
    }

    private bool _keepAwakeActive;

    public bool KeepAwakeActive
    {
        get => _keepAwakeActive;
        set
        {
            // Ignores repeated assignments of the same value, so the button is only restyled when
            // the state flips.
            if (_keepAwakeActive != value)
            {
                _keepAwakeActive = value;
                RefreshKeepAwake();
            }
        }
    }
}
