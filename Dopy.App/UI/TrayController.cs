/*
 * Owns the notification-area icon and its context menu. On construction it loads the cropped walk
 * frames, starts a 100 ms timer that cycles them as the icon when there are at least two, and
 * builds the menu; a double-click plays "happy1" through the PetController. The menu groups the
 * registry's actions by the fixed ActionCategories table and collects any action missing from that
 * table under "更多 More". After the groups come a launch-at-login toggle and a Quit item that only
 * invokes OnQuit. The menu is a snapshot, and RebuildMenu replaces it to show changed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Dopy.App.Platform;
using Dopy.Core;
using Hardcodet.Wpf.TaskbarNotification;

namespace Dopy.App.UI;

/// <summary>
/// Tray icon + slim menu with the pet's actions grouped by category.
/// </summary>
public sealed class TrayController
{
    private readonly TaskbarIcon _tray;
    private readonly PetController _controller;
    /// <summary>
    /// The position of the frame currently shown, which wraps modulo the frame count.
    /// </summary>
    private int _walkIndex;
    /// <summary>
    /// Null when fewer than two frames loaded, since no timer is started in that case.
    /// </summary>
    private readonly DispatcherTimer? _walkTimer;
    /// <summary>
    /// Set by the owner; if it is left null, the Quit item does nothing.
    /// </summary>
    public Action? OnQuit;

    // Walk cycle as native desktop art: cropped, non-transparent pixels of the
    // Dopy sprite so only the cat shows (no white/grey rectangular background).
    private readonly List<ImageSource> _walkFrames = new();

    public TrayController(PetController controller)
    {
        _controller = controller;
        _tray = new TaskbarIcon { ToolTipText = "Dopy Cat" };
        LoadWalkAnimation();
        // Must run after LoadWalkAnimation, because StartWalkAnimation decides from the number of
        // loaded frames.
        _walkTimer = StartWalkAnimation();
        _tray.ContextMenu = BuildMenu();
        // Double-click the tray icon: play the default pet animation.
        _tray.TrayMouseDoubleClick += (_, _) => _controller.PlayAnimation("happy1", false, true);
    }

    private void LoadWalkAnimation()
    {
        // 16 is the point height requested for each frame.
        _walkFrames.AddRange(TrayCatAnimator.Frames(16));
        Log.Info($"tray walk animation loaded: frames={_walkFrames.Count}");
        if (_walkFrames.Count > 0)
        {
            _tray.IconSource = _walkFrames[0];
        }
        else
        {
            // The cat-head image stands in when no walk frame could be loaded; if it is also null,
            // the icon is left unset.
            ImageSource? fallback = CatHeadIcon.Image(blink: false, pointSize: 18);
            if (fallback is not null)
            {
                _tray.IconSource = fallback;
            }
        }
    }

    private DispatcherTimer? StartWalkAnimation()
    {
        // A single frame or none stays as a static icon with no timer.
        if (_walkFrames.Count <= 1)
        {
            return null;
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
        timer.Tick += (_, _) =>
        {
            if (_walkFrames.Count == 0)
            {
                return;
            }
            // With 13 frames, index 12 wraps back to 0.
            _walkIndex = (_walkIndex + 1) % _walkFrames.Count;
            _tray.IconSource = _walkFrames[_walkIndex];
        };
        timer.Start();
        return timer;
    }

    public void RefreshIcon()
    {
        // Static image for the custom tray; nothing to recolour per frame.
    }

    public void RebuildMenu() => _tray.ContextMenu = BuildMenu();

    public ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        // Disabled title at the top
        var header = new MenuItem { Header = "Dopy Cat", IsEnabled = false };
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        AddActionCategories(menu);

        menu.Items.Add(new Separator());

        // Settings section.
        menu.Items.Add(new MenuItem { Header = "设置 Settings", IsEnabled = false });
        var launchMenu = new MenuItem
        {
            Header = "开机自启动 Launch at login",
            IsCheckable = true,
            IsChecked = LaunchAtLogin.IsEnabled,
        };
        launchMenu.Click += (_, _) =>
        {
            // The wanted state comes from the registry rather than the item's toggled IsChecked,
            // so each click flips the real setting.
            bool want = !LaunchAtLogin.IsEnabled;
            LaunchAtLogin.SetEnabled(want);
            // Records that the user has answered, whether they turned the setting on or off.
            LaunchAtLogin.MarkAsked();
            // Replacing the menu makes the check mark come from a fresh IsEnabled read instead of
            // the click's local toggle.
            RebuildMenu();
            // A warning appears only when enabling was requested and the re-read still shows it
            // off; a failed disable shows nothing.
            if (want && !LaunchAtLogin.IsEnabled)
            {
                MessageBox.Show(
                    "未能写入开机启动项, 请检查权限后重试。",
                    "开机自启动",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };
        menu.Items.Add(launchMenu);

        menu.Items.Add(new Separator());

        var quit = new MenuItem { Header = "Quit Dopy" };
        quit.Click += (_, _) => OnQuit?.Invoke();
        menu.Items.Add(quit);

        return menu;
    }

    // Actions grouped for a cleaner tray menu (ids are action registry ids).
    // Categories keep related actions together; unplaced ones land in "更多 More".
    private static readonly (string Category, string[] Ids)[] ActionCategories =
    {
        ("情绪表情 Emotion", new[] { "joy", "anger", "sorrow", "cheer", "scared", "sobface" }),
        ("特殊节日 Special", new[] { "childday", "gangnam", "christmas" }),
        ("表情包梗 Meme", new[] { "stinkdance", "takeoff", "boxing", "heatmelt", "licklens" }),
        ("互动玩耍 Interact", new[] { "happy1", "happy2", "happy3", "bounce", "wiggle", "pawwave", "chasetail", "knead", "batpaw", "pounce", "spin", "plead", "heart", "headpat", "playalone", "ballplay", "batball", "butterflyplay1", "walk", "jump", "jumpleft", "jumpright" }),
        ("理毛伸展 Groom & Stretch", new[] { "groom", "stretchyawn", "lazystretch", "lazystretch2", "tailstretch", "swayidle", "idleloop", "lickpit", "scratchear", "sniffscratch", "rollover" }),
        ("看光标 Look around", new[] { "lookup", "lookdown", "lookleft", "lookright", "lookupleft", "lookupright", "lookdownleft", "lookdownright" }),
        ("姿势休息 Posture & Rest", new[] { "swapsit", "swapstand", "lie", "sleep", "tuck", "wakeup" }),
        ("工作摸鱼 Work & Fish", new[] { "work", "phone", "knit", "knitonce", "workdone", "fish", "fishstop", "slack1", "slack2", "slack3", "slack4", "slack5", "slack6", "slack7" }),
        ("系统状态 States", new[] { "ctx-music", "ctx-video", "ctx-coding", "ctx-office", "ctx-aircon", "ctx-stop" }),
        ("玩耍藏起 Play & Hide", new[] { "play", "playstop", "hideleft", "hideright", "comeout" }),
        ("其它 Misc", new[] { "screenshot", "screenrecord", "keepawake", "show", "hide" }),
    };

    private void AddActionCategories(ContextMenu menu)
    {
        // Duplicate ids keep the last action registered.
        var byId = new Dictionary<string, ActionRegistry.Action>();
        foreach (var a in _controller.Actions.All()) byId[a.Id] = a;

        var placed = new HashSet<string>();
        foreach (var (category, ids) in ActionCategories)
        {
            var group = new MenuItem { Header = category };
            foreach (var id in ids)
            {
                // Table ids with no registered action are skipped, and a category left empty is
                // not added to the menu.
                if (!byId.TryGetValue(id, out var a)) continue;
                group.Items.Add(MenuItemFor(a));
                placed.Add(id);
            }
            if (group.Items.Count > 0) menu.Items.Add(group);
        }

        // Unplaced actions keep the registry's order.
        var leftover = _controller.Actions.All().Where(a => !placed.Contains(a.Id)).ToList();
        if (leftover.Count > 0)
        {
            var more = new MenuItem { Header = "更多 More" };
            foreach (var a in leftover) more.Items.Add(MenuItemFor(a));
            menu.Items.Add(more);
        }
    }

    private MenuItem MenuItemFor(ActionRegistry.Action a)
    {
        var item = new MenuItem { Header = a.Title };
        item.Click += (_, _) =>
        {
            _controller.Actions.Trigger(a.Id);
            RefreshIcon();
        };
        return item;
    }

    public void Dispose()
    {
        // Stopping the timer first keeps a later tick from setting IconSource on a torn-down icon.
        _walkTimer?.Stop();
        try
        {
            // Release the rendered icon and detach from the shell first.
            _tray.IconSource = null;
            _tray.Visibility = Visibility.Collapsed;
            _tray.ContextMenu = null;
        }
        catch
        {
            // Best-effort: disposal must complete even if the tray was never shown.
        }
        // This runs even when the cleanup above throws.
        _tray.Dispose();
    }
}
