using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dopy.App.Sprites;
using Dopy.App.Platform;
using Dopy.App.UI;
using Dopy.Core;
using Dopy.Core.Context;
using Dopy.Grpc;

namespace Dopy.App;

/// <summary>
/// Dopy 桌宠 - 应用程序入口点
/// 负责初始化所有核心组件：桌宠状态控制器、窗口、托盘、gRPC 服务器
/// 管理应用程序的完整生命周期：启动 -> 运行 -> 退出
/// </summary>
public partial class App : Application
{
    private const string SingleInstanceMutexName = "Global\\Dopy.Cat.Desktop.Pet";
    private static Mutex? _singleInstanceMutex;

    private PetController _controller = null!;     // 桌宠核心控制器
    private PetWindow _window = null!;             // 桌宠窗口
    private TrayController _tray = null!;           // 系统托盘控制器
    private DopyServer? _server;                    // gRPC 服务器
    private ContextActivityCoordinator? _ctx;       // 上下文感知协调器（作息/地点/阅读）
    private DispatcherTimer _tick = null!;          // 行为定时器
    private DispatcherTimer _mouse = null!;         // 眼球定时器（每 50ms 跟踪鼠标位置）
    private DispatcherTimer _ctxTimer = null!;      // 上下文感知定时器（每 1s）

    private bool _farewellPlaying;
    private bool _shutdownStarted;

    #region 生命周期

    /// <summary>
    /// Called when 应用程序启动完毕后的回调方法。
    /// 依次初始化：注册异常处理器 -> 检查单实例 -> 用平台实现创建 PetController
    /// -> 注册默认 Action -> 创建 PetWindow -> 创建 TrayController
    /// -> 启动眼球/行为/上下文定时器与作息/地点/阅读协调器 -> 启动 gRPC 服务器 -> 首次运行询问开机启动
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUiUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Log.Error($"domain unhandled exception (fatal): {ev.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Log.Error($"unobserved task exception: {ev.Exception}");
            // Marking the exception observed stops it from being escalated once it has been
            // logged.
            ev.SetObserved();
        };

        // Checked after the handlers are registered and before any window, tray or server exists,
        // so a second instance exits having created nothing.
        if (!TryAcquireSingleInstance())
        {
            Log.Info("another dopy instance is already running, exiting");
            MessageBox.Show(
                "Dopy 已在运行（请检查系统托盘）。\n若无法退出, 请在任务管理器中结束 Dopy.exe。",
                "Dopy Cat",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        Log.Info("dopy starting up");
        // 平台实现 -> 控制器
        var dispatcher = new WpfDispatcher(Dispatcher);
        var inputActivity = new WinInputActivity();

        _controller = new PetController("cat", inputActivity, new WinKeepAwake(), new RegistrySettingsStore());

        // 默认 Action 注册是平台无关的 (Core.DefaultActions), 绝不包含 WPF
        DefaultActions.Register(_controller);

        // UI
        _window = new PetWindow(_controller);
        _tray = new TrayController(_controller) { OnQuit = RequestQuit };
        _tray.RebuildMenu();

        // Built lazily so the window's context menu always matches the tray menu's current state.
        _window.ContextMenuProvider = () => _tray.BuildMenu();
        _controller.OnChange = _ => _tray.RefreshIcon();

        _window.Show();
        _window.AnchorToDefault();
        _window.SetVisible(true);

        // 开机自检动画
        _controller.PlayIntro();

        // 作息/地点/阅读感知
        var sys = new WinSystemSignals();
        // May return null, and the context timer's null-conditional call allows for that.
        _ctx = ContextActivityCoordinator.TryCreate(_controller, sys, inputActivity);

        // 眼睛跟随兜底定时器 (≈20fps)
        _mouse = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.05) };
        _mouse.Tick += (_, _) => _window.UpdateMouseFromCursor();
        _mouse.Start();

