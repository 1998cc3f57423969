/*
 * Drives a desktop pet's animation state: callers raise requests (play, rest, work, fish, system
 * activity, wall hide) and a host calls Tick repeatedly, and each change is pushed out through
 * OnChanged. Every animation runs through one SequenceRunner, so starting anything first cancels
 * what it was playing and resets the matching flags. Requests that arrive while a normal action is
 * playing are kept in one pending slot or a short action queue, and Tick replays them once the pet
 * is idle, standing and past the neutral gap. When nothing is pending and autonomy is allowed,
 * Tick chooses between cursor reactions, looking at the cursor, away-from-keyboard rests and
 * weighted idle actions. Finish callbacks restore the remembered idle state and posture, and they
 * reschedule the next idle action.
 */
using Dopy.Core.Sprites;

namespace Dopy.Core.Behavior;

public sealed class BehaviorEngine
{
    /// <summary>
    /// Action covers one-shot clips, play sessions and exit sequences. Persistent covers sleep,
    /// work, fish, system activity and wall hide, and it makes CanStartAction refuse and autonomous
    /// plays return early.
    /// </summary>
    public enum LoopPhase { Idle, Action, Persistent }
    private enum PendingKind { Fish, Play, Work, Rest, Activity }
    public enum ActivityState { None, Write, Phone, Knit, Fish, Sleep, Play, Peek, Activity }

    /// <summary>
    /// Holds at most one deferred state request, which Tick replays once the pet is idle and
    /// standing. Id carries the rest id or the work variant; Variant, Hold and Persistent are
    /// filled only for Activity requests.
    /// </summary>
    private sealed class PendingState
    {
        public PendingKind Kind;
        public double Hold;
        public bool Persistent;
        public string Id = "";
        public string Variant = "";
    }

    /// <summary>
    /// One queued or deferred action: the clip key, plus whether it takes the click lock when it
    /// starts.
    /// </summary>
    private readonly struct QueuedAction
    {
        public readonly string Name;
        public readonly bool LockClick;

        public QueuedAction(string name, bool lockClick)
        {
            Name = name;
            LockClick = lockClick;
        }
    }

    public BehaviorConfig Config { get; private set; }
    public string IdleStateId { get; private set; }
    public Posture Posture { get; private set; }
    public LoopPhase Phase { get; private set; }

