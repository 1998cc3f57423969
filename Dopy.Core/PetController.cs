/*
 * Wraps a behavior engine and keeps one shared PetSnapshot that the UI renders from. Each
 * high-level action first copies controller-owned facts (task present, bubble text, current state)
 * into the engine's inputs, then issues a request to the engine. The engine reports changes
 * through its OnChanged callback, which runs SyncFromEngine. SyncFromEngine pulls posture,
 * animation and mirroring back, derives the snapshot state and broadcasts clones to OnChange and
 * to every subscriber. Timed effects such as clearing a speech bubble or settling after a move run
 * as delayed tasks, and a newer call cancels the older one. The host supplies the move and wall
 * callbacks and a timer that calls TickOnce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dopy.Core.Behavior;
using Dopy.Core.Context;
using Dopy.Core.Platform;

namespace Dopy.Core;

/// <summary>
/// 核心对外类：一组高层动作 + 一个可订阅的状态快照（UI 渲染拍照）。
/// 决策由 <see cref="BehaviorEngine"/> 做；Controller 做身体（Snapshot）的副作用。
/// </summary>
public sealed class PetController
{
    public Action<PetSnapshot>? OnChange;
    /// <summary>
    /// Host callbacks. MoveHandler receives the target coordinates from MoveTo, and RecenterHandler
    /// is invoked by Recenter.
    /// </summary>
    public Action<double, double>? MoveHandler;
    public Action? RecenterHandler;
    /// <summary>
    /// Invoked by HideToWall after the engine request, and by ComeOutFromWall respectively.
    /// </summary>
    public Action<WallSide, bool>? WallSlideHandler;
    public Action? WallRestoreHandler;
    /// <summary>
    /// Consulted by HideToWall only when no side is passed; if this is null too, the side falls
    /// back to Right.
    /// </summary>
    public Func<WallSide>? NearestWallSideProvider;

    /// <summary>由行为引擎同步的点击锁定标志</summary>
    public bool ClickLocked { get; private set; }

    /// <summary>工作行为候选；配置未给出时用默认列表。</summary>
    public List<string> BusyVariants => _engine.Config.Profile.BusyVariants ?? ["write", "phone"];

    /// <summary>
    /// Makes all behavior decisions; created in the constructor with the profile id.
    /// </summary>
    private readonly BehaviorEngine _engine;

    /// <summary>与 UI 共享的快照对象；对外广播时总是传出 Clone。</summary>
    public PetSnapshot Snapshot { get; } = new();
    /// <summary>
    /// A cached copy of the engine posture, refreshed only by SyncFromEngine, so it reflects the
    /// engine as of the last sync.
    /// </summary>
    public Posture Posture { get; private set; }
    public string BusyVariant { get; private set; } = "write";
    public ActionRegistry Actions { get; } = new();
    /// <summary>
    /// Set by the host; UpdateMouse measures cursor offsets from this point.
    /// </summary>
    public PointD CatCenter { get; set; }
    public BehaviorEngine Engine => _engine;

    /// <summary>
    /// No-op implementations stand in when the constructor receives null.
    /// </summary>
    private readonly IInputActivity _input;
    private readonly IKeepAwake _keepAwake;
    /// <summary>
    /// Each new Say or MoveTo cancels the previous source, so only the latest timer clears the
    /// bubble or ends the walk.
    /// </summary>
    private CancellationTokenSource? _sayCts;
    private CancellationTokenSource? _moveCts;

    private readonly List<Action<PetSnapshot>> _subscribers = [];

    /// <summary>
    /// The settings argument is accepted but not stored.
    /// </summary>
    public PetController(string profileId = "cat", IInputActivity? input = null, IKeepAwake? keepAwake = null, ISettingsStore? settings = null)
    {
        _input = input ?? new NullInputActivity();
        _keepAwake = keepAwake ?? new NullKeepAwake();
        _engine = new BehaviorEngine(profileId);
        // The callback is attached before the explicit sync below, which seeds the snapshot from
        // the engine's initial state.
        _engine.OnChanged = SyncFromEngine;
        SyncFromEngine();
    }

    /// <summary>返回的 IDisposable 用于退订——UI 关窗时必须调用</summary>
    public IDisposable Subscribe(Action<PetSnapshot> cb)
    {
        _subscribers.Add(cb);
        // A new subscriber immediately gets the current state instead of waiting for the next
        // change.
        cb(Snapshot.Clone());
        // Disposing removes the callback; List.Remove drops the first matching entry.
        return new Unsub(() => _subscribers.Remove(cb));
    }

    private void Broadcast()
    {
        // One clone goes to OnChange and each subscriber gets its own further clone, so a consumer
        // that edits its copy affects neither the others nor the shared Snapshot.
        var snap = Snapshot.Clone();
        OnChange?.Invoke(snap);
        // Iterating over an array copy lets a callback unsubscribe during the broadcast without
        // breaking the loop.
        foreach (var cb in _subscribers.ToArray()) cb(snap.Clone());
    }

    private void SyncFromEngine()
    {
        Posture = _engine.Posture;
        ClickLocked = _engine.ClickLocked;
        BusyVariant = _engine.BusyVariant;
        Snapshot.ActiveAnimation = _engine.ActiveAnimation;
        Snapshot.Mirrored = _engine.Mirrored;
        // 移动/拖拽期间不让引擎同步覆盖状态。
        if (Snapshot.State == PetState.Walking || Snapshot.State == PetState.Dragging)
        {
            Broadcast();
            return;
        }
        // 优先级：气泡 > 任务 > 睡眠 > 动作 > 空闲。
        if (!string.IsNullOrEmpty(Snapshot.BubbleText)) Snapshot.State = PetState.Emoting;
        else if (Snapshot.Task != null) Snapshot.State = PetState.Busy;
        else if (_engine.Posture == Posture.Sleeping) Snapshot.State = PetState.Sleeping;
        else if (!string.IsNullOrEmpty(_engine.ActiveAnimation)) Snapshot.State = PetState.Emoting;
        else if (Snapshot.State != PetState.LookingAtCursor) Snapshot.State = PetState.Idle;
        // Example: a bubble is showing while the engine reports Sleeping; the first branch wins
        // and State becomes Emoting. When no condition holds, LookingAtCursor is kept, so a sync
        // does not undo cursor tracking.
        Broadcast();
    }

    /// <summary>UI 定时器驱动，建议间隔 = Tick 秒</summary>
    public double TickInterval => Math.Max(0.1, _engine.Config.Profile.Tick);

    /// <summary>
    /// Pushes the latest mode, task, bubble, state and system idle time into the engine before each
    /// tick. The tick advances by TickInterval, which never drops below 0.1 s.
    /// </summary>
    public void TickOnce()
    {
        _engine.Mode = Snapshot.Mode;
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.PetState = Snapshot.State;
        _engine.SystemIdleSeconds = _input.IdleSeconds();
        _engine.Tick(TickInterval);
    }

    public void ReactToClick()
    {
        _engine.OnClick();
        // Wake only resets a Sleeping snapshot state whose posture has already left sleeping.
        if (Posture != Posture.Sleeping) Wake();
    }

    /// <summary>
    /// Like the other request methods, this calls Wake first and then refreshes HasTask/HasBubble.
    /// Otherwise the engine would see values last set by TickOnce or by an earlier call.
    /// </summary>
    public void Sleep(double? autoWakeAfter = null)
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.RequestSleep(autoWakeAfter);
    }

    public void Rest(string variant = "sleep")
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.RequestRest(variant, null, false);
    }

    public void WakeUp()
    {
        // The stop and wake requests go straight to the engine without refreshing its inputs.
        _engine.RequestWakeUp();
    }

    public void Work(string variant = "write")
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.RequestWork(variant);
    }

    public void StopWork()
    {
        _engine.RequestStopWork();
    }

    public void Fish()
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.RequestFish();
    }

    /// <summary>当前具体活动状态。</summary>
    public BehaviorEngine.ActivityState ActivityState => _engine.CurrentActivityState;

    /// <summary>当前 profile 的系统活动配置。</summary>
    public ContextConfig? ContextConfig => _engine.Config.Profile.Context;

    /// <summary>启动系统活动状态；persistent 由引擎决定是否持续。</summary>
    public void StartSystemActivity(SystemActivity state, bool persistent = false)
    {
        // Idle is not a startable activity, and a profile without a Context config has none; both
        // return without touching anything.
        if (state == SystemActivity.Idle) return;
        var cfg = _engine.Config.Profile.Context;
        if (cfg is null) return;
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        // A variant qualifies only if all three clips exist: v + "enter", v + "loop" and v +
        // "done".
        var candidates = cfg.VariantList(state)
            .Where(v => Sprites.SpriteLibrary.HasAction(v + "enter") && Sprites.SpriteLibrary.HasAction(v + "loop") && Sprites.SpriteLibrary.HasAction(v + "done"))
            .ToList();
        if (candidates.Count == 0)
        {
            Log.Info($"system activity {state.Raw()} has no usable variant, skip");
            return;
        }
        // Picks uniformly among usable variants and forwards the config's Hold value together with
        // the persistent flag.
        var variant = candidates[Random.Shared.Next(candidates.Count)];
        _engine.RequestActivitySession(state.Raw(), variant, cfg.Hold, persistent);
    }

    public void StopSystemActivity()
    {
        _engine.RequestStopActivity();
    }

    public void PlayBreakActions(int count)
    {
        _engine.PlayBreakActions(count);
    }

    public bool IsExiting => _engine.IsExiting;

    public void Play()
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.RequestPlay();
    }

    public void StopPlay()
    {
        _engine.RequestStopPlay();
    }

    /// <summary>
    /// Hidden means the engine's activity is Peek, which makes HideToWall and ComeOutFromWall
    /// no-ops when repeated.
    /// </summary>
    public bool IsWallHidden => _engine.CurrentActivityState == BehaviorEngine.ActivityState.Peek;

    public void HideToWall(WallSide? side = null, bool walk = true)
    {
        if (IsWallHidden) return;
        var resolved = side ?? NearestWallSideProvider?.Invoke() ?? WallSide.Right;
        Wake();
        // The engine request is made before the host starts the slide toward the resolved side.
        _engine.RequestHide(resolved, walk);
        WallSlideHandler?.Invoke(resolved, walk);
    }

    public void ComeOutFromWall()
    {
        if (!IsWallHidden) return;
        _engine.RequestComeOut();
        WallRestoreHandler?.Invoke();
    }

    public bool KeepAwakeActive => _keepAwake.Active;
    public void ToggleKeepAwake() => SetKeepAwake(!_keepAwake.Active);
    public void SetKeepAwake(bool on)
    {
        // A redundant request returns early without broadcasting.
        if (_keepAwake.Active == on) return;
        _keepAwake.SetActive(on);
        Broadcast();
    }

    public void PlayIntro()
    {
        _engine.PlayIntro();
    }

    public double PlayFarewell()
    {
        _engine.PlayFarewell();
        // The returned value is the length of the portalout clip, so callers know how long the
        // farewell plays.
        return Sprites.SpriteLibrary.Duration("portalout");
    }

    public void SetState(PetState s)
    {
        // Setting the same state again neither touches the engine nor broadcasts.
        if (Snapshot.State == s) return;
        Snapshot.State = s;
        _engine.PetState = s;
        Broadcast();
    }

    public void SetMode(BehaviorMode m)
    {
        Snapshot.Mode = m;
        _engine.Mode = m;
        // DoNotDisturb centers the eyes, and UpdateMouse returns early in this mode, so facing
        // stays Center.
        if (m == BehaviorMode.DoNotDisturb) Snapshot.Facing = Facing.Center;
        Broadcast();
    }

    public void SetVisible(bool v) { Snapshot.Visible = v; Broadcast(); }

    public void SetAppearance(string name)
    {
        // Stores the name reported by the palette returned from PaletteLibrary.Named, not the raw
        // argument.
        Snapshot.Appearance = PaletteLibrary.Named(name).Name;
        Broadcast();
    }

    public void UpdateMouse(PointD p)
    {
        var dx = p.X - CatCenter.X;
        var dy = p.Y - CatCenter.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Cursor offsets reach the engine on every call, even in DoNotDisturb or non-idle states;
        // only the facing and state updates below are gated.
        _engine.CursorDX = dx;
        _engine.CursorDY = dy;
        _engine.CursorDist = dist;
        if (Snapshot.Mode == BehaviorMode.DoNotDisturb) return;
        if (Snapshot.State != PetState.Idle && Snapshot.State != PetState.LookingAtCursor) return;
        // Within 60 px the eyes center. Otherwise the dominant axis decides, and ties go vertical.
        // Example: dx = 100, dy = -30 gives dist ≈ 104.4 and |dx| > |dy|, so the result is Right.
        var facing = dist < 60 ? Facing.Center
            : Math.Abs(dx) > Math.Abs(dy) ? (dx > 0 ? Facing.Right : Facing.Left)
            : (dy > 0 ? Facing.Down : Facing.Up);
        var changed = false;
        if (Snapshot.Facing != facing) { Snapshot.Facing = facing; changed = true; }
        // Under 600 px an Idle pet starts LookingAtCursor. At 600 px or more, a looking pet
        // returns to Idle.
        if (dist < 600)
        {
            if (Snapshot.State == PetState.Idle)
            {
                Snapshot.State = PetState.LookingAtCursor;
                _engine.PetState = PetState.LookingAtCursor;
                changed = true;
            }
        }
        else if (Snapshot.State == PetState.LookingAtCursor)
        {
            Snapshot.State = PetState.Idle;
            _engine.PetState = PetState.Idle;
            changed = true;
        }
        // Broadcasts only on a real change, so frequent mouse events do not flood listeners.
        if (changed) Broadcast();
    }

    public void Say(string text, double duration = 3.0)
    {
        Wake();
        // Cancelling the old timer stops an earlier clear from wiping this new text early.
        _sayCts?.Cancel();
        var cts = new CancellationTokenSource();
        _sayCts = cts;
        Snapshot.BubbleText = text;
        Snapshot.State = PetState.Emoting;
        _engine.HasBubble = true;
        _engine.PetState = PetState.Emoting;
        Broadcast();
        _ = SayClearAsync(duration, cts);
    }

    private async Task SayClearAsync(double duration, CancellationTokenSource cts)
    {
        // Waits at least 0.5 s. ConfigureAwait(true) resumes on the captured context, so the
        // snapshot changes below run where Say was called.
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.5, duration)), cts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        // Cancellation can land after the delay finishes but before this continuation runs.
        if (cts.Token.IsCancellationRequested) return;
        Snapshot.BubbleText = "";
        _engine.HasBubble = false;
        // Only returns to Idle when nothing else (a task, an animation, a walk or a drag) should
        // keep the current state.
        if (Snapshot.Task == null && string.IsNullOrEmpty(_engine.ActiveAnimation)
            && Snapshot.State != PetState.Walking && Snapshot.State != PetState.Dragging)
        {
            Snapshot.State = PetState.Idle;
            _engine.PetState = PetState.Idle;
        }
        // Broadcasts regardless of state, since the bubble text always changed.
        Broadcast();
    }

    public void PlayAnimation(string name, bool lockClick = false, bool userInitiated = true)
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.HasBubble = !string.IsNullOrEmpty(Snapshot.BubbleText);
        _engine.RequestPlayAction(name, lockClick, userInitiated);
    }

    public void LieRest()
    {
        Wake();
        _engine.HasTask = Snapshot.Task != null;
        _engine.RequestLieRest();
    }

    public void SwapToSit()
    {
        Wake();
        _engine.RequestSwapToSit();
    }

    public void SwapToStand()
    {
        Wake();
        _engine.RequestSwapToStand();
    }

    // ------------- 移动 -------------

    public void MoveTo(double x, double y)
    {
        Wake();
        Snapshot.X = x;
        Snapshot.Y = y;
        // While Walking, SyncFromEngine skips its state derivation until the settle timer ends the
        // walk.
        Snapshot.State = PetState.Walking;
        _engine.PetState = PetState.Walking;
        MoveHandler?.Invoke(x, y);
        Broadcast();
        // Back-to-back moves keep Walking until the last move's delay expires.
        _moveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _moveCts = cts;
        _ = MoveSettleAsync(cts);
    }

    private async Task MoveSettleAsync(CancellationTokenSource cts)
    {
        // The settle wait equals the length of the stand clip.
        try { await Task.Delay(TimeSpan.FromSeconds(Sprites.SpriteLibrary.Duration("stand")), cts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        // The state changes only if it is still Walking, so a drag, task or animation begun
        // meanwhile is left in place.
        if (Snapshot.State == PetState.Walking && Snapshot.Task == null && string.IsNullOrEmpty(_engine.ActiveAnimation))
        {
            Snapshot.State = PetState.Idle;
            _engine.PetState = PetState.Idle;
            Broadcast();
        }
    }

    public void Recenter()
    {
        Wake();
        RecenterHandler?.Invoke();
    }

    /// <summary>
    /// Records coordinates only, with no state change and no broadcast.
    /// </summary>
    public void UpdatePosition(double x, double y)
    {
        Snapshot.X = x;
        Snapshot.Y = y;
    }

    public void StartTask(string name, double progress = -1)
    {
        Wake();
        // A progress of -1 is the default when the caller gives none.
        Snapshot.Task = new PetTask(name, progress);
        Snapshot.State = PetState.Busy;
        _engine.HasTask = true;
        _engine.PetState = PetState.Busy;
        Broadcast();
        // Busy and HasTask are set before Work runs, so the engine already sees the task. If
        // BusyVariants is empty, "write" is used.
        if (Posture != Posture.Working)
        {
            var variants = BusyVariants;
            Work(variants.Count > 0 ? variants[Random.Shared.Next(variants.Count)] : "write");
        }
    }

    public void UpdateTask(double progress)
    {
        // Progress updates without an active task are ignored.
        if (Snapshot.Task == null) return;
        Snapshot.Task.Progress = progress;
        Broadcast();
    }

    public void CompleteTask()
    {
        Snapshot.Task = null;
        _engine.HasTask = false;
        // When working, stopping is left to the engine. Otherwise only a Busy state is dropped
        // back to Idle.
        if (Posture == Posture.Working) StopWork();
        else if (Snapshot.State == PetState.Busy)
        {
            Snapshot.State = PetState.Idle;
            _engine.PetState = PetState.Idle;
            Broadcast();
        }
        Broadcast();
    }

    public void Wake()
    {
        // Repairs only a stale Sleeping snapshot whose engine posture is no longer sleeping.
        // Waking the engine itself is done by WakeUp.
        if (Snapshot.State == PetState.Sleeping && Posture != Posture.Sleeping)
        {
            Snapshot.State = PetState.Idle;
            _engine.PetState = PetState.Idle;
            Broadcast();
        }
    }

    // ------------- 拖拽 / 状态切换 -------------

    public void BeginDragging()
    {
        Wake();
        SetState(PetState.Dragging);
    }

    public void EndDragging()
    {
        // Clears only Dragging, so other states set meanwhile survive.
        if (Snapshot.State == PetState.Dragging) SetState(PetState.Idle);
    }

    private sealed class Unsub(Action a) : IDisposable
    {
        /// <summary>
        /// Runs the removal action captured in Subscribe.
        /// </summary>
        public void Dispose() => a();
    }
}