        // 行为定时器
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_controller.TickInterval) };
        _tick.Tick += (_, _) => _controller.TickOnce();
        _tick.Start();

        // 作息/地点/阅读感知定时器
        _ctxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _ctxTimer.Tick += (_, _) => _ctx?.Tick();
        _ctxTimer.Start();

        // gRPC 服务器, 通过平台调度器把回调转回主线程
        _server = new DopyServer(_controller, dispatcher, null, null);
        _server.Start();

        MaybePromptLaunchAtLogin();

        Log.Info("dopy ready");
    }

    /// <summary>
    /// 尝试获取全局唯一互斥体，防止重复启动多实例。
    /// </summary>
    private static bool TryAcquireSingleInstance()
    {
        try
        {
            var mutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            // The mutex already exists, so another instance holds it. Disposing our handle leaves
            // that instance's ownership untouched.
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }
            // Kept in a static field so the handle stays alive, and the mutex stays owned, for the
            // whole process lifetime.
            _singleInstanceMutex = mutex;
            return true;
        }
        catch
        {
            // Any failure to create the mutex is treated as "already running", so startup aborts
            // instead of risking two instances.
            return false;
        }
    }

    /// <summary>
    /// Called shortly (3.2s) after startup.
    /// If never asked before, popup login startup prompt.
    /// The prompt is shown only once.
    /// </summary>
    private void MaybePromptLaunchAtLogin()
    {
        if (!LaunchAtLogin.IsSupported || LaunchAtLogin.HasAsked) return;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // Rechecked because the flag could have been set during the 3.2 s delay.
            if (LaunchAtLogin.HasAsked) return;
            // Marked before the dialog is shown, so closing the app mid-prompt still counts as
            // asked and the prompt never repeats.
            LaunchAtLogin.MarkAsked();
            var answer = MessageBox.Show(
                "开启后, 每次开机 Dopy 小猫会自动出现在桌面。\n" +
                "你随时可以在托盘小猫的菜单里关闭(设置 -> 开机启动)。",
                "让本可爱开机就陪着你?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                var ok = LaunchAtLogin.SetEnabled(true);
                Log.Info($"first-run launch-at-login accepted, applied={ok}");
            }
            else
            {
                Log.Info("first-run launch-at-login declined");
            }
            // The launch-at-login menu item reflects the new state whichever answer was given.
            _tray.RebuildMenu(); // Refresh the menu display status
        };
        t.Start();
    }

    /// <summary>
    /// 从托盘「退出」进入的正常退出路径。
    /// 先停掉运行定时器并播放告别动画，动画结束后再关闭应用；
    /// 动画期间再次请求退出则立即关闭，最多 8 秒后强制关闭。
    /// </summary>
    private void RequestQuit()
    {
        if (_shutdownStarted) return;
        // A second quit request while the farewell is playing skips the animation and shuts down
        // at once.
        if (_farewellPlaying)
        {
            // 动画期间再次请求退出则立即关闭
            Log.Info("force quit while farewell playing");
            BeginShutdown();
            return;
        }
        _farewellPlaying = true;

        Log.Info("quit requested -> play portal farewell first");
        // Timers are stopped before the farewell so behaviour ticks, eye tracking and context
        // changes cannot interrupt the animation.
        StopRuntimeTimers();
        double dur = _controller.PlayFarewell();
        // buffer: Wait for animation to actually finish and then off
        double wait = Math.Max(0.3, dur) + 0.25;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(wait) };
        t.Tick += (_, _) => { t.Stop(); BeginShutdown(); };
        t.Start();
        // Safety net: force off at most after 8s, and never be hung by playback bugs.
        var force = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8.0) };
        // Fires even if the normal timer already shut down; the _shutdownStarted check keeps
        // BeginShutdown from running twice.
        force.Tick += (_, _) => { force.Stop(); if (!_shutdownStarted) { Log.Info("force quit after farewell timeout"); BeginShutdown(); } };
        force.Start();
    }

    private void StopRuntimeTimers()
    {
        _tick?.Stop();
        _mouse?.Stop();
        _ctxTimer?.Stop();
    }

    private void BeginShutdown()
    {
        // Both the farewell timer and the 8 s timer can reach here, so only the first call
        // proceeds.
        if (_shutdownStarted) return;
        _shutdownStarted = true;
        // 先清理窗口
        _window?.ShutdownCleanup();
        Shutdown(); // 进入 OnExit -> 关闭 gRPC -> 释放托盘
    }

    /// <summary>
    /// 应用程序退出时的清理回调。
    /// 依次释放：gRPC 服务器 -> 托盘图标资源 -> 取消互斥体。
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("dopy shutting down");
        // The timers may still be running if exit did not come through RequestQuit.
        StopRuntimeTimers();
        // Shutdown 可能从其他路径进入，这里再清理一次窗口
        _window?.ShutdownCleanup();
        try { _server?.Stop(); } catch (Exception ex) { Log.Error("grpc stop failed: " + ex.Message); }
        try { _tray?.Dispose(); } catch (Exception ex) { Log.Error("tray dispose failed: " + ex.Message); }

        // 清理精灵图缓存
        SpriteImageCache.ClearCache();

        // ReleaseMutex throws ApplicationException if the current thread does not own the mutex
        // OnExit may not be in the same thread as Main with WPF, so it must be wrapped in try/catch
        try
        {
            // Skipped when no mutex was acquired, because the field stays null on the
            // duplicate-instance path.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch { }
        base.OnExit(e);
    }

    #endregion

    /// <summary>
    /// 捕获所有未被处理的 UI 线程异常。
    /// 设置 e.Handled = true 防止应用程序崩溃，使应用在异常后仍能继续运行。
    /// 这对于桌宠场景非常重要：即使动画解析出现问题，也不影响整体功能。
    /// </summary>
    private void OnUiUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error($"UI unhandled exception (kept alive): {e.Exception}");
        // The app keeps running after any UI-thread exception; the state it leaves behind is not
        // restored.
        e.Handled = true;
    }
}