    public bool ClickLocked { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool FishSession { get; private set; }
    public string? SystemActivityId { get; private set; }
    public bool IsExiting { get; private set; }

    public bool WallHidden { get; private set; }
    public bool Mirrored { get; private set; }

    /// <summary>
    /// Checked in priority order, so a system activity wins over a wall peek, and a peek wins over
    /// fish or play. In the Working posture, a BusyVariant of "fish" maps to Fish, "phone" to
    /// Phone, "knit" to Knit and any other value to Write.
    /// </summary>
    public ActivityState CurrentActivityState
    {
        get
        {
            if (SystemActivityId != null) { return ActivityState.Activity; }
            if (WallHidden) { return ActivityState.Peek; }
            if (FishSession) { return ActivityState.Fish; }
            if (IsPlaying) { return ActivityState.Play; }
            if (Posture == Posture.Sleeping) { return ActivityState.Sleep; }
            if (Posture == Posture.Working)
            {
                return BusyVariant.StartsWith("fish") ? ActivityState.Fish : BusyVariant switch
                {
                    "phone" => ActivityState.Phone,
                    "knit" => ActivityState.Knit,
                    _ => ActivityState.Write,
                };
            }
            return ActivityState.None;
        }
    }

    /// <summary>
    /// True while an action phase, any runner sequence or any non-empty ActiveAnimation is live.
    /// RequestRest (non-autonomous), RequestWork, RequestFish, RequestPlay and
    /// RequestActivitySession defer or drop their request while it holds.
    /// </summary>
    private bool IsPlayingNormalAction => Phase == LoopPhase.Action || _runner.IsRunning || !string.IsNullOrEmpty(ActiveAnimation);



    public string ActiveAnimation { get; private set; } = "";
    public BehaviorMode Mode { get; set; }
    public bool HasTask { get; set; }
    public bool HasBubble { get; set; }
    public PetState PetState { get; set; }
    public double CursorDX { get; set; }
    public double CursorDY { get; set; }
    /// <summary>
    /// Starts at double.MaxValue, so the cursor counts as far away, and no near-dwell reaction can
    /// fire until the host supplies a real distance.
    /// </summary>
    public double CursorDist { get; set; } = double.MaxValue;
    private double NeutralGap => Config.Profile.NeutralGap;
    /// <summary>
    /// Doubles as the clip prefix for the work exit clip, so "write" leads RequestStopWork to look
    /// for "writedone".
    /// </summary>
    public string BusyVariant { get; private set; } = "write";
    private WallSide _wallSide = WallSide.Right;

    /// <summary>
    /// Invoked by Notify after each visible state change; there is no payload, so listeners re-read
    /// the public properties.
    /// </summary>
    public Action? OnChanged;

    /// <summary>
    /// Seconds since the user last gave input. With the default of 1e6, the away thresholds in Tick
    /// already count as exceeded until the host sets a real value.
    /// </summary>
    public double SystemIdleSeconds { get; set; } = 1e6;

    private readonly SequenceRunner _runner = new();
    private static readonly Random Rng = new();

    /// <summary>
    /// Maps each of the eight direction names produced in ReactActionForCursor to its candidate
    /// reaction clips; PickReactVariant picks randomly among the ones the sprite library actually
    /// has.
    /// </summary>
    private static readonly Dictionary<string, string[]> ReactDirVariants = new()
    {
        ["up"] = new[] { "reactup1", "reactup2", "reactup3" },
        ["down"] = new[] { "reactdown" },
        ["left"] = new[] { "reactleft1", "reactleft2" },
        ["right"] = new[] { "reactright1", "reactright2" },
        ["upleft"] = new[] { "reactupleft" },
        ["upright"] = new[] { "reactupright" },
        ["downleft"] = new[] { "reactdownleft1", "reactdownleft2" },
        ["downright"] = new[] { "reactdownright1", "reactdownright2" },
    };

    private string? _fishCurrentVariant;
    private string? _systemActivityVariant;
    /// <summary>
    /// A single slot, so a newer deferred request replaces an older one, and user actions and
    /// RequestHide clear it.
    /// </summary>
    private PendingState? _pending;
    /// <summary>
    /// A user action waiting for the current exit or action to end; Tick runs it ahead of both
    /// _pending and the autonomous queue.
    /// </summary>
    private QueuedAction? _pendingUserAction;
    private string? _persistentActionId;
    /// <summary>
    /// Idle state captured by RememberIdleIfNeeded before a request leaves the idle phase, then
    /// restored and cleared by FinishActionReturnToIdle.
    /// </summary>
    private string? _rememberedIdleStateId;
    private string? _runningActionId;
    /// <summary>
    /// Clip name of the current single-clip playback; the completion callbacks compare against it
    /// and skip their work once it has been cleared or replaced.
    /// </summary>
    private string? _singleClip;
    private bool _singleLockClick;

    private DateTime? _nextIdleActionAt;
    private DateTime? _nextLookAt;

    private string? _lastLookDir;
    private int _sameLookCount;

    /// <summary>
    /// SystemIdleSeconds below this value counts as fresh user input: it can wake an auto-rest and
    /// re-arms the one-shot away rest and away forced action.
    /// </summary>
    private const double AwayReturnSec = 0.8;

    // 光标进入近处的起点；离开近处则清零。
    private DateTime? _nearSince;
    /// <summary>
    /// Earliest time another cursor reaction may fire; set after each reaction from ReactCadence.
    /// </summary>
    private DateTime _nextReactAt = DateTime.MinValue;

    /// <summary>
    /// Timed wake for a nap; Tick calls RequestWakeUp once it passes, and a null value means sleep
    /// until input or a click.
    /// </summary>
    private DateTime? _napWakeAt;

    // 行为队列
    private const int MaxQueue = 3;
    /// <summary>
    /// FIFO of autonomous actions that could not start right away; EnqueueAction caps it at
    /// MaxQueue and skips a name equal to the current tail.
    /// </summary>
    private readonly List<QueuedAction> _actionQueue = new();

    // 动作结束后的短暂空档，避免与看光标节拍打架
    private DateTime _neutralUntil = DateTime.MinValue;

    /// <summary>
    /// Loads the profile, takes its default idle state, and schedules both the first idle action
    /// and the first cursor look so Tick has deadlines to compare against.
    /// </summary>
    public BehaviorEngine(string profileId = "cat")
    {
        Config = BehaviorConfigLoader.Load(profileId);
        IdleStateId = Config.Profile.DefaultIdle;
        ScheduleCadence();
    }

    /// <summary>
    /// Cancels everything before switching profiles, so no runner callback from the old
    /// configuration can fire into the new state, then resets phase, posture and the cadence
    /// timers.
    /// </summary>
    public void Reload(string profileId = "cat")
    {
        CancelAll();
        Config = BehaviorConfigLoader.Reload(profileId);
        IdleStateId = Config.Profile.DefaultIdle;
        Phase = LoopPhase.Idle;
        ActiveAnimation = "";
        Posture = Posture.Standing;
        _persistentActionId = null;
        ScheduleCadence();
        Notify();
    }

    /// <summary>
    /// Fatigue level kept in 0..1: AddFatigue raises it per started action, Tick lowers it over
    /// time, and FatigueSlow turns it into a delay multiplier.
    /// </summary>
    private double _fatigue;
    private DateTime? _sleepStartedAt;

    /// <summary>
    /// One frame step. Its order sets the priorities: input wake, then the user action slot, then
    /// the pending state request, then the autonomy gate, then the queue, cursor reaction, cursor
    /// look, the away branches, the idle cadence and finally the nap timer. Most branches return
    /// after starting something, so at most one of them starts per tick.
    /// </summary>
    public void Tick(double dt)
    {
        var now = DateTime.UtcNow;
        {
            var fat = Config.Profile.ActivityRhythm?.Fatigue;
            // Linear recovery: with Recover 0.1 and dt 0.5, fatigue 0.3 drops to 0.25, and
            // Math.Max keeps it from going below zero.
            if (fat != null && fat.IsEnabled && _fatigue > 0) { _fatigue = Math.Max(0, _fatigue - fat.Recover * dt); }
        }

        // Recent input was seen, because the idle time is under AwayReturnSec.
        if (SystemIdleSeconds < AwayReturnSec)
        {
            // Only an autonomous sleep that has lasted more than 2 seconds is ended by input; a
            // user-requested rest, or one that just began, keeps going.
            if (_autoSleeping && Posture == Posture.Sleeping
                && _sleepStartedAt is { } st && (now - st).TotalSeconds > 2.0)
            {
                Log.Info($"input detected, wake from auto-rest (idle={SystemIdleSeconds:F1}s)");
                _napWakeAt = null;
                _autoSleeping = false;
                RequestWakeUp();
                return;
            }
            // Re-arms the one-shot away branches, so each new absence can trigger one short rest
            // and one forced action again.
            _awayForcedDone = false;
            _awayRestDone = false;
        }

        // 用户 Play 插队：优先于自发链。
        if (_pendingUserAction is { } pu
            && Phase == LoopPhase.Idle
            && !_runner.IsRunning
            && string.IsNullOrEmpty(ActiveAnimation)
            && Posture == Posture.Standing
            && !IsExiting)
        {
            // The slot is cleared before starting, so the action runs once; StartActionNow may
            // still return without playing if the click lock is already held.
            _pendingUserAction = null;
            Log.Info($"run pending user action {pu.Name} (priority, jump queue)");
            StartActionNow(pu.Name, pu.LockClick);
            return;
        }

        // 待执行的状态请求：当前动作退完且仍站立才补发。
        if (_pending is { } po && Phase == LoopPhase.Idle && !_runner.IsRunning
            && string.IsNullOrEmpty(ActiveAnimation) && Posture == Posture.Standing
            && now >= _neutralUntil)
        {
            // Cleared before the replay, so a request that defers itself again starts from an
            // empty slot. This branch sits above the CanAutonomize gate, so deferred requests
            // still run under DoNotDisturb, a task or a bubble.
            _pending = null;
            Log.Info("run queued state request");
            switch (po.Kind)
            {
                case PendingKind.Fish: RequestFish(); break;
                case PendingKind.Play: RequestPlay(); break;
                case PendingKind.Work: RequestWork(po.Id); break;
                case PendingKind.Rest: RequestRest(po.Id, null, false); break;
                case PendingKind.Activity: RequestActivitySession(po.Id, po.Variant, po.Hold, po.Persistent); break;
            }
            return;
        }

        // Everything below is autonomous behavior, and it is skipped entirely when DoNotDisturb is
        // on, a task is active or a bubble is shown.
        if (!CanAutonomize) { return; }

        // 队列优先：退完、稳住、无任何东西时出队。
        if (Phase == LoopPhase.Idle
            && string.IsNullOrEmpty(ActiveAnimation)
            && !_runner.IsRunning
            && now >= _neutralUntil
            && Posture == Posture.Standing
            && _actionQueue.Count > 0)
        {
            // Queued actions are taken oldest first, and only once the pet is idle, standing and
            // past the neutral gap, so they play one after another instead of cutting each other
            // off.
            var qa = _actionQueue[0];
            _actionQueue.RemoveAt(0);
            Log.Info($"dequeue action {qa.Name} (queue left={_actionQueue.Count})");
            StartActionNow(qa.Name, qa.LockClick);
            return;
        }

        // 光标在近处停留达阈值 → 触发方向反应。
        if (Phase == LoopPhase.Idle && now >= _neutralUntil && _actionQueue.Count == 0
            && string.IsNullOrEmpty(ActiveAnimation) && !_runner.IsRunning && Posture == Posture.Standing
            && (PetState == PetState.Idle || PetState == PetState.LookingAtCursor))
        {
            // The dwell clock only runs while the cursor stays within ReactNear. Leaving resets
            // it, so a pass-by never adds up to the ReactDwellSec threshold.
            if (CursorDist <= Config.Profile.ReactNear)
            {
                // The first near tick stores now; later ticks reuse the stored start.
                var near = _nearSince ?? (_nearSince = now).Value;
                if ((now - near).TotalSeconds >= Config.Profile.ReactDwellSec && now >= _nextReactAt)
                {
                    if (ReactActionForCursor() is { } rxn)
                    {
                        Log.Info($"[idle] cursor lingered near -> react {rxn} (dist={(int)CursorDist} dx={(int)CursorDX} dy={(int)CursorDY})");
                        RequestPlayAction(rxn);
                        var rc = Config.Profile.ReactCadence;
                        // With ReactCadence Min 5, Max 15 and a random 0.3, the next reaction is
                        // allowed 8 seconds later. The look timer is also pushed back, so a look
                        // does not immediately follow the reaction.
                        _nextReactAt = now.AddSeconds(rc.Min + Rng.NextDouble() * (rc.Max - rc.Min));
                        // 用掉这次近距焦点，避免紧接着被同一鼠标再抢一次
                        _nearSince = null;
                        ScheduleLookAt();
                        return;
                    }
                }
            }
            else
            {
                _nearSince = null;
            }
        }

        // 定时看光标 + 同方向防抖。
        if (Phase == LoopPhase.Idle && _nextLookAt is { } lookAt && now >= lookAt && now >= _neutralUntil
            && _actionQueue.Count == 0 && string.IsNullOrEmpty(ActiveAnimation) && !_runner.IsRunning
            && Posture == Posture.Standing
            && (PetState == PetState.Idle || PetState == PetState.LookingAtCursor))
        {
            // A null clip means the cursor is under 40 units away or the direction clip is
            // missing; the look timer is rescheduled either way.
            if (LookActionForCursor() is { } lookClip)
            {
                // The run counter increments only on a repeat of the previous clip; a new
                // direction restarts it at 1.
                if (lookClip == _lastLookDir) { _sameLookCount++; } else { _lastLookDir = lookClip; _sameLookCount = 1; }
                // On the third consecutive identical look the counter and last direction are
                // cleared, and a different action plays instead, so the next look starts a fresh
                // run.
                if (_sameLookCount >= 3)
                {
                    // 同方向 x3：放弃看光标，强制其它动作改变状态再回。
                    _sameLookCount = 0;
                    _lastLookDir = null;
                    if (PickNonLookAction() is { } other)
                    {
                        Log.Info($"[idle] same look dir x3 -> other action {other} (avoid repeat)");
                        RequestPlayAction(other);
                    }
                }
                else
                {
                    Log.Info($"[idle] look at cursor -> {lookClip} (same={_sameLookCount}, dx={(int)CursorDX} dy={(int)CursorDY} dist={(int)CursorDist})");
                    RequestPlayAction(lookClip);
                }
            }
            // Rescheduled on every due look, including the skipped and replaced cases, so an
            // unusable direction does not make the branch fire again on each tick.
            ScheduleLookAt();
        }

        // 离开分支：系统空闲达阈值 → 深睡 / 短暂小憩 / 强制一个动作。
        if (Phase == LoopPhase.Idle && Posture == Posture.Standing && string.IsNullOrEmpty(ActiveAnimation)
            && !_runner.IsRunning && now >= _neutralUntil && _actionQueue.Count == 0
            && (PetState == PetState.Idle || PetState == PetState.LookingAtCursor))
        {
            // The three thresholds are tried from longest to shortest: deep sleep has no
            // once-per-absence flag, while the short rest and the forced action fire at most once
            // until input re-arms them.
            var idleSec = SystemIdleSeconds;
            // The pace can stretch or shrink every away threshold; with AwaySleepAfterSec 600 and
            // AwayScale 0.5, deep sleep starts after 300 idle seconds.
            var paceAway = CurrentPace()?.AwayScale ?? 1.0;
            if (idleSec >= Config.Profile.AwaySleepAfterSec * paceAway && RestAvailable("sleep"))
            {
                Log.Info($"away {(int)idleSec}s -> auto deep sleep until activity (scale={paceAway:F2})");
                RequestRest("sleep", null, autonomous: true);
                return;
            }
            else if (idleSec >= Config.Profile.AwayRestAfterSec * paceAway && !_awayRestDone)
            {
                _awayRestDone = true;
                var restId = PickRestVariant() ?? "sleep";
                Log.Info($"away {(int)idleSec}s -> short rest {(int)Config.Profile.AwayRestHoldSec}s via {restId}");
                RequestRest(restId, Config.Profile.AwayRestHoldSec, autonomous: true);
                return;
            }
            else if (idleSec >= Config.Profile.AwayForceAfterSec * paceAway && !_awayForcedDone)
            {
                _awayForcedDone = true;
                if (PickNonLookAction() is { } other)
                {
                    Log.Info($"away {(int)idleSec}s -> force one action {other}");
                    RequestPlayAction(other);
                }
            }
        }

        // 自发动作 cadence 事件：默认节拍周期发起一个动作。
        if (Phase == LoopPhase.Idle && _nextIdleActionAt is { } t2 && now >= t2 && now >= _neutralUntil
            && _actionQueue.Count == 0 && string.IsNullOrEmpty(ActiveAnimation) && !_runner.IsRunning
            && (PetState == PetState.Idle || PetState == PetState.LookingAtCursor))
        {
            // Runs one weighted idle pick, then schedules the next one, whether or not the pick
            // started anything.
            RunIdleCadence();
            ScheduleIdleAction();
        }

        // Because of the early returns and the autonomy gate above, this timed wake is only
        // reached on ticks where none of the earlier branches started something.
        if (Posture == Posture.Sleeping && _napWakeAt is { } wakeAt && now >= wakeAt)
        {
            _napWakeAt = null;
            RequestWakeUp();
        }
    }

    /// <summary>
    /// Entry point for named actions, both user-initiated and autonomous. Some names are aliases
    /// for state changes, and names unknown to the sprite library are ignored.
    /// </summary>
    public void RequestPlayAction(string name, bool lockClick = false, bool userInitiated = false)
    {
        // Keys are compared in lower case, so "Wake" and "wake" behave the same.
        var key = name.ToLowerInvariant();

        // Aliases: "wake" only acts while sleeping, the sit/idle names snap back to idle standing,
        // and "emote" replays as "happy1" with the same flags.
        switch (key)
        {
            case "wake":
                if (Posture == Posture.Sleeping) { RequestWakeUp(); }
                return;
            case "sit":
            case "idle":
            case "stand_sit":
                ReturnToIdleStanding();
                return;
            case "emote":
                RequestPlayAction("happy1", lockClick, userInitiated);
                return;
        }

        // The check happens after the aliases, so aliases work even without a clip of their own.
        if (!SpriteLibrary.HasAction(key)) { return; }

        // 用户主动触发：打断持久态插队 Play；自发动作遵守队列。
        if (userInitiated)
        {
            HandleUserAction(key, lockClick);
            return;
        }

        // 自发动作：持久态 / Play 中占位不发。
        if (Posture == Posture.Working || Posture == Posture.Sleeping
            || Phase == LoopPhase.Persistent || IsPlaying) { return; }

        // Starts immediately only if CanStartAction allows it and the neutral gap has passed;
        // otherwise the action waits in the bounded queue for Tick.
        if (CanStartAction(lockClick) && DateTime.UtcNow >= _neutralUntil)
        {
            StartActionNow(key, lockClick);
        }
        else
        {
            EnqueueAction(key, lockClick);
        }
    }

    /// <summary>
    /// 用户点 Play 插队。退出序列中异步排队；若当前还在做动作，次要等当前收完立即跟上。
    /// </summary>
    private void HandleUserAction(string key, bool lockClick)
    {
        // During an exit sequence the action waits in the user slot. Tick runs it once the exit
        // finishes, and any deferred state request is dropped so it cannot run first.
        if (IsExiting)
        {
            _pendingUserAction = new QueuedAction(key, lockClick);
            _pending = null;
            Log.Info($"user action {key} deferred during exit transition");
            return;
        }

        // Starting an exit from a state animation also parks the action, so it plays right after
        // the exit sequence returns to idle.
        if (BeginExitForUserAction())
        {
            _pendingUserAction = new QueuedAction(key, lockClick);
            _pending = null;
            Log.Info($"user action {key} -> exit current activity first, then play");
            return;
        }

        // 当前动作中：等当前动作收完立即插队，不走队列。
        if (Phase == LoopPhase.Action && _runner.IsRunning)
        {
            // A running one-shot action is allowed to finish instead of being cut off, and the
            // user action then takes priority over the queue.
            _pendingUserAction = new QueuedAction(key, lockClick);
            _pending = null;
            Log.Info($"user action {key} queued, jump in right after current action");
            return;
        }

        // Nothing holds the pet at this point, so any single-clip or filler playback is cut off
        // and the action starts right away.
        _runner.Cancel();
        _singleClip = null;
        _pendingUserAction = null;
        Log.Info($"user action {key} plays now");
        StartActionNow(key, lockClick);
    }

    /// <summary>如果有状态动画则触发退出序列，并记录用户动作待接续。返回 true 表示已触发退出。</summary>
    private bool BeginExitForUserAction()
    {
        // The checks follow the same precedence as CurrentActivityState, so the outermost state
        // gets the exit. A plain Persistent phase with none of these flags is finished without an
        // exit animation.
        if (WallHidden) { RequestComeOut(); return true; }
        if (Posture == Posture.Sleeping) { RequestWakeUp(); return true; }
        if (FishSession) { RequestStopFish(); return true; }
        if (SystemActivityId != null) { RequestStopActivity(); return true; }
        if (Posture == Posture.Working) { RequestStopWork(); return true; }
        if (IsPlaying) { RequestStopPlay(); return true; }
        if (Phase == LoopPhase.Persistent) { FinishPersistentToIdle(); return true; }
        return false;
    }

    /// <summary>
    /// Example: with queue [a], enqueuing a is skipped, while with [a, b] a second a is accepted;
    /// once three entries are waiting, further names are dropped.
    /// </summary>
    private void EnqueueAction(string name, bool lockClick)
    {
        // 去重：队尾同名跳过
        if (_actionQueue.Count > 0 && _actionQueue[^1].Name == name) { return; }
        if (_actionQueue.Count >= MaxQueue)
        {
            Log.Info($"action queue full, drop {name}");
            return;
        }
        _actionQueue.Add(new QueuedAction(name, lockClick));
        Log.Info($"enqueue action {name} (queue size={_actionQueue.Count})");
    }

    /// <summary>
    /// Commits to an action: it checks the click lock, adds fatigue, enters the Action phase with
    /// ActiveAnimation set, then either leaves a sticky clip showing or plays it as a single clip.
    /// </summary>
    private void StartActionNow(string key, bool lockClick)
    {
        // A locked action is refused outright if another locked action still holds the lock, and
        // it is not queued.
        if (lockClick)
        {
            if (ClickLocked) { return; }
            ClickLocked = true;
        }

        // Each started action adds fatigue, which lengthens the following idle and look delays
        // through FatigueSlow.
        AddFatigue();
        // Runs before Phase changes, because RememberIdleIfNeeded only records the idle state
        // while the phase is still Idle.
        RememberIdleIfNeeded();
        Phase = LoopPhase.Action;
        _runningActionId = key;
        ActiveAnimation = key;
        if (!HasTask) { PetState = PetState.Emoting; }
        Notify();

        // A sticky clip stays as ActiveAnimation with Phase back at Idle. Because Tick's
        // autonomous branches require an empty ActiveAnimation, they stay paused until something
        // clears it.
        var meta = SpriteLibrary.Meta(key);
        if (meta.Sticky)
        {
            if (lockClick) { ClickLocked = false; }
            Phase = LoopPhase.Idle;
            return;
        }

        // Non-sticky clips play once; their completion releases the click lock and returns to
        // idle.
        PlaySingleClip(key, lockClick);
    }

    /// <summary>
    /// Set when a rest was started autonomously, so that user input wakes it; the two Done flags
    /// make the away rest and away forced action fire once per absence.
    /// </summary>
    private bool _autoSleeping;
    private bool _awayForcedDone;
    private bool _awayRestDone;

    /// <summary>
    /// Enters a rest sequence taken from the action config, with an optional timed wake. A rest
    /// that was not started autonomously waits behind a running action, while an autonomous one
    /// proceeds at once.
    /// </summary>
    public void RequestRest(string restId = "sleep", double? autoWakeAfter = null, bool autonomous = false)
    {
        if (Posture == Posture.Sleeping)
        {
            Log.Info("already resting, skip");
            return;
        }

        // User-initiated rests are deferred in the pending slot so they do not cut off an action;
        // Tick replays them with autonomous set to false.
        if (!autonomous && IsPlayingNormalAction)
        {
            _pending = new PendingState { Kind = PendingKind.Rest, Id = restId };
            Log.Info($"rest({restId}) queued, run after current action");
            return;
        }

        // Recorded before any early return, so the flag also reflects the most recent fallback
        // sleep.
        _autoSleeping = autonomous;
        var def = Config.Action(restId);
        // Without a configured sequence, only "sleep" has a fallback, using the built-in enter and
        // loop clips; any other rest id does nothing.
        if (def?.Sequence == null)
        {
            if (restId == "sleep") { FallbackSleep(autoWakeAfter); }
            return;
        }

        // Cancels any playing clip and releases the click lock so sleep fully takes over the
        // runner.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;

        RememberIdleIfNeeded();
        // The queue is cleared so queued actions cannot run once the pet wakes.
        _actionQueue.Clear();

        Posture = Posture.Sleeping;
        PetState = PetState.Sleeping;
        Phase = LoopPhase.Persistent;
        _persistentActionId = restId;
        _sleepStartedAt = DateTime.UtcNow;
        // The wake delay is floored at one second, so an autoWakeAfter of 0.3 wakes after 1
        // second, and null leaves the nap open-ended.
        _napWakeAt = autoWakeAfter is { } wakeAfter
            ? DateTime.UtcNow.AddSeconds(Math.Max(1, wakeAfter))
            : null;

        var steps = ResolveSteps(def);
        // An empty step list leaves the pet in the Sleeping posture and Persistent phase with
        // nothing playing, until a wake request arrives.
        if (steps.Count == 0) { return; }

        Log.Info($"enter rest sequence: {restId}");
        // If the sequence ends on its own, FinishPersistentToIdle returns to idle without playing
        // the exit sequence.
        _runner.Start(steps, v =>
        {
            ActiveAnimation = v;
            Notify();
        }, FinishPersistentToIdle);
    }

    /// <summary>
    /// Shorthand for the default "sleep" rest; it is not autonomous, so it waits behind a running
    /// action.
    /// </summary>
    public void RequestSleep(double? autoWakeAfter = null) => RequestRest("sleep", autoWakeAfter);

    /// <summary>
    /// Clears all sleep bookkeeping first, so neither the timed wake nor the input wake can fire a
    /// second time while the exit plays.
    /// </summary>
    public void RequestWakeUp()
    {
        if (Posture != Posture.Sleeping) { return; }

        _runner.Cancel();
        _napWakeAt = null;
        _sleepStartedAt = null;
        _autoSleeping = false;
        ClickLocked = false;

        // The exit sequence is looked up under the rest id that started the sleep, with "sleep" as
        // the default when none was recorded.
        var restId = _persistentActionId ?? "sleep";
        Log.Info($"wake from rest: {restId}");

        var def = Config.Action(restId);
        var exitSeq = def?.ExitSequence;
        // With no exit sequence the pet snaps straight to idle standing and the default idle
        // state.
        if (exitSeq == null || exitSeq.Count == 0)
        {
            IsExiting = false;
            Posture = Posture.Standing;
            IdleStateId = Config.Profile.DefaultIdle;
            ActiveAnimation = "";
            PetState = PetState.Idle;
            Phase = LoopPhase.Idle;
            _persistentActionId = null;
            Notify();
            return;
        }

        // IsExiting marks the exit while it plays, so user actions wait in the pending slot
        // instead of interrupting it.
        PetState = PetState.Emoting;
        Phase = LoopPhase.Action;
        IsExiting = true;
        var steps = SequenceStep.From(exitSeq);
        _runner.Start(steps, v =>
        {
            ActiveAnimation = v;
            Notify();
        }, () =>
        {
            // Posture and idle state are set before FinishActionReturnToIdle, which then applies
            // any remembered idle state on top.
            Posture = Posture.Standing;
            IdleStateId = Config.Profile.DefaultIdle;
            _persistentActionId = null;
            FinishActionReturnToIdle();
        });
    }

    /// <summary>
    /// Enters the Working posture with a busy variant. The request is ignored while already
    /// working, sleeping, fishing or playing, and deferred while a normal action runs.
    /// </summary>
    public void RequestWork(string variant = "write")
    {
        if (Posture == Posture.Working || Posture == Posture.Sleeping || FishSession || IsPlaying)
        {
            return;
        }

        if (IsPlayingNormalAction)
        {
            _pending = new PendingState { Kind = PendingKind.Work, Id = variant };
            Log.Info($"work({variant}) queued, run after current action");
            return;
        }

        var v = variant;
        // An unusable variant falls back to the first configured busy variant, or to the built-in
        // list; if that is unusable too, the request is dropped.
        if (!WorkVariantUsable(v))
        {
            // 变体不可用：退回第一个忙碌变体（缺省为 write）。
            v = (Config.Profile.BusyVariants ?? new List<string> { "write", "phone" }).FirstOrDefault() ?? "write";
            if (!WorkVariantUsable(v)) { return; }
        }
        // Any current clip is cut off and the click lock released before the work posture takes
        // over the runner.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        RememberIdleIfNeeded();

        Posture = Posture.Working;
        BusyVariant = v;
        Phase = LoopPhase.Persistent;
        _persistentActionId = "work";
        if (!HasTask) { PetState = PetState.Emoting; }

        // A configured step list for the variant is used when present; otherwise FallbackWork
        // plays the variant's enter and loop clips directly.
        var def = Config.Action("work");
        if (def?.Variants == null || !def.Variants.TryGetValue(v, out var stepStrings))
        {
            FallbackWork(v);
            return;
        }

        // The variant's step strings are parsed into runner steps.
        var steps = SequenceStep.Parse(stepStrings);

        Log.Info($"enter work sequence variant={v}");
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, FinishPersistentToIdle);
    }

    /// <summary>
    /// Plays the busy variant's done clip and then returns to standing; without that clip the pet
    /// snaps back at once.
    /// </summary>
    public void RequestStopWork()
    {
        // 钓鱼中：按退出钓鱼处理。
        if (FishSession) { RequestStopFish(); return; }

        if (Posture != Posture.Working) { return; }

        _runner.Cancel();
        ClickLocked = false;

        // For BusyVariant "phone" the exit clip is "phonedone".
        var doneClip = BusyVariant + "done";
        if (!SpriteLibrary.HasAction(doneClip))
        {
            // 退出动画缺失：直接归站立闲置（干净降级）。
            IsExiting = false;
            Posture = Posture.Standing;
            IdleStateId = Config.Profile.DefaultIdle;
            ActiveAnimation = "";
            _persistentActionId = null;
            Phase = LoopPhase.Idle;
            // With a task the pet shows Busy after leaving the work posture.
            PetState = HasTask ? PetState.Busy : PetState.Idle;
            Notify();
            return;
        }

        // With a task active, PetState keeps its task state during the exit, and both exit paths
        // end in Busy rather than Idle.
        if (!HasTask) { PetState = PetState.Emoting; }
        Phase = LoopPhase.Action;
        IsExiting = true;

        // A single one-shot step for the exit clip; its completion restores standing and the
        // default idle state.
        _runner.Start(new List<SequenceStep>
        {
            new(doneClip, false, 0, 0, 0)
        }, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            IsExiting = false;
            Posture = Posture.Standing;
            IdleStateId = Config.Profile.DefaultIdle;
            _persistentActionId = null;
            ActiveAnimation = "";
            Phase = LoopPhase.Idle;
            PetState = HasTask ? PetState.Busy : PetState.Idle;
            Notify();
        });
    }

    /// <summary>
    /// Starts a fishing session: several randomly chosen fish variants play back to back in the
    /// Working posture with BusyVariant "fish".
    /// </summary>
    public void RequestFish()
    {
        if (FishSession || IsPlaying || Posture == Posture.Working || Posture == Posture.Sleeping) { return; }

        if (IsPlayingNormalAction)
        {
            _pending = new PendingState { Kind = PendingKind.Fish };
            Log.Info("fish queued, run after current action");
            return;
        }

        // 钓鱼：随机挑 FishN 种鱼轮流播。
        var variants = PickFishSession();
        // No variant has all three of its clips, so nothing changes.
        if (variants.Count == 0) { Log.Info("no usable fish variant, skip"); return; }

        // Clears the runner, click lock and action queue, then records the idle state while the
        // phase is still Idle.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        _actionQueue.Clear();
        RememberIdleIfNeeded();

        // _fishCurrentVariant starts at the first fish and is updated from each clip name, so a
        // stop can play the right done clip.
        FishSession = true;
        _fishCurrentVariant = variants[0];
        Posture = Posture.Working;
        BusyVariant = "fish";
        Phase = LoopPhase.Persistent;
        _persistentActionId = "fish";
        if (!HasTask) { PetState = PetState.Emoting; }

        // Every fish adds three steps, enter, loop and done, and only the loop step receives a
        // hold time.
        var steps = new List<SequenceStep>();
        foreach (var v in variants)
        {
            var fixedLen = SpriteLibrary.Duration(v + "enter") + SpriteLibrary.Duration(v + "done");
            // Example: FishPerActionSec 20 with a 3-second enter and a 2-second done gives a
            // 15-second hold; if enter plus done reached 19 seconds, the hold would still be the
            // 2-second minimum.
            var hold = Math.Max(2, Config.Profile.FishPerActionSec - fixedLen);
            steps.Add(new SequenceStep(v + "enter", false, 0, 0, 0));
            steps.Add(new SequenceStep(v + "loop", false, 0, 0, hold));
            steps.Add(new SequenceStep(v + "done", false, 0, 0, 0));
        }

        Log.Info($"enter fish session ({variants.Count} fish): {string.Join(",", variants)}");
        // Each clip change updates the current fish variant before listeners are notified.
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            // 当前 clip "fishBenthosenter" -> 变种 "fishBenthos"
            if (FishVariantOf(value) is { } cur) { _fishCurrentVariant = cur; }
            Log.Info($"fish clip -> {value}");
            Notify();
        }, () =>
        {
            // A naturally finished session clears the fishing flags and returns to idle through
            // the persistent finish path.
            Log.Info("fish session finished, return to idle");
            FishSession = false;
            _fishCurrentVariant = null;
            FinishPersistentToIdle();
        });
    }

    /// <summary>
    /// Stops fishing early by playing the done clip of the fish currently on screen; FishSession is
    /// cleared first, so the state reads as not fishing during the exit.
    /// </summary>
    public void RequestStopFish()
    {
        if (!FishSession) { return; }

        _runner.Cancel();
        ClickLocked = false;
        FishSession = false;

        // 收绳用"当前这条"的配置 clip;缺失就直接归位(干净降级)。
        var doneClip = _fishCurrentVariant != null ? _fishCurrentVariant + "done" : "";
        _fishCurrentVariant = null;
        if (string.IsNullOrEmpty(doneClip) || !SpriteLibrary.HasAction(doneClip))
        {
            IsExiting = false;
            _persistentActionId = null;
            FinishActionReturnToIdle();
            return;
        }

        Log.Info($"stop fish session (user) -> {doneClip}");
        if (!HasTask) { PetState = PetState.Emoting; }
        Phase = LoopPhase.Action;
        // Entering the Action phase with IsExiting set makes user actions wait for this exit.
        IsExiting = true;

        _runner.Start(new List<SequenceStep>
        {
            new(doneClip, false, 0, 0, 0)
        }, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            IsExiting = false;
            _persistentActionId = null;
            FinishActionReturnToIdle();
        });
    }

    /// <summary>
    /// The usable pool is shuffled and cut to FishN; with FishN 3 and two usable variants, both
    /// play in random order.
    /// </summary>
    private List<string> PickFishSession()
    {
        var pool = Config.Profile.FishVariantList.Where(FishUsable).ToList();
        if (pool.Count == 0) { return new(); }
        var n = Math.Min(Config.Profile.FishN, pool.Count);
        return pool.OrderBy(_ => Rng.Next()).Take(n).ToList();
    }

    /// <summary>
    /// A fish variant counts only when its enter, loop and done clips all exist.
    /// </summary>
    private bool FishUsable(string v)
    {
        return SpriteLibrary.HasAction(v + "enter") && SpriteLibrary.HasAction(v + "loop") && SpriteLibrary.HasAction(v + "done");
    }

    /// <summary>
    /// Returns the prefix before whichever suffix matches first, trying enter, then loop, then
    /// done; clips that do not start with "fish", or that have none of these suffixes, give null.
    /// </summary>
    private static string? FishVariantOf(string clip)
    {
        if (!clip.StartsWith("fish")) { return null; }
        foreach (var suffix in new[] { "enter", "loop", "done" })
        {
            if (clip.EndsWith(suffix)) { return clip[..^suffix.Length]; }
        }
        return null;
    }

    /// <summary>
    /// A variant is usable if its enter and loop clips exist, or if every configured step spec
    /// names an existing clip once a trailing "*" is removed, so "writeloop*" checks "writeloop".
    /// </summary>
    private bool WorkVariantUsable(string v)
    {
        if (SpriteLibrary.HasAction(v + "enter") && SpriteLibrary.HasAction(v + "loop")) { return true; }
        var def = Config.Action("work");
        if (def?.Variants == null || !def.Variants.TryGetValue(v, out var specs) || specs.Count == 0) { return false; }
        return specs.All(spec => SpriteLibrary.HasAction(spec.EndsWith("*") ? spec[..^1] : spec));
    }

    /// <summary>
    /// Plays a system-driven activity as a variant's enter, loop and done clips. It is skipped in
    /// any other state and blocked entirely while the pet is hidden at a wall.
    /// </summary>
    public void RequestActivitySession(string id, string variant, double holdSeconds, bool persistent = false)
    {
        if (SystemActivityId != null || FishSession || IsPlaying || Posture == Posture.Working
            || Posture == Posture.Sleeping || WallHidden) { return; }

        // While an action plays, only persistent activities are deferred; timed ones are dropped,
        // not queued.
        if (IsPlayingNormalAction)
        {
            if (persistent)
            {
                _pending = new PendingState { Kind = PendingKind.Activity, Id = id, Variant = variant, Hold = holdSeconds, Persistent = persistent };
                Log.Info($"system activity {id} queued, run after current action");
            }
            return;
        }

        var enterClip = variant + "enter";
        var loopClip = variant + "loop";
        var doneClip = variant + "done";
        // All three clips must exist, even in persistent mode, which never queues the done clip at
        // start.
        if (!SpriteLibrary.HasAction(enterClip) || !SpriteLibrary.HasAction(loopClip) || !SpriteLibrary.HasAction(doneClip))
        {
            Log.Info($"system activity {id}/{variant} assets missing, skip");
            return;
        }

        // The activity takes over fully: the queue and any pending request are cleared so neither
        // runs after it.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        _actionQueue.Clear();
        _pending = null;
        RememberIdleIfNeeded();

        SystemActivityId = id;
        _systemActivityVariant = variant;
        // The Standing posture lets the autonomy checks tell an activity apart from work or sleep,
        // with SystemActivityId as the flag.
        Posture = Posture.Standing;
        Phase = LoopPhase.Persistent;
        _persistentActionId = "activity";
        if (!HasTask) { PetState = PetState.Emoting; }

        List<SequenceStep> steps;
        // Persistent mode queues only enter and loop, passing true to the loop step where the
        // timed form passes a hold; it ends through RequestStopActivity.
        if (persistent)
        {
            steps = new List<SequenceStep>
            {
                new(enterClip, false, 0, 0, 0),
                new(loopClip, true, 0, 0, 0)
            };
            Log.Info($"enter system activity {id} variant={variant} persistent (hold until stop)");
        }
        else
        {
            // Example: holdSeconds 30 with a 4-second enter and a 3-second done gives a 23-second
            // loop hold, and the hold never drops below 2 seconds.
            var fixedLen = SpriteLibrary.Duration(enterClip) + SpriteLibrary.Duration(doneClip);
            var hold = Math.Max(2, holdSeconds - fixedLen);
            steps = new List<SequenceStep>
            {
                new(enterClip, false, 0, 0, 0),
                new(loopClip, false, 0, 0, hold),
                new(doneClip, false, 0, 0, 0)
            };
            Log.Info($"enter system activity {id} variant={variant} hold={hold:F1}s");
        }

        // Natural completion clears the activity id and variant and goes back through the
        // persistent finish path.
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            Log.Info($"system activity {id} finished, return to idle");
            SystemActivityId = null;
            _systemActivityVariant = null;
            FinishPersistentToIdle();
        });
        // Listeners are notified once more after Start, so they see the new SystemActivityId even
        // if no clip has reported yet.
        Notify();
    }

    /// <summary>
    /// Ends the activity early by playing its variant's done clip; the id is cleared first, so
    /// CurrentActivityState stops reporting Activity during the exit.
    /// </summary>
    public void RequestStopActivity()
    {
        if (SystemActivityId == null) { return; }

        _runner.Cancel();
        ClickLocked = false;
        // The variant is read before it is cleared, because the done clip name is built from it.
        var variant = _systemActivityVariant;
        SystemActivityId = null;
        _systemActivityVariant = null;

        var doneClip = variant != null ? variant + "done" : "";
        if (string.IsNullOrEmpty(doneClip) || !SpriteLibrary.HasAction(doneClip))
        {
            IsExiting = false;
            _persistentActionId = null;
            FinishActionReturnToIdle();
            return;
        }

        Log.Info($"stop system activity (user) -> {doneClip}");
        if (!HasTask) { PetState = PetState.Emoting; }
        Phase = LoopPhase.Action;
        IsExiting = true;

        _runner.Start(new List<SequenceStep>
        {
            new(doneClip, false, 0, 0, 0)
        }, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            IsExiting = false;
            _persistentActionId = null;
            FinishActionReturnToIdle();
        });
    }

    /// <summary>工作间隙小动作：原地随机玩几个动作。不占状态/退出动画。</summary>
    public void PlayBreakActions(int count)
    {
        // Ignored in any state or persistent phase, so break actions only ever start from a plain
        // standing pet.
        if (count <= 0 || Phase == LoopPhase.Persistent || IsPlaying || FishSession
            || Posture == Posture.Working || Posture == Posture.Sleeping || WallHidden
            || SystemActivityId != null)
        {
            return;
        }
        // Picks up to count distinct random clips from the play list, using only clips that exist.
        var pool = Config.Profile.PlayActionList
            .Where(SpriteLibrary.HasAction).ToList();
        if (pool.Count == 0) { return; }
        var picked = pool.OrderBy(_ => Rng.Next()).Take(Math.Max(1, count)).ToList();
        // Each clip goes through the autonomous path, so the first may start at once and the rest
        // wait in the queue, which holds at most three.
        foreach (var clip in picked) { RequestPlayAction(clip); }
        Log.Info($"work break: play {picked.Count} action(s) [{string.Join(",", picked)}] before resume");
    }

    /// <summary>
    /// Starts a play session of PlayN random, distinct actions played back to back, with PlayGapSec
    /// passed on each step.
    /// </summary>
    public void RequestPlay()
    {
        if (IsPlaying || FishSession || Posture == Posture.Working || Posture == Posture.Sleeping) { return; }

        if (IsPlayingNormalAction)
        {
            _pending = new PendingState { Kind = PendingKind.Play };
            Log.Info("play queued, run after current action");
            return;
        }

        // 挑本轮要做的 PlayN 个（随机，尽量不同）动作串行。
        var actions = PickPlayActions();
        if (actions.Count == 0)
        {
            Log.Info("play session has no usable actions, skip");
            return;
        }

        // The session takes over the runner and clears the queue, so queued actions do not resume
        // afterwards.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        _actionQueue.Clear();
        RememberIdleIfNeeded();

        // The session uses the Action phase rather than Persistent, with IsPlaying as the state
        // flag that BeginExitForUserAction and the autonomy checks look at.
        IsPlaying = true;
        Phase = LoopPhase.Action;
        Posture = Posture.Standing;
        if (!HasTask) { PetState = PetState.Emoting; }

        // 动作间隙留出"思考时间"。
        var steps = actions
            .Select(p => new SequenceStep(p, false, 0, Config.Profile.PlayGapSec, 0))
            .ToList();

        // When all steps finish, IsPlaying is cleared and the pet returns to its remembered idle
        // state.
        Log.Info($"enter play session ({actions.Count} actions): {string.Join(",", actions)}");
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            Log.Info("play session finished, return to idle");
            IsPlaying = false;
            FinishActionReturnToIdle();
        });
    }

    /// <summary>
    /// A play session has no exit clip, so stopping returns to idle at once.
    /// </summary>
    public void RequestStopPlay()
    {
        if (!IsPlaying) { return; }

        Log.Info("stop play session (user)");
        _runner.Cancel();
        IsPlaying = false;
        FinishActionReturnToIdle();
    }

    /// <summary>
    /// Hides the pet at a wall side. It wipes every other activity, pending request and timer
    /// first, because the peek pose replaces whatever was on screen.
    /// </summary>
    public void RequestHide(WallSide side, bool walk)
    {
        if (WallHidden) { return; }

        // Unlike the other state requests, this one overrides sleep, fish, play and activities
        // instead of being refused by them.
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        _actionQueue.Clear();
        _pending = null;
        _napWakeAt = null;
        _autoSleeping = false;
        FishSession = false;
        _fishCurrentVariant = null;
        IsPlaying = false;
        IsExiting = false;
        SystemActivityId = null;
        _systemActivityVariant = null;

        RememberIdleIfNeeded();

        WallHidden = true;
        _wallSide = side;
        // Only the right-side clips are used; Mirrored is true only for WallSide.Left.
        Mirrored = side == WallSide.Left;
        Posture = Posture.Standing;
        Phase = LoopPhase.Persistent;
        _persistentActionId = "peek";
        PetState = PetState.Emoting;

        // The optional walk-out clip plays before the peek clip.
        var steps = new List<SequenceStep>();
        if (walk)
        {
            steps.Add(new SequenceStep("walkoutright", false, 0, 0, 0));
        }
        // The peek step is passed true, the same flag the persistent activity loop uses, and it
        // ends through RequestComeOut.
        steps.Add(new SequenceStep("peekright", true, 0, 0, 0));

        Log.Info($"enter wall-hide (side={side.Raw()} walk={walk} mirror={Mirrored})");
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, FinishPersistentToIdle);
        Notify();
    }

    /// <summary>
    /// Plays "peekout" and then returns to idle; Mirrored stays set until that clip finishes, so
    /// the exit keeps the same side.
    /// </summary>
    public void RequestComeOut()
    {
        if (!WallHidden) { return; }

        _runner.Cancel();
        ClickLocked = false;
        WallHidden = false;
        _persistentActionId = null;
        // WallHidden is cleared first, and IsExiting in the Action phase makes user actions wait
        // for the come-out to finish.
        Phase = LoopPhase.Action;
        IsExiting = true;
        PetState = PetState.Emoting;

        Log.Info($"come out from wall (mirror={Mirrored})");
        _runner.Start(new List<SequenceStep>
        {
            new("peekout", false, 0, 0, 0)
        }, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () =>
        {
            // The mirror flag is reset only after the come-out clip ends, just before returning to
            // idle.
            IsExiting = false;
            Mirrored = false;
            FinishActionReturnToIdle();
        });
        Notify();
    }

    /// <summary>
    /// Plays the launch clip once as a single clip; when it ends, FinishSingleAction returns the
    /// pet to idle.
    /// </summary>
    public void PlayIntro()
    {
        if (!SpriteLibrary.HasAction("portalin")) { return; }

        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        Phase = LoopPhase.Action;
        Posture = Posture.Standing;
        PetState = PetState.Emoting;

        Log.Info("play portal intro on launch");
        PlaySingleClip("portalin", false);
        Notify();
    }

    /// <summary>退出前播放告别动画。</summary>
    public void PlayFarewell()
    {
        // Skipped entirely if the farewell clip is missing. Otherwise CancelAll wipes every state
        // first and IsExiting is set, so user actions are parked instead of played.
        if (!SpriteLibrary.HasAction("portalout")) { return; }
        CancelAll();
        IsExiting = true;
        Posture = Posture.Standing;
        Phase = LoopPhase.Action;
        PetState = PetState.Emoting;
        ActiveAnimation = "portalout";

        Log.Info("play portal farewell before quit");
        // The completion callback only notifies listeners; no phase or state is reset after the
        // farewell.
        _runner.StartSingle("portalout", c => { ActiveAnimation = c; Notify(); }, () => Notify());
        Notify();
    }

    /// <summary>
    /// The pool is shuffled and cut to PlayN, so with PlayN 3 and five usable clips the session
    /// plays three distinct ones.
    /// </summary>
    private List<string> PickPlayActions()
    {
        var pool = Config.Profile.PlayActionList.Where(SpriteLibrary.HasAction).ToList();
        if (pool.Count == 0) { return new(); }
        var n = Math.Min(Config.Profile.PlayN, pool.Count);
        return pool.OrderBy(_ => Rng.Next()).Take(n).ToList();
    }

    /// <summary>
    /// Plays the configured lie-rest sequence, then ApplyHold applies its hold clip, idle state and
    /// posture; without a config entry, the built-in lie and rest clips are used.
    /// </summary>
    public void RequestLieRest()
    {
        var def = Config.Action("lierest");
        // The fallback runs before the CanStartAction check, so it is not subject to that check.
        if (def == null) { FallbackLieRest(); return; }
        if (!CanStartAction(lockClick: false)) { return; }

        _runner.Cancel();
        ClickLocked = false;
        RememberIdleIfNeeded();
        Phase = LoopPhase.Action;
        if (!HasTask) { PetState = PetState.Emoting; }

        // An empty step list from ResolveSteps is passed to the runner unchanged.
        var steps = ResolveSteps(def);
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () => ApplyHold(def));
    }

    /// <summary>
    /// Switches from standing to sitting through the configured sequence, and ApplyHold sets the
    /// sitting idle state when it ends.
    /// </summary>
    public void RequestSwapToSit()
    {
        if (Posture != Posture.Standing)
        {
            Log.Info("posture already sitting, skip swap to sit");
            return;
        }
        var def = Config.Action("swaptosit");
        if (def == null) { FallbackSwapToSit(); return; }

        _runner.Cancel();
        ClickLocked = false;
        RememberIdleIfNeeded();
        Posture = Posture.Sitting;
        Phase = LoopPhase.Action;
        if (!HasTask) { PetState = PetState.Emoting; }

        var steps = ResolveSteps(def);
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, () => ApplyHold(def));
    }

    /// <summary>
    /// Switches from sitting to standing; Posture is set before the clip plays, and completion
    /// returns to idle.
    /// </summary>
    public void RequestSwapToStand()
    {
        if (Posture != Posture.Sitting)
        {
            Log.Info("posture already standing, skip swap to stand");
            return;
        }
        var def = Config.Action("swaptostand");
        if (def == null) { FallbackSwapToStand(); return; }

        _runner.Cancel();
        ClickLocked = false;
        Phase = LoopPhase.Action;
        Posture = Posture.Standing;
        if (!HasTask) { PetState = PetState.Emoting; }

        var steps = ResolveSteps(def);
        _runner.Start(steps, value =>
        {
            ActiveAnimation = value;
            Notify();
        }, FinishActionReturnToIdle);
    }

    /// <summary>
    /// A click only affects a sleeping pet, which it wakes through the normal exit sequence.
    /// </summary>
    public void OnClick()
    {
        if (Posture == Posture.Sleeping)
        {
            RequestWakeUp();
        }
    }

    /// <summary>
    /// Releases the click lock taken by a locked action, then returns to idle.
    /// </summary>
    public void FinishSingleAction(bool lockClick)
    {
        if (lockClick) { ClickLocked = false; }
        FinishActionReturnToIdle();
    }

    /// <summary>
    /// Hard reset with no exit animations: it stops the runner, clears every session flag, the
    /// pending slots and the queue, and leaves posture and idle state untouched.
    /// </summary>
    public void CancelAll()
    {
        _runner.Cancel();
        _singleClip = null;
        ClickLocked = false;
        ActiveAnimation = "";
        Phase = LoopPhase.Idle;
        _persistentActionId = null;
        _runningActionId = null;
        IsPlaying = false;
        FishSession = false;
        _fishCurrentVariant = null;
        SystemActivityId = null;
        _systemActivityVariant = null;
        _pending = null;
        _pendingUserAction = null;
        IsExiting = false;
        _autoSleeping = false;
        WallHidden = false;
        Mirrored = false;
        _actionQueue.Clear();
    }

    // ── 私有 ──

    private bool CanAutonomize => Mode != BehaviorMode.DoNotDisturb && !HasTask && !HasBubble;

    /// <summary>
    /// A non-locked request can start while the lock is held; only locked requests are refused by
    /// it. A sticky action left in the Idle phase does not block a new start.
    /// </summary>
    private bool CanStartAction(bool lockClick)
    {
        if (lockClick && ClickLocked) { return false; }
        if (Phase == LoopPhase.Action && _runner.IsRunning) { return false; }
        if (Phase == LoopPhase.Persistent) { return false; }
        if (Posture == Posture.Working || Posture == Posture.Sleeping) { return false; }
        return true;
    }

    /// <summary>
    /// Performs one cadence pick: idle-loop fillers play in place without entering the Action
    /// phase, and any other pick goes through RequestPlayAction.
    /// </summary>
    private void RunIdleCadence()
    {
        if (Posture != Posture.Standing) { return; }
        if (PetState != PetState.Idle && PetState != PetState.LookingAtCursor) { return; }

        var activity = PickIdleActivity();
        if (activity == null) { return; }

        if (Config.Profile.IdleLoopList.Contains(activity))
        {
            Log.Info($"idle filler plays {activity}");
            PlayIdleFiller(activity);
        }
        else
        {
            var dur = SpriteLibrary.Duration(activity);
            Log.Info($"[idle] {IdleAnimation} -> [action] {activity} dur={dur:F1}s");
            RequestPlayAction(activity);
        }
    }

    // ── 自动小憩 ──

    private string? PickRestVariant()
    {
        // Uses the configured rest variants, or just "sleep" when none are set, keeping only those
        // RestAvailable accepts, and picks one uniformly.
        var pool = (Config.Profile.RestVariants ?? new List<string> { "sleep" })
            .Where(RestAvailable).ToList();
        return pool.Count > 0 ? pool[Rng.Next(pool.Count)] : null;
    }

    /// <summary>抽一个该拍做的非看光标动作（池里的真动作或 RandomClick）；同方向防抖会用到。</summary>
    private string? PickNonLookAction()
    {
        // Idle-loop fillers are excluded, so the result changes the pet's state; if the autonomy
        // pool is empty, a random click clip is used.
        var fillers = new HashSet<string>(Config.Profile.IdleLoopList);
        var pool = AutonomyPool().Select(d => d.Clip ?? d.Id).Where(c => !fillers.Contains(c)).ToList();
        if (pool.Count > 0) { return pool[Rng.Next(pool.Count)]; }
        return SpriteLibrary.RandomClick.Count > 0
            ? SpriteLibrary.RandomClick[Rng.Next(SpriteLibrary.RandomClick.Count)] : null;
    }

    /// <summary>
    /// A configured sequence is available when its first clip exists; without one, only "sleep"
    /// counts, and only when "sleepenter" exists.
    /// </summary>
    private bool RestAvailable(string restId)
    {
        var def = Config.Action(restId);
        var seq = def?.Sequence;
        if (seq == null || seq.Count == 0) { return restId == "sleep" && SpriteLibrary.HasAction("sleepenter"); }
        return SpriteLibrary.HasAction(seq[0].Clip);
    }

    // ── 自发动作池 ──

    private List<ActionDef> AutonomyPool()
    {
        // Keeps autonomous or untriggered definitions whose clip exists and whose required posture
        // and idle state, when set, match the current ones.
        return Config.Actions.Where(def =>
        {
            if (def.Trigger != null && def.Trigger != "autonomy") { return false; }
            if (def.LoopType != "action" && def.Clip == null) { return false; }
            if (!SpriteLibrary.HasAction(def.Clip ?? def.Id)) { return false; }
            if (def.RequiresPosture != null && def.RequiresPosture != Posture.Raw()) { return false; }
            if (def.RequiresIdle != null && def.RequiresIdle != IdleStateId) { return false; }
            return true;
        }).ToList();
    }

    /// <summary>
    /// Builds a weighted list: each available idle-loop clip gets IdleLoopW, and each pool action
    /// gets its weight times LongW or MediumW depending on whether its duration exceeds
    /// LongThresholdSec.
    /// </summary>
    private string? PickIdleActivity()
    {
        var wPairs = new List<(string Clip, double Weight)>();
        double total = 0;

        // All idle-loop clips share the same IdleLoopW, so a weight of zero or less removes every
        // filler.
        foreach (var clip in Config.Profile.IdleLoopList.Where(SpriteLibrary.HasAction))
        {
            var w = Config.Profile.IdleLoopW;
            if (w <= 0) { continue; }
            wPairs.Add((clip, w));
            total += w;
        }

        // Example: an action with weight 2 and a 6-second clip, against a 4-second threshold and
        // LongW 0.5, contributes 1.
        var threshold = Config.Profile.LongThresholdSec;
        foreach (var def in AutonomyPool())
        {
            var clip = def.Clip ?? def.Id;
            var w = def.Weight ?? 1.0;
            var dur = SpriteLibrary.Duration(clip);
            w *= dur > threshold ? Config.Profile.LongW : Config.Profile.MediumW;
            if (w <= 0) { continue; }
            wPairs.Add((clip, w));
            total += w;
        }

        // When every weight is zero, the first idle-loop clip is returned even if it is missing
        // from the sprite library, then a random click clip, then null.
        if (total <= 0)
        {
            var fallback = Config.Profile.IdleLoopList.FirstOrDefault();
            if (fallback == null)
            {
                if (SpriteLibrary.RandomClick.Count == 0) { return null; }
                fallback = SpriteLibrary.RandomClick[Rng.Next(SpriteLibrary.RandomClick.Count)];
            }
            return fallback;
        }

        // Roulette pick: with weights 2, 2 and 1 (total 5) and a target of 3.1, subtracting gives
        // 1.1, then -0.9, so the second clip is chosen.
        var target = Rng.NextDouble() * total;
        foreach (var (clip, w) in wPairs)
        {
            target -= w;
            if (target <= 0) { return clip; }
        }
        // Reached only if rounding leaves the target slightly above zero after the last entry; the
        // last clip is then returned.
        return wPairs.Count > 0 ? wPairs[^1].Clip : null;
    }

    /// <summary>
    /// 根据光标相对猫的位置，取对应方向的看光标动作；距离过近时返回 null（保持原状）。
    /// </summary>
    private string? LookActionForCursor()
    {
        // Below 40 units of distance no look plays, since the direction is too unstable that
        // close.
        if (CursorDist < 40) { return null; }
        // Positive CursorDY maps to up clips. For example, DX 10 and DY 10 give 45 degrees and
        // "lookupright", while DX -10 and DY 0 give 180 degrees, which falls through to
        // "lookleft".
        var angle = Math.Atan2(CursorDY, CursorDX) * 180 / Math.PI;
        var clip = angle switch
        {
            >= -22.5 and < 22.5 => "lookright",
            >= 22.5 and < 67.5 => "lookupright",
            >= 67.5 and < 112.5 => "lookup",
            >= 112.5 and < 157.5 => "lookupleft",
            >= -67.5 and < -22.5 => "lookdownright",
            >= -112.5 and < -67.5 => "lookdown",
            >= -157.5 and < -112.5 => "lookdownleft",
            _ => "lookleft",
        };
        return SpriteLibrary.HasAction(clip) ? clip : null;
    }

    /// <summary>
    /// 按光标方位取一个反应动画，多变体随机；过近时按 up 方向。
    /// 方向动画缺失时用任意可用的反应动画，都没有则返回 null。
    /// </summary>
    private string? ReactActionForCursor()
    {
        // Under 12 units the direction is forced to "up"; otherwise the same eight 45-degree
        // sectors as the look mapping pick a direction name.
        var dir = CursorDist < 12 ? "up"
            : (Math.Atan2(CursorDY, CursorDX) * 180 / Math.PI) switch
            {
                >= -22.5 and < 22.5 => "right",
                >= 22.5 and < 67.5 => "upright",
                >= 67.5 and < 112.5 => "up",
                >= 112.5 and < 157.5 => "upleft",
                >= -67.5 and < -22.5 => "downright",
                >= -112.5 and < -67.5 => "down",
                >= -157.5 and < -112.5 => "downleft",
                _ => "left",
            };
        if (PickReactVariant(dir) is { } clip) { return clip; }

        // 方向动画缺失：用任意可用的反应动画兜底
        var all = ReactDirVariants.Values.SelectMany(v => v).Where(SpriteLibrary.HasAction).ToList();
        return all.Count > 0 ? all[Rng.Next(all.Count)] : null;
    }

    /// <summary>
    /// Returns null for an unknown direction or when none of its clips exist, letting the caller
    /// fall back to any reaction clip.
    /// </summary>
    internal static string? PickReactVariant(string dir)
    {
        if (!ReactDirVariants.TryGetValue(dir, out var variants)) { return null; }
        var usable = variants.Where(SpriteLibrary.HasAction).ToList();
        return usable.Count > 0 ? usable[Rng.Next(usable.Count)] : null;
    }

    // ── 状态辅助 ──

    public string IdleAnimation => Config.IdleState(IdleStateId)?.Action ?? SpriteLibrary.DefaultIdle;

    /// <summary>
    /// Only records while Idle, so a request started from inside another action keeps the idle
    /// state from before the first one.
    /// </summary>
    private void RememberIdleIfNeeded()
    {
        if (Phase == LoopPhase.Idle) { _rememberedIdleStateId = IdleStateId; }
    }

    /// <summary>
    /// Common end of actions and sessions: clears the action state, restores the remembered idle
    /// state and its posture, then starts the neutral gap and the next idle timer.
    /// </summary>
    private void FinishActionReturnToIdle()
    {
        IsExiting = false;
        _runningActionId = null;
        Phase = LoopPhase.Idle;
        ActiveAnimation = "";

        // 优先记忆的状态：让 Play 完返回到动画前的原状态
        if (_rememberedIdleStateId is { } remembered)
        {
            // The posture comes from the remembered state's config, so an action started while
            // sitting returns to sitting; without that config entry, the posture is left as it is.
            IdleStateId = remembered;
            if (Config.IdleState(remembered) is { } rem) { Posture = rem.Posture.ToPosture(); }
            _rememberedIdleStateId = null;
        }
        else
        {
            Posture = Posture.Standing;
            IdleStateId = Config.Profile.DefaultIdle;
        }
        // LookingAtCursor is kept as it is; any other state becomes Idle, unless a task or bubble
        // owns PetState.
        if (!HasTask && !HasBubble)
        {
            PetState = PetState == PetState.LookingAtCursor ? PetState.LookingAtCursor : PetState.Idle;
        }

        // The neutral gap keeps queue, reaction, look and cadence branches quiet for NeutralGap
        // seconds after each finish.
        _neutralUntil = DateTime.UtcNow.AddSeconds(NeutralGap);
        ScheduleIdleAction();
        Notify();
    }

    private void FinishPersistentToIdle()
    {
        _persistentActionId = null;
        _sleepStartedAt = null;
        FinishActionReturnToIdle();
    }

    /// <summary>
    /// Completion of lie-rest and sit swaps: a hold clip stays as ActiveAnimation with the Idle
    /// phase, and the optional hold idle state and posture replace the current ones.
    /// </summary>
    private void ApplyHold(ActionDef def)
    {
        _runningActionId = null;
        if (def.HoldAction is { } holdAction)
        {
            ActiveAnimation = holdAction;
            Phase = LoopPhase.Idle;
        }
        else
        {
            ActiveAnimation = "";
            Phase = LoopPhase.Idle;
        }

        if (def.HoldIdle is { } holdIdle) { IdleStateId = holdIdle; }
        if (def.HoldPosture is { } holdPosture) { Posture = holdPosture.ToPosture(); }

        if (!HasTask && !HasBubble) { PetState = PetState.Idle; }

        _neutralUntil = DateTime.UtcNow.AddSeconds(NeutralGap);
        ScheduleIdleAction();
        Notify();
    }

    /// <summary>
    /// Immediate return to plain standing with no exit clip; it is used by the sit and idle
    /// aliases.
    /// </summary>
    private void ReturnToIdleStanding()
    {
        _runner.Cancel();
        ClickLocked = false;
        Phase = LoopPhase.Idle;
        Posture = Posture.Standing;
        IdleStateId = Config.Profile.DefaultIdle;
        ActiveAnimation = "";
        _persistentActionId = null;
        if (!HasTask && !HasBubble) { PetState = PetState.Idle; }
        Notify();
    }

    /// <summary>
    /// Plays a filler without changing Phase, posture or PetState; on completion it only clears the
    /// animation and schedules the next cadence.
    /// </summary>
    private void PlayIdleFiller(string clip)
    {
        _runner.Cancel();
        _singleClip = clip;
        ActiveAnimation = clip;
        Notify();
        _runner.StartSingle(clip, null, () =>
        {
            if (_singleClip != clip) { return; }
            _singleClip = null;
            ActiveAnimation = "";
            ScheduleIdleAction();
            Notify();
        });
    }

    /// <summary>
    /// Stores the lock flag with the clip so completion releases the lock; if another path replaced
    /// or cleared _singleClip, the old completion does nothing.
    /// </summary>
    private void PlaySingleClip(string clip, bool lockClick)
    {
        _singleClip = clip;
        _singleLockClick = lockClick;
        ActiveAnimation = clip;
        Notify();
        _runner.StartSingle(clip, c =>
        {
            ActiveAnimation = c;
            Notify();
        }, () =>
        {
            if (_singleClip != clip) { return; }
            _singleClip = null;
            FinishSingleAction(lockClick);
        });
    }

    /// <summary>
    /// A configured sequence is preferred, then a single clip, and otherwise an empty step list.
    /// </summary>
    private List<SequenceStep> ResolveSteps(ActionDef def)
    {
        if (def.Sequence is { } stepsDef) { return SequenceStep.From(stepsDef); }
        if (def.Clip is { } clip) { return new List<SequenceStep> { new(clip, false, 0, 0, 0) }; }
        return new List<SequenceStep>();
    }

    /// <summary>
    /// Both timers are set together, at construction and after a profile reload.
    /// </summary>
    private void ScheduleCadence()
    {
        ScheduleIdleAction();
        ScheduleLookAt();
    }

    /// <summary>
    /// Uses local time, while the other timers use UTC, so the pace follows the user's clock; null
    /// means no rhythm, and callers fall back to fixed cadences.
    /// </summary>
    private RhythmPace? CurrentPace()
    {
        var rhythm = Config.Profile.ActivityRhythm;
        if (rhythm == null || !rhythm.IsEnabled) { return null; }
        return rhythm.Pace(DateTime.Now);
    }

    /// <summary>
    /// Fatigue is clamped to 0..1 first; with fatigue 0.5 and SlowMax 1 the multiplier is 1.5, and
    /// with fatigue disabled it is 1.
    /// </summary>
    private double FatigueSlow()
    {
        var fat = Config.Profile.ActivityRhythm?.Fatigue;
        if (fat == null || !fat.IsEnabled) { return 1; }
        return 1 + Math.Min(1, Math.Max(0, _fatigue)) * fat.SlowMax;
    }

    /// <summary>
    /// Fatigue is capped at 1, so with PerAction 0.3 the fourth action in quick succession tops it
    /// out.
    /// </summary>
    private void AddFatigue()
    {
        var fat = Config.Profile.ActivityRhythm?.Fatigue;
        if (fat == null || !fat.IsEnabled) { return; }
        _fatigue = Math.Min(1, _fatigue + fat.PerAction);
    }

    /// <summary>
    /// Example with a pace: Apm 6 gives a 10-second base, multiplied by a random factor in
    /// 0.7..1.4, so 7..14 seconds, then clamped to DelayMin..DelayMax, scaled by fatigue, and
    /// divided by ActivityFactor (at least 0.05). The result is floored at 0.2 seconds.
    /// </summary>
    private void ScheduleIdleAction()
    {
        var fatigueScale = FatigueSlow();
        double delay;
        var pace = CurrentPace();
        if (pace != null)
        {
            delay = Math.Min(Math.Max(60.0 / pace.Apm * (0.7 + Rng.NextDouble() * 0.7), pace.DelayMin), pace.DelayMax)
                * fatigueScale / Math.Max(0.05, Config.Profile.ActivityFactor);
        }
        else
        {
            var cadence = Config.Profile.IdleCadence;
            delay = (cadence.Min + Rng.NextDouble() * (cadence.Max - cadence.Min))
                * fatigueScale / Math.Max(0.05, Config.Profile.ActivityFactor);
        }
        _nextIdleActionAt = DateTime.UtcNow.AddSeconds(Math.Max(0.2, delay));
    }

    /// <summary>
    /// The look delay is drawn from LookCadence and divided by ActivityFactor times the pace
    /// LookScale; with Min 4, Max 8, a random 0.5 and a factor of 2, it is 3 seconds, floored at
    /// 0.5.
    /// </summary>
    private void ScheduleLookAt()
    {
        var cadence = Config.Profile.LookCadence;
        var factor = Config.Profile.ActivityFactor;
        var pace = CurrentPace();
        if (pace != null) { factor *= pace.LookScale; }
        var delay = (cadence.Min + Rng.NextDouble() * (cadence.Max - cadence.Min)) * FatigueSlow() / Math.Max(0.05, factor);
        _nextLookAt = DateTime.UtcNow.AddSeconds(Math.Max(0.5, delay));
    }

    /// <summary>
    /// Every public state change goes through here, so listeners can re-render.
    /// </summary>
    private void Notify() => OnChanged?.Invoke();

    /// <summary>
    /// Built-in sleep used when the "sleep" action has no configured sequence; it needs both clips
    /// and otherwise leaves the pet as it was.
    /// </summary>
    private void FallbackSleep(double? autoWakeAfter)
    {
        if (!SpriteLibrary.HasAction("sleepenter") || !SpriteLibrary.HasAction("sleeploop")) { return; }
        Posture = Posture.Sleeping;
        PetState = PetState.Sleeping;
        Phase = LoopPhase.Persistent;
        _persistentActionId = "sleep";
        _sleepStartedAt = DateTime.UtcNow;
        // Like the configured path, the timed wake is floored at one second.
        if (autoWakeAfter is { } wa) { _napWakeAt = DateTime.UtcNow.AddSeconds(Math.Max(1, wa)); }

        _runner.Start(new List<SequenceStep>
        {
            new("sleepenter", false, 0, 0, 0),
            new("sleeploop", true, 0, 0, 0)
        }, v => { ActiveAnimation = v; Notify(); }, FinishPersistentToIdle);
    }

    /// <summary>
    /// Plays the variant's enter clip followed by its loop clip, passing true on the loop step.
    /// </summary>
    private void FallbackWork(string v)
    {
        Posture = Posture.Working;
        BusyVariant = v;
        Phase = LoopPhase.Persistent;
        if (!HasTask) { PetState = PetState.Emoting; }
        _runner.Start(new List<SequenceStep>
        {
            new($"{v}enter", false, 0, 0, 0),
            new($"{v}loop", true, 0, 0, 0)
        }, c => { ActiveAnimation = c; Notify(); }, FinishPersistentToIdle);
    }

    /// <summary>
    /// Built-in lie-rest: "lie" then "restenter", ending seated in the "sit" idle state with the
    /// "sitrest" clip held in the Idle phase.
    /// </summary>
    private void FallbackLieRest()
    {
        if (!SpriteLibrary.HasAction("lie")) { return; }
        Phase = LoopPhase.Action;
        if (!HasTask) { PetState = PetState.Emoting; }
        _runner.Start(new List<SequenceStep>
        {
            new("lie", false, 0, 1, 0),
            new("restenter", false, 0, 0, 0)
        }, c => { ActiveAnimation = c; Notify(); }, () =>
        {
            Posture = Posture.Sitting;
            IdleStateId = "sit";
            ActiveAnimation = "sitrest";
            Phase = LoopPhase.Idle;
            PetState = PetState.Idle;
            Notify();
        });
    }

    /// <summary>
    /// Built-in sit swap: Posture switches at the start, and completion holds "sitrest" in the
    /// "sit" idle state without touching PetState.
    /// </summary>
    private void FallbackSwapToSit()
    {
        if (!SpriteLibrary.HasAction("swapsit")) { return; }
        Posture = Posture.Sitting;
        Phase = LoopPhase.Action;
        _runner.Start(new List<SequenceStep>
        {
            new("swapsit", false, 0, 0, 0)
        }, c => { ActiveAnimation = c; Notify(); }, () =>
        {
            IdleStateId = "sit";
            ActiveAnimation = "sitrest";
            Phase = LoopPhase.Idle;
            Notify();
        });
    }

    /// <summary>
    /// Built-in stand swap: Posture switches at the start, and completion uses the normal return to
    /// idle.
    /// </summary>
    private void FallbackSwapToStand()
    {
        if (!SpriteLibrary.HasAction("swapstand")) { return; }
        Posture = Posture.Standing;
        Phase = LoopPhase.Action;
        _runner.Start(new List<SequenceStep>
        {
            new("swapstand", false, 0, 0, 0)
        }, c => { ActiveAnimation = c; Notify(); }, FinishActionReturnToIdle);
    }
}
